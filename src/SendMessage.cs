/*
 * Refreshes the Finder overlay for one path: it checks that the overlay is registered with
 * pluginkit, starts it if not, then posts the path with a "U" prefix as a distributed
 * notification. The other refresh methods do nothing.
 */
using System;
using Foundation;
using Utilities.Interfaces;
using log4net;

namespace Utilities.MacOS
{
	public class SendMessage : ISendMessage
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SendMessage));
		
		private ShellExtensionsControl _shellExtensionControl = new ShellExtensionsControl();

		public void RefreshExplorer() {
			
		}

		public void RefreshExplorer(String path) {
			// only send message if the overlay active
			if (!Utilities.SendMessage.CanSendMessage)
				return;
			
			try
			{
				string overlayIdentiefier = Utilities.ShellExtensionsControl.GetOverlayIdentiefier();
				// Output containing "(no matches)" is read as the overlay not being registered,
				// and any other output counts as active.
				bool isOverlayActive = !Installer.RunCommand("pluginkit", string.Format("-m -v -i '{0}'", overlayIdentiefier), true, false).Contains("(no matches)");
				if (!isOverlayActive)
				{
					Utilities.ShellExtensionsControl.StartOverlay();
				}

				((NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter).PostNotificationName(string.Format("{0}.ssfo", this._shellExtensionControl.GetOverlayIdentiefier()), string.Format("U{0}", path));
			}
			catch (Exception ex)
			{
				log.Error("Could not send message to Finder:", ex);
			}
		}

		public void RefreshExplorerDrivers(string path) {

		}
	}
}
