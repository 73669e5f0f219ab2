using System.Collections.Generic;

namespace Utilities.Interfaces
{
	/// <summary>
	/// Raised with one batch of changes under a watched folder; the batch is never empty.
	/// </summary>
	public delegate void FilesChangedEventHandler(object sender, List<IFilesystemEvent> pEvents);
}
