using System;
using System.Linq;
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
		}
	}
}
