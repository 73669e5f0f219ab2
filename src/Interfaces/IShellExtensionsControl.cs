/*
 * Contract for driving the Finder overlay: start and stop it, and send it Status values per path,
 * path lists, settings and new-fileserver notices.
 */
using ShellExtension.Data;

namespace Utilities.Interfaces
{
	public interface IShellExtensionsControl
	{
		string GetOverlayIdentiefier();

		void NotifNewFileserver();

		void SendStatus(string path, Status status);

		void SendPaths(string[] paths);

		void SendSettings(ShellSetting[] settings);

		void StartOverlay();

		void StopOverlay();
	}
}
