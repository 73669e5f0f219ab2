/*
 * Contract for a watcher started by init, reporting batches through filesChanged.
 */
using System;

namespace Utilities.Interfaces
{
	public interface IFileSystemWatcher
	{
		event EventHandler error;

		event FilesChangedEventHandler filesChanged;

		bool init(string pWatchPath, int pDelay);

		void Flush();
	}
}
