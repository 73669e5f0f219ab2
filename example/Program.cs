using System;
using Utilities.Interfaces;

namespace Example
{
	/// <summary>
	/// Prints a folder's free space, free percentage and mount point, then watches it and prints
	/// each batch of changes until Enter.
	/// </summary>
	class Program
	{
		static T Create<T>(string pTypeName)
		{
			// The client creates the platform classes by type name, through their interfaces.
			return (T)Activator.CreateInstance(Type.GetType(pTypeName + ", Utilities.MacOS", true));
		}

		static int Main(string[] args)
		{
			string tFolder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
			IFileSystem tFileSystem = Create<IFileSystem>("Utilities.MacOS.FileSystem");
			Console.WriteLine("Free bytes:      {0}", tFileSystem.getAvailableSpace(tFolder));
			Console.WriteLine("Free percentage: {0}", tFileSystem.getAvailableSpacePercentage(tFolder));
			Console.WriteLine("Mount point:     {0}", tFileSystem.getDrive(tFolder));

			IFileSystemWatcher tWatcher = Create<IFileSystemWatcher>("Utilities.MacOS.FileSystemWatcher");
			tWatcher.filesChanged += (sender, pEvents) => {
				Console.WriteLine("Batch of {0} changes:", pEvents.Count);
				foreach (IFilesystemEvent tEvent in pEvents)
					Console.WriteLine("  {0,-17} {1}", tEvent.EventType, tEvent.RelativePath);
			};
			if (!tWatcher.init(tFolder, 1)) {
				Console.WriteLine("Cannot watch {0}", tFolder);
				return 1;
			}
			Console.WriteLine("Watching {0}; press Enter to stop.", tFolder);
			Console.ReadLine();
			((IDisposable)tWatcher).Dispose();
			return 0;
		}
	}
}
