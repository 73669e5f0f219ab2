using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities.Interfaces;
using Xunit;

namespace Utilities.MacOS.Tests
{
	public class WatcherTests
	{
		/// <summary>Watches a new temp folder and gathers the batches, with the thread each came on.</summary>
		static List<string> Watch(string pFolder, int pDelay, System.Action pChanges, out bool pStarted)
		{
			var tSeen = new List<string>();
			using (var tWatcher = new FileSystemWatcher()) {
				tWatcher.filesChanged += (sender, pEvents) => {
					lock (tSeen)
						tSeen.Add(Thread.CurrentThread.Name + ": " + string.Join(", ", pEvents.Select(e => e.EventType + " " + e.RelativePath)));
				};
				// A second init replaces the first stream, whose one-second batches must not come.
				pStarted = tWatcher.init(pFolder, 1) && tWatcher.init(pFolder, pDelay);
				if (pStarted) {
					pChanges();
					Thread.Sleep(1500);
					tWatcher.Flush();
				}
			}
			return tSeen;
		}

		[Fact]
		public void ReportsChangesUnderTheFolderInBatchesOnItsRunLoop()
		{
			string tFolder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;
			File.WriteAllText(tFolder + "/keep.txt", "a");
			File.WriteAllText(tFolder + "/gone.txt", "a");
			File.WriteAllText(tFolder + "/mode.txt", "a");
			bool tStarted;
			var tBatches = Watch(tFolder + "/", 60, () => {
				File.WriteAllText(tFolder + "/new.txt", "a");
				Directory.CreateDirectory(tFolder + "/sub");
				File.AppendAllText(tFolder + "/keep.txt", "b");
				File.Delete(tFolder + "/gone.txt");
				File.SetAttributes(tFolder + "/mode.txt", FileAttributes.ReadOnly);
			}, out tStarted);
			Assert.True(tStarted);
			string tBatch = Assert.Single(tBatches);
			Assert.StartsWith("FSEventshandler [" + tFolder + "]: ", tBatch);
			foreach (string tEvent in new[] { "New new.txt", "New sub", "DataUpdated keep.txt", "PropertiesUpdated mode.txt", "Deleted gone.txt" })
				Assert.Contains(tEvent, tBatch);
			Directory.Delete(tFolder, true);
		}

		[Fact]
		public void LeavesOutCheckFilesEmptyBatchesAndMissingFolders()
		{
			string tFolder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;
			bool tStarted;
			Assert.Empty(Watch(tFolder, 1, () => File.WriteAllText(tFolder + "/.fscheck.tmp", "fscheck"), out tStarted));
			Assert.True(tStarted);
			Assert.Empty(Watch(tFolder + "/missing", 1, () => { }, out tStarted));
			Assert.False(tStarted);
			Directory.Delete(tFolder, true);
		}
	}
}
