namespace ShellExtension.Data
{
	/// <summary>
	/// The Finder overlay's file states, sent as numbers.
	/// </summary>
	public enum Status
	{
		None = 0,
		Synced = 1,
		Syncing = 2,
		Error = 3
	}
}
