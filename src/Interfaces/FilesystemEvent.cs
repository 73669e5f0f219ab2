/*
 * Immutable IFilesystemEvent: the constructor takes the relative path, full path and event type,
 * and only the class itself can change them afterwards.
 */
namespace Utilities.Interfaces
{
	public class FilesystemEvent : IFilesystemEvent
	{
		public FilesystemEvent(string pRelativePath, string pFullPath, string pEventType)
		{
			RelativePath = pRelativePath;
			FullPath = pFullPath;
			EventType = pEventType;
		}

		public string RelativePath { get; private set; }

		public string FullPath { get; private set; }

		public string EventType { get; private set; }
	}
}
