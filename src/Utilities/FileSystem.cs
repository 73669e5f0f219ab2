namespace Utilities
{
	/// <summary>
	/// Platform-independent access to the platform FileSystem.
	/// </summary>
	public static class FileSystem
	{
		/// <summary>
		/// The mount root of the platform FileSystem, ending in a separator.
		/// </summary>
		public static string GetMountDir()
		{
			return new Utilities.MacOS.FileSystem().GetMountDir();
		}
	}
}
