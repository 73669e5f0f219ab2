using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Utilities.MacOS.Tests
{
	public class MountTests
	{
		/// <summary>rclone's WebDAV server on a temp folder, bound to 127.0.0.1.</summary>
		sealed class DavServer : IDisposable
		{
			public readonly string Folder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;
			public readonly string Url;
			readonly Process _server;

			public DavServer()
			{
				int tPort = TempHome.FreePort();
				Url = string.Format("http://127.0.0.1:{0}/", tPort);
				_server = Process.Start(new ProcessStartInfo("rclone", string.Format("serve webdav '{0}' --addr 127.0.0.1:{1} --user tester --pass secret", Folder, tPort)) { UseShellExecute = false });
				for (int i = 0; i < 100; i++) {
					try {
						using (new TcpClient("127.0.0.1", tPort))
							return;
					} catch (SocketException) {
						Thread.Sleep(100);
					}
				}
			}

			public void Dispose()
			{
				_server.Kill();
				_server.WaitForExit();
				Directory.Delete(Folder, true);
			}
		}

		[Fact]
		public void MountsAWebDavShareAtAFreeMountPointAndTellsWhenItIsUnmounted()
		{
			using (var tHome = new TempHome())
			using (var tServer = new DavServer()) {
				var tDrive = new Drive();
				string tUnmounted = null;
				var tNotified = new ManualResetEvent(false);
				tDrive.DriveUnmounted += (sender, e) => {
					tUnmounted = e.DevicePath;
					tNotified.Set();
				};
				string tMountPoint = tDrive.firstUnusedDrive();
				Assert.Equal(tHome.Path + "/DorneVio/Mountpoint0", tMountPoint);
				var tWebDAV = new WebDAV();
				tWebDAV.connect(tServer.Url, tMountPoint, false, "tester", "secret");
				try {
					Assert.True(tDrive.IsMounted(tMountPoint, tMountPoint));
					File.WriteAllText(tMountPoint + "/hello.txt", "hello");
				} finally {
					tWebDAV.disconnect(tServer.Url, tMountPoint, false);
				}
				Assert.Equal("hello", File.ReadAllText(tServer.Folder + "/hello.txt"));
				Assert.True(tNotified.WaitOne(5000));
				Assert.Equal(tMountPoint, tUnmounted);
				Assert.False(tDrive.IsMounted(tMountPoint, tMountPoint));
			}
		}

		[Fact]
		public void SkipsUsedMountPointsAndRefusesMissingFoldersAndWrongPasswords()
		{
			using (var tHome = new TempHome())
			using (var tServer = new DavServer()) {
				var tDrive = new Drive();
				Directory.CreateDirectory(tHome.Path + "/DorneVio/Mountpoint0");
				Directory.CreateDirectory(tHome.Path + "/DorneVio/Mountpoint2");
				var tUnused = tDrive.getUnusedDrives();
				Assert.Equal(18, tUnused.Count);
				Assert.Equal(new[] { "Mountpoint1", "Mountpoint3" }, tUnused.GetRange(0, 2).ConvertAll(System.IO.Path.GetFileName));
				Assert.False(tDrive.IsMounted(tHome.Path + "/DorneVio/Mountpoint7", tHome.Path + "/DorneVio/Mountpoint7"));
				Assert.True(tDrive.Exists("/"));
				Assert.False(tDrive.Exists(tHome.Path));
				Assert.Throws<Exception>(() => new WebDAV().connect(tServer.Url, tUnused[0], false, "tester", "wrong"));
				Assert.False(tDrive.IsMounted(tUnused[0], tUnused[0]));
			}
		}
	}
}
