namespace Utilities.Interfaces
{
	public interface IFilesystemEvent
	{
		/// <summary>
		/// Path relative to the watched folder; "/" for the folder itself.
		/// </summary>
		string RelativePath { get; }

		string FullPath { get; }

		/// <summary>
		/// New, Deleted, DataUpdated or PropertiesUpdated.
		/// </summary>
		string EventType { get; }
	}
}
