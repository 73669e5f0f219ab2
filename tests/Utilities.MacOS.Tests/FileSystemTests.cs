using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using Xunit;

namespace Utilities.MacOS.Tests
{
	public class FileSystemTests
	{
		[Fact]
		public void FreeSpacePercentageAndMountPointMatchDf()
		{
			string tPath = System.IO.Path.GetTempPath();
			string[] tDf = TempHome.Run("/bin/df", "-B1024 --output=avail,pcent,target " + tPath).Split('\n')[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var tFileSystem = new FileSystem();
			Assert.InRange(tFileSystem.getAvailableSpace(tPath), long.Parse(tDf[0]) * 1024 - 100000000, long.Parse(tDf[0]) * 1024 + 100000000);
			Assert.Equal(100 - int.Parse(tDf[1].TrimEnd('%')), tFileSystem.getAvailableSpacePercentage(tPath));
			Assert.Equal(tDf[2], tFileSystem.getDrive(tPath));
			using (var tHome = new TempHome()) {
				string tVolume = Directory.CreateDirectory(tHome.Path + "/a  volume").FullName;
				TempHome.Run("mount", "-t tmpfs none '" + tVolume + "'");
				try {
					Assert.Equal(tVolume, tFileSystem.getDrive(tVolume + "/"));
				} finally {
					TempHome.Run("umount", "'" + tVolume + "'");
				}
			}
		}

		static bool ReadOnly(string pPath)
		{
			return !TempHome.Run("stat", "-c %A " + pPath).Contains("w");
		}

		[Fact]
		public void ProtectsFoldersThroughTheHelperAndLogsItsOutput()
		{
			var tLog = new MemoryAppender();
			log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(FileSystem).Assembly), tLog);
			using (var tHome = new TempHome()) {
				var tFileSystem = new FileSystem();
				string tFolder = tHome.Path + "/p";
				Directory.CreateDirectory(tFolder + "/entry");
				tFileSystem.setAccessToPath(tFolder + "/", "syncer", true);
				Assert.True(ReadOnly(tFolder));
				Assert.Contains(tLog.GetEvents(), e => e.RenderedMessage == "ReadOnlyHelper OUT: ReadonlyHelper: " + tFolder + " is read-only");
				tFileSystem.resetAccessToPath(tFolder);
				Assert.False(ReadOnly(tFolder));

				TempHome.Run("chmod", "a-w " + tFolder + "/entry");
				tFileSystem.setDeleteProtection(tFolder, true);
				Assert.True(ReadOnly(tFolder));
				Assert.False(ReadOnly(tFolder + "/entry"));
				tFileSystem.setDeleteProtection(tFolder, false);
				Assert.False(ReadOnly(tFolder));

				string tRoot = tHome.Path + "/DorneVio";
				Directory.CreateDirectory(tRoot);
				Directory.CreateDirectory(tRoot + "_compiled");
				tFileSystem.startReadOnlyDrive();
				Assert.True(ReadOnly(tRoot) && ReadOnly(tRoot + "_compiled"));
				tFileSystem.exitReadOnlyDrive();
				Assert.False(ReadOnly(tRoot) || ReadOnly(tRoot + "_compiled"));
			}
		}

		[Fact]
		public void SetsIconsOnlyFromImages()
		{
			using (var tHome = new TempHome()) {
				var tFileSystem = new FileSystem();
				File.WriteAllBytes(tHome.Path + "/icon.png", Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
				File.WriteAllText(tHome.Path + "/icon.txt", "no image");
				Assert.True(tFileSystem.SetIcon(tHome.Path + "/icon.png", tHome.Path));
				Assert.False(tFileSystem.SetIcon(tHome.Path + "/icon.txt", tHome.Path));
				Assert.ThrowsAny<IOException>(() => tFileSystem.SetIcon(tHome.Path + "/missing.icns", tHome.Path));
			}
		}

		[Fact]
		public void RenamesMountedVolumesOnly()
		{
			using (var tHome = new TempHome()) {
				var tFileSystem = new FileSystem();
				string tVolume = Directory.CreateDirectory(tHome.Path + "/Old Volume").FullName;
				TempHome.Run("mount", "-t tmpfs none '" + tVolume + "'");
				try {
					Assert.True(tFileSystem.RenameDisk("Old Volume", "New"));
				} finally {
					TempHome.Run("umount", "'" + tVolume + "'");
				}
				Assert.False(tFileSystem.RenameDisk("Old Volume", "New"));
				bool tRenamed = false;
				string tError = TempHome.CaptureError(() => tRenamed = tFileSystem.RenameDiskUsingAppleScript("a \"b\"", "c"));
				Assert.True(tRenamed);
				Assert.Contains("tell application \"Finder\"" + Environment.NewLine + "set name of disk \"a \\\"b\\\"\" to \"c\"" + Environment.NewLine + "end tell", tError);
			}
		}
	}
}
