/*
 * Sends messages to the Finder status-overlay extension bundled inside the app. Each message is a
 * distributed notification named "<identifier>.ssfo" whose payload starts with one letter: R for a
 * new fileserver, S for a status, P for a path list and U for settings. StartOverlay and
 * StopOverlay change the extension's state through pluginkit.
 */
using System.Linq;
using Foundation;
using ShellExtension.Data;
using Utilities.Interfaces;

namespace Utilities.MacOS
{
	public class ShellExtensionsControl : IShellExtensionsControl
	{
		/// <summary>
		/// Shared across instances; read once from the extension's Info.plist with defaults, and
		/// read again only while it is null or empty.
		/// </summary>
		private static string _identifier;
		
		public string GetOverlayIdentiefier()
		{
			if(string.IsNullOrEmpty(ShellExtensionsControl._identifier))
				ShellExtensionsControl._identifier = Installer.RunCommand ("defaults", string.Format ("read '{0}/Contents/Resources/SyncStatusFileOverlay.appex/Contents/Info' CFBundleIdentifier", NSBundle.MainBundle.BundlePath), true, true);
			return ShellExtensionsControl._identifier;
		}

		public void NotifNewFileserver ()
		{
			((NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter).PostNotificationName(string.Format("{0}.ssfo", this.GetOverlayIdentiefier()), "R");
		}

		/// <summary>
		/// For example, a status whose int value is 2 for /a/b gives the payload "S2-/a/b".
		/// </summary>
		public void SendStatus (string path, Status status)
		{
			((NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter).PostNotificationName(string.Format("{0}.ssfo", this.GetOverlayIdentiefier()), string.Format("S{0}-{1}", (int) status, path));
		}

		public void SendPaths (string[] paths)
		{
			((NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter).PostNotificationName(string.Format("{0}.ssfo", this.GetOverlayIdentiefier()), string.Format("P{0}", string.Join(";", paths)));
		}

		/// <summary>
		/// Each setting becomes Name:Value and the pairs are joined by semicolons, for example
		/// "Ua:1;b:2".
		/// </summary>
		public void SendSettings (ShellSetting[] settings)
		{
			((NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter).PostNotificationName(string.Format("{0}.ssfo", this.GetOverlayIdentiefier()), string.Format("U{0}", string.Join(";", settings.Select(s => string.Format("{0}:{1}", s.Name, s.Value)))));
		}

		public void StartOverlay ()
		{
			if (!Utilities.SendMessage.CanSendMessage)
				return;
			string overlayIdentiefier = this.GetOverlayIdentiefier();
			string pluginInfo = Installer.RunCommand("pluginkit", string.Format("-m -v -i '{0}'", overlayIdentiefier), true, true);
			// With no match the extension is added from the bundle path; otherwise only a listing
			// starting with "-" is enabled with "-e use", and any other listing is left unchanged.
			if (pluginInfo.Contains("(no matches)"))
			{
				Installer.RunCommand("pluginkit", string.Format("-a '{0}/Contents/Resources/SyncStatusFileOverlay.appex'", NSBundle.MainBundle.BundlePath), true, true);
			}
			else
			{
				if (!pluginInfo.StartsWith("-"))
					return;
				Installer.RunCommand("pluginkit", string.Format("-e use -i '{0}'", overlayIdentiefier), true, true);
			}
		}

		public void StopOverlay ()
		{
			if (!Utilities.SendMessage.CanSendMessage)
				return;
			Installer.RunCommand("pluginkit", string.Format("-e ignore -i '{0}'", this.GetOverlayIdentiefier()), true, true);
		}
	}
}
