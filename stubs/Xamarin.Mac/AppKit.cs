// Stand-in for Xamarin.Mac's AppKit bindings (see README): a pasteboard and icons that only keep
// what they are given, and a workspace whose unmount notification comes from the mount table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Foundation;

namespace AppKit
{
	/// <summary>Plain stand-in: keeps the string in this process only.</summary>
	public class NSPasteboard : NSObject
	{
		public static readonly string NSPasteboardTypeString = "public.utf8-plain-text";
		public static readonly NSPasteboard GeneralPasteboard = new NSPasteboard ();
		private readonly Dictionary<string, string> _items = new Dictionary<string, string> ();
		private int _changeCount;

		/// <summary>Empties the pasteboard and declares the types it will hold.</summary>
		public int DeclareTypes (string[] newTypes, NSObject newOwner)
		{
			_items.Clear ();
			foreach (string tType in newTypes)
				_items [tType] = null;
			return ++_changeCount;
		}

		public bool SetStringForType (string str, string type)
		{
			if (!_items.ContainsKey (type))
				return false;
			_items [type] = str;
			Console.Error.WriteLine ("NSPasteboard: set {0} to {1}", type, str);
			return true;
		}
	}

	/// <summary>Plain stand-in: knows whether a stream holds image data, nothing more.</summary>
	public class NSImage : NSObject
	{
		public static NSImage FromStream (Stream stream)
		{
			byte[] tHeader = new byte[8];
			int tRead = stream.Read (tHeader, 0, tHeader.Length);
			bool tPng = tRead == 8 && tHeader.SequenceEqual (new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
			bool tIcns = tRead >= 4 && tHeader.Take (4).SequenceEqual (new byte[] { 0x69, 0x63, 0x6E, 0x73 });
			return tPng || tIcns ? new NSImage () : null;
		}
	}

	[Flags]
	public enum NSWorkspaceIconCreationOptions
	{
		NSExcludeQuickDrawElements = 1 << 1
	}

	public class NSWorkspace : NSObject
	{
		public static readonly NSString DidUnmountNotification = new NSString ("NSWorkspaceDidUnmountNotification");
		public static readonly NSWorkspace SharedWorkspace = new NSWorkspace ();
		private readonly NSNotificationCenter _notificationCenter = new NSNotificationCenter ();
		private Thread _mountWatcher;

		private NSWorkspace ()
		{
			_notificationCenter.ObserverAdded = OnObserverAdded;
		}

		public NSNotificationCenter NotificationCenter {
			get { return _notificationCenter; }
		}

		/// <summary>Plain stand-in: no icon is drawn; true when there is an image and the path.</summary>
		public bool SetIconforFile (NSImage image, string fullPath, NSWorkspaceIconCreationOptions options)
		{
			bool tDone = image != null && (File.Exists (fullPath) || Directory.Exists (fullPath));
			Console.Error.WriteLine ("NSWorkspace: set the icon of {0}: {1}", fullPath, tDone);
			return tDone;
		}

		private void OnObserverAdded (string name)
		{
			lock (_notificationCenter) {
				if (name != DidUnmountNotification || _mountWatcher != null)
					return;
				_mountWatcher = new Thread (WatchMountTable) { IsBackground = true, Name = "NSWorkspace mount table" };
				_mountWatcher.Start ();
			}
		}

		[StructLayout (LayoutKind.Sequential)]
		private struct PollFd
		{
			public int Fd;
			public short Events;
			public short Revents;
		}

		[DllImport ("libc")]
		private static extern int open (string pathname, int flags);

		[DllImport ("libc")]
		private static extern int poll ([In, Out] PollFd[] fds, uint nfds, int timeout);

		/// <summary>Posts DidUnmountNotification for each mount point that leaves the mount table.</summary>
		private void WatchMountTable ()
		{
			// The kernel flags the mount table file (POLLPRI) at each change; it is read again then,
			// and at least every 200 ms.
			var tTable = new[] { new PollFd { Fd = open ("/proc/self/mounts", 0), Events = 2 } };
			HashSet<string> tMounted = ReadMountPoints ();
			while (true) {
				poll (tTable, 1, 200);
				HashSet<string> tNow = ReadMountPoints ();
				foreach (string tGone in tMounted.Except (tNow))
					_notificationCenter.PostNotificationName (DidUnmountNotification, this, NSMutableDictionary.FromObjectsAndKeys (new object[] { tGone }, new object[] { "NSDevicePath" }));
				tMounted = tNow;
			}
		}

		private static HashSet<string> ReadMountPoints ()
		{
			// The mount table writes space, tab, newline and backslash as octal escapes.
			return new HashSet<string> (File.ReadAllLines ("/proc/self/mounts").Select (l => l.Split (' ') [1])
				.Select (p => Regex.Replace (p, @"\\([0-7]{3})", m => ((char)Convert.ToInt32 (m.Groups [1].Value, 8)).ToString ())));
		}
	}
}
