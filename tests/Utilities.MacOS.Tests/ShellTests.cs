using System.Collections.Generic;
using System.IO;
using System.Threading;
using Foundation;
using ShellExtension.Data;
using Xunit;

namespace Utilities.MacOS.Tests
{
	public class ShellTests
	{
		const string Overlay = "org.example.client.SyncStatusFileOverlay";

		[Fact]
		public void OpensOnlyNonBlankAddressesWithOpen()
		{
			using (var tHome = new TempHome()) {
				// A PATH entry in front of the Open stand-in keeps what it writes.
				string tLog = tHome.Path + "/open.log";
				File.WriteAllText(tHome.Path + "/Open", "#!/bin/sh\nexec '" + NSBundle.MainBundle.BundlePath + "/../bin/Open' \"$@\" 2>>'" + tLog + "'\n");
				TempHome.Run("chmod", "+x " + tHome.Path + "/Open");
				string tPath = System.Environment.GetEnvironmentVariable("PATH");
				System.Environment.SetEnvironmentVariable("PATH", tHome.Path + ":" + tPath);
				try {
					var tBrowser = new Browser();
					foreach (string tBlank in new[] { "", "  ", null })
						tBrowser.go(tBlank);
					tBrowser.go("https://server.example/share?a=1&b=2");
					for (int i = 0; i < 50 && !File.Exists(tLog); i++)
						Thread.Sleep(100);
					Thread.Sleep(300);
					Assert.Equal(new[] { "Open: asked to open https://server.example/share?a=1&b=2" }, File.ReadAllLines(tLog));
				} finally {
					System.Environment.SetEnvironmentVariable("PATH", tPath);
				}
			}
		}

		[Fact]
		public void PutsTextOnThePasteboard()
		{
			Assert.Contains("NSPasteboard: set public.utf8-plain-text to some text", TempHome.CaptureError(() => new Clipboard().SetText("some text")));
		}

		[Fact]
		public void OpensFolderThroughFinderScriptWithQuotesEscaped()
		{
			string tError = TempHome.CaptureError(() => new FileManager().open("/a \"b\""));
			Assert.Contains("if thePath is \"/a \\\"b\\\"/\" then", tError);
			Assert.Contains("set target of newWnd to POSIX file \"/a \\\"b\\\"/\"", tError);
		}

		static string Listed()
		{
			return TempHome.Run("pluginkit", "-m -v -i " + Overlay);
		}

		static List<string> Messages()
		{
			var tMessages = new List<string>();
			NSDistributedNotificationCenter.DefaultCenter.AddObserver(new NSString(Overlay + ".ssfo"), n => tMessages.Add((NSString)n.Object));
			return tMessages;
		}

		[Fact]
		public void ControlsTheOverlayAndSendsItMessages()
		{
			using (var tHome = new TempHome()) {
				var tControl = new ShellExtensionsControl();
				Assert.Equal(Overlay, tControl.GetOverlayIdentiefier());
				Utilities.SendMessage.CanSendMessage = false;
				tControl.StartOverlay();
				Utilities.SendMessage.CanSendMessage = true;
				Assert.Equal("(no matches)\n", Listed());
				tControl.StartOverlay();
				Assert.StartsWith(" ", Listed());
				TempHome.Run("pluginkit", "-e ignore -i " + Overlay);
				tControl.StartOverlay();
				Assert.StartsWith("+    " + Overlay + "(1.0)", Listed());
				tControl.StartOverlay();
				Assert.StartsWith("+", Listed());
				tControl.StopOverlay();
				Assert.StartsWith("-", Listed());

				var tMessages = Messages();
				tControl.NotifNewFileserver();
				tControl.SendStatus("/a", Status.Syncing);
				tControl.SendPaths(new[] { "/a", "/b" });
				tControl.SendSettings(new[] { new ShellSetting { Name = "x", Value = "1" }, new ShellSetting { Name = "y", Value = "2" } });
				Assert.Equal(new[] { "R", "S2-/a", "P/a;/b", "Ux:1;y:2" }, tMessages);
			}
		}

		[Fact]
		public void RefreshRegistersTheOverlayAndPostsThePath()
		{
			using (var tHome = new TempHome()) {
				var tMessages = Messages();
				new SendMessage().RefreshExplorer("/x/y");
				Assert.Contains(Overlay + "(1.0)", Listed());
				Assert.Equal(new[] { "U/x/y" }, tMessages);
			}
		}
	}
}
