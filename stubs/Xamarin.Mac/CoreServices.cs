// Stand-in for Xamarin.Mac's CoreServices bindings (see README): an FSEventStream that watches
// its folders with System.IO.FileSystemWatcher and hands batches over on its run loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Foundation;

namespace CoreServices
{
	[Flags]
	public enum FSEventStreamCreateFlags : uint
	{
		FileEvents = 0x10
	}

	[Flags]
	public enum FSEventStreamEventFlags : uint
	{
		ItemCreated = 0x100,
		ItemRemoved = 0x200,
		ItemInodeMetaMod = 0x400,
		ItemRenamed = 0x800,
		ItemModified = 0x1000,
		/// <summary>
		/// This stub never sets ItemChangeOwner or ItemXattrMod, unlike the real stream, which
		/// reports owner and extended-attribute changes with them.
		/// </summary>
		ItemChangeOwner = 0x4000,
		ItemXattrMod = 0x8000,
		ItemIsFile = 0x10000,
		ItemIsDir = 0x20000
	}

	public struct FSEvent
	{
		public string Path { get; internal set; }

		public FSEventStreamEventFlags Flags { get; internal set; }
	}

	public class FSEventStreamEventsArgs : EventArgs
	{
		internal FSEventStreamEventsArgs (FSEvent[] events)
		{
			Events = events;
		}

		public FSEvent[] Events { get; private set; }
	}

	public class FSEventStream : IDisposable
	{
		private readonly string[] _paths;
		private readonly TimeSpan _latency;
		private readonly object _lock = new object ();
		private readonly List<FSEvent> _pending = new List<FSEvent> ();
		private readonly HashSet<string> _directories = new HashSet<string> ();
		private readonly List<System.IO.FileSystemWatcher> _watchers = new List<System.IO.FileSystemWatcher> ();
		private NSRunLoop _runLoop;
		private bool _deliveryScheduled;

		public event EventHandler<FSEventStreamEventsArgs> Events;

		/// <summary>
		/// The flags argument is ignored here: the stub reports each item on its own, as the real
		/// stream does only when asked for FileEvents.
		/// </summary>
		public FSEventStream (string[] pathsToWatch, TimeSpan latency, FSEventStreamCreateFlags flags)
		{
			_paths = pathsToWatch;
			_latency = latency;
		}

		public void ScheduleWithRunLoop (NSRunLoop runLoop)
		{
			_runLoop = runLoop;
		}

		/// <summary>Watches each path and all below it.</summary>
		public bool Start ()
		{
			foreach (string tPath in _paths) {
				lock (_lock) {
					_directories.Add (tPath);
					_directories.UnionWith (Directory.EnumerateDirectories (tPath, "*", SearchOption.AllDirectories));
				}
				var tWatcher = new System.IO.FileSystemWatcher (tPath) { IncludeSubdirectories = true };
				tWatcher.Created += (s, e) => Add (e.FullPath, FSEventStreamEventFlags.ItemCreated);
				tWatcher.Deleted += (s, e) => Add (e.FullPath, FSEventStreamEventFlags.ItemRemoved);
				// Changed comes for contents and attributes alike; a watcher of attributes alone
				// tells the two apart.
				tWatcher.Changed += (s, e) => Add (e.FullPath, FSEventStreamEventFlags.ItemModified);
				tWatcher.Renamed += (s, e) => {
					Add (e.OldFullPath, FSEventStreamEventFlags.ItemRenamed);
					Add (e.FullPath, FSEventStreamEventFlags.ItemRenamed);
				};
				tWatcher.EnableRaisingEvents = true;
				_watchers.Add (tWatcher);
				var tAttributes = new System.IO.FileSystemWatcher (tPath) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.Attributes };
				tAttributes.Changed += (s, e) => Add (e.FullPath, FSEventStreamEventFlags.ItemInodeMetaMod);
				tAttributes.EnableRaisingEvents = true;
				_watchers.Add (tAttributes);
			}
			// Always true in this stub; the real Start returns false when the stream cannot start,
			// while here a missing path throws from EnumerateDirectories instead.
			return true;
		}

		private void Add (string path, FSEventStreamEventFlags flags)
		{
			lock (_lock) {
				bool tExists = Directory.Exists (path);
				bool tIsDir = tExists || _directories.Contains (path);
				if (tExists)
					_directories.Add (path);
				else
					_directories.Remove (path);
				flags |= tIsDir ? FSEventStreamEventFlags.ItemIsDir : FSEventStreamEventFlags.ItemIsFile;
				// As FSEvents does, the events of one path in a batch are joined into one.
				int tIndex = _pending.FindIndex (e => e.Path == path);
				if (tIndex < 0)
					_pending.Add (new FSEvent { Path = path, Flags = flags });
				else
					_pending [tIndex] = new FSEvent { Path = path, Flags = flags | _pending [tIndex].Flags };
				// The batch goes out once the latency has passed since its first event.
				if (!_deliveryScheduled && _runLoop != null) {
					_deliveryScheduled = true;
					_runLoop.Perform (DateTime.UtcNow + _latency, Deliver);
				}
			}
		}

		private void Deliver ()
		{
			FSEvent[] tBatch;
			lock (_lock) {
				tBatch = _pending.ToArray ();
				_pending.Clear ();
				_deliveryScheduled = false;
			}
			var tHandler = Events;
			if (tBatch.Length > 0 && tHandler != null)
				tHandler (this, new FSEventStreamEventsArgs (tBatch));
		}

		/// <summary>Hands the pending batch over now and returns once the handlers ran.</summary>
		public void FlushSync ()
		{
			if (_runLoop == null || _runLoop == NSRunLoop.Current) {
				Deliver ();
				return;
			}
			using (var tDone = new ManualResetEvent (false)) {
				_runLoop.Perform (DateTime.MinValue, () => {
					try {
						Deliver ();
					} finally {
						tDone.Set ();
					}
				});
				tDone.WaitOne ();
			}
		}

		public void Dispose ()
		{
			foreach (var tWatcher in _watchers) {
				tWatcher.EnableRaisingEvents = false;
				tWatcher.Dispose ();
			}
			_watchers.Clear ();
			lock (_lock)
				_pending.Clear ();
		}
	}
}
