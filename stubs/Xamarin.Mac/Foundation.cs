// Stand-in for Xamarin.Mac's Foundation bindings (see README): the members that src/ calls,
// working on Mono. Handles are an XML property list text of the value (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
	/// <summary>
	/// No class is registered with the Objective-C runtime here, and no name can be passed, unlike
	/// the real attribute.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
	}

	public class NSObject : IDisposable
	{
		private IntPtr _handle;
		private bool _ownsHandle;

		public NSObject ()
		{
		}

		public NSObject (IntPtr handle)
		{
			_handle = handle;
		}

		/// <summary>The value as a NUL-terminated UTF-8 property list, made anew on each read.</summary>
		public IntPtr Handle {
			get {
				if (_handle != IntPtr.Zero && !_ownsHandle)
					return _handle;
				FreeHandle ();
				_handle = Runtime.AllocText (Plist.Write (this));
				_ownsHandle = true;
				return _handle;
			}
		}

		private void FreeHandle ()
		{
			if (_ownsHandle && _handle != IntPtr.Zero)
				Marshal.FreeHGlobal (_handle);
			_handle = IntPtr.Zero;
			_ownsHandle = false;
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			FreeHandle ();
		}

		~NSObject ()
		{
			Dispose (false);
		}
	}

	public class NSString : NSObject
	{
		internal readonly string Value;

		public NSString (string str)
		{
			if (str == null)
				throw new ArgumentNullException ("str");
			Value = str;
		}

		public static explicit operator NSString (string str)
		{
			return str == null ? null : new NSString (str);
		}

		public static implicit operator string (NSString str)
		{
			return str == null ? null : str.Value;
		}

		public override string ToString ()
		{
			return Value;
		}
	}

	public class NSNumber : NSObject
	{
		internal readonly object Value;

		internal NSNumber (object value)
		{
			Value = value;
		}

		public bool BoolValue {
			get { return Convert.ToBoolean (Value); }
		}

		public int Int32Value {
			get { return Convert.ToInt32 (Value); }
		}

		internal static NSObject FromObject (object value)
		{
			if (value == null || value is NSObject)
				return (NSObject)value;
			if (value is string)
				return new NSString ((string)value);
			if (value is bool || value is int || value is long || value is double)
				return new NSNumber (value);
			throw new ArgumentException ("No Foundation type for " + value.GetType ());
		}
	}

	public class NSArray : NSObject
	{
		internal readonly NSObject[] Items;

		internal NSArray (NSObject[] items)
		{
			Items = items;
		}

		public static T[] FromArray<T> (NSArray weakArray) where T : NSObject
		{
			return weakArray == null ? null : weakArray.Items.Select (o => o as T).ToArray ();
		}
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<string, NSObject> Items = new Dictionary<string, NSObject> ();

		public NSObject ObjectForKey (NSObject key)
		{
			NSObject tValue;
			return Items.TryGetValue (key.ToString (), out tValue) ? tValue : null;
		}

		public NSObject this [string key] {
			get { return ObjectForKey (new NSString (key)); }
		}
	}

	public class NSMutableDictionary : NSDictionary
	{
		public static NSMutableDictionary FromObjectsAndKeys (object[] objects, object[] keys)
		{
			if (objects.Length != keys.Length)
				throw new ArgumentException ("objects and keys differ in length");
			var tDict = new NSMutableDictionary ();
			for (int i = 0; i < keys.Length; i++)
				tDict.Items [NSNumber.FromObject (keys [i]).ToString ()] = NSNumber.FromObject (objects [i]);
			return tDict;
		}
	}

	public class NSNotification : NSObject
	{
		internal NSNotification (string name, NSObject obj, NSDictionary userInfo)
		{
			Name = name;
			Object = obj;
			UserInfo = userInfo;
		}

		public string Name { get; private set; }

		public NSObject Object { get; private set; }

		public NSDictionary UserInfo { get; private set; }
	}

	public class NSNotificationCenter : NSObject
	{
		private readonly List<KeyValuePair<string, Action<NSNotification>>> _observers = new List<KeyValuePair<string, Action<NSNotification>>> ();

		/// <summary>Told the name of each observer added, so a stand-in can start its source.</summary>
		internal Action<string> ObserverAdded;

		/// <summary>
		/// The returned object is tied to nothing here; the real center returns a token that
		/// RemoveObserver takes to stop the block.
		/// </summary>
		public NSObject AddObserver (NSString aName, Action<NSNotification> notify)
		{
			lock (_observers)
				_observers.Add (new KeyValuePair<string, Action<NSNotification>> (aName, notify));
			if (ObserverAdded != null)
				ObserverAdded (aName);
			return new NSObject ();
		}

		/// <summary>Delivers at once, on the posting thread, to the observers of that name.</summary>
		public void PostNotificationName (string aName, NSObject anObject, NSDictionary aUserInfo)
		{
			Action<NSNotification>[] tObservers;
			lock (_observers)
				tObservers = _observers.Where (o => o.Key == aName).Select (o => o.Value).ToArray ();
			var tNotification = new NSNotification (aName, anObject, aUserInfo);
			foreach (var tObserver in tObservers)
				tObserver (tNotification);
		}
	}

	/// <summary>Reaches observers in this process only; no other process is told.</summary>
	public class NSDistributedNotificationCenter : NSNotificationCenter
	{
		private static readonly NSDistributedNotificationCenter _default = new NSDistributedNotificationCenter ();

		public static NSNotificationCenter DefaultCenter {
			get { return _default; }
		}

		public void PostNotificationName (string str, string obj)
		{
			Console.Error.WriteLine ("NSDistributedNotificationCenter: post {0} with object {1}", str, obj);
			PostNotificationName (str, (NSString)obj, null);
		}
	}

	public class NSBundle : NSObject
	{
		/// <summary>Setting naming the app bundle; unset, the program's own folder.</summary>
		public const string BundleSetting = "UTILITIES_MACOS_BUNDLE";

		public static NSBundle MainBundle {
			get { return new NSBundle (); }
		}

		public string BundlePath {
			get {
				string tPath = Environment.GetEnvironmentVariable (BundleSetting);
				return Path.GetFullPath (string.IsNullOrEmpty (tPath) ? AppDomain.CurrentDomain.BaseDirectory : tPath).TrimEnd ('/');
			}
		}

		public string ResourcePath {
			get { return Path.Combine (BundlePath, "Contents", "Resources"); }
		}
	}

	public class NSThread : NSObject
	{
		[ThreadStatic]
		private static NSThread _current;

		public static NSThread Current {
			get { return _current ?? (_current = new NSThread ()); }
		}

		/// <summary>
		/// Uses the calling thread's name, not that of the thread this object stands for as the
		/// real NSThread does.
		/// </summary>
		public string Name {
			get { return Thread.CurrentThread.Name; }
			set { Thread.CurrentThread.Name = value; }
		}

		public static void Start (Action action)
		{
			new Thread (() => action ()) { IsBackground = true }.Start ();
		}
	}

	public class NSDate : NSObject
	{
		internal readonly DateTime Value;

		private NSDate (DateTime value)
		{
			Value = value;
		}

		public static NSDate FromTimeIntervalSinceNow (double secs)
		{
			return new NSDate (DateTime.UtcNow.AddSeconds (secs));
		}
	}

	public class NSRunLoop : NSObject
	{
		[ThreadStatic]
		private static NSRunLoop _current;
		private readonly List<KeyValuePair<DateTime, Action>> _scheduled = new List<KeyValuePair<DateTime, Action>> ();

		public static NSRunLoop Current {
			get { return _current ?? (_current = new NSRunLoop ()); }
		}

		/// <summary>Schedules an action on this loop, to run once the time has come.</summary>
		internal void Perform (DateTime due, Action action)
		{
			lock (_scheduled) {
				_scheduled.Add (new KeyValuePair<DateTime, Action> (due, action));
				Monitor.PulseAll (_scheduled);
			}
		}

		/// <summary>Runs what is scheduled on this loop, as it falls due, until the date.</summary>
		public void RunUntil (NSDate date)
		{
			while (true) {
				Action tAction = null;
				lock (_scheduled) {
					DateTime tNow = DateTime.UtcNow;
					int i = _scheduled.FindIndex (s => s.Key <= tNow);
					if (i >= 0) {
						tAction = _scheduled [i].Value;
						_scheduled.RemoveAt (i);
					} else {
						if (tNow >= date.Value)
							return;
						DateTime tWake = _scheduled.Select (s => s.Key).Concat (new[] { date.Value }).Min ();
						Monitor.Wait (_scheduled, tWake - tNow);
					}
				}
				if (tAction != null)
					tAction ();
			}
		}
	}

	/// <summary>
	/// Disposing this releases nothing here, unlike the real pool, which drains the objects
	/// autoreleased while it was open.
	/// </summary>
	public class NSAutoreleasePool : NSObject
	{
	}

	public class NSAppleEventDescriptor : NSObject
	{
	}

	/// <summary>Plain stand-in: nothing runs AppleScript here, so Finder is never asked.</summary>
	public class NSAppleScript : NSObject
	{
		private readonly string _source;

		public NSAppleScript (string source)
		{
			_source = source;
		}

		/// <summary>Fails, as the compiler would, for an empty script or unbalanced tell blocks
		/// (a one-line "tell ... to ..." needs no end).</summary>
		public bool CompileAndReturnError (out NSDictionary errorInfo)
		{
			int tDepth = 0;
			foreach (string tLine in (_source ?? "").Split ('\n').Select (l => l.Trim ())) {
				if (tLine.StartsWith ("tell ") && !tLine.Contains (" to "))
					tDepth++;
				else if (tLine == "end tell" && --tDepth < 0)
					break;
			}
			errorInfo = null;
			if (string.IsNullOrWhiteSpace (_source) || tDepth != 0) {
				errorInfo = NSMutableDictionary.FromObjectsAndKeys (new object[] { "Syntax Error", -2741 }, new object[] { "NSAppleScriptErrorMessage", "NSAppleScriptErrorNumber" });
				return false;
			}
			return true;
		}

		public NSAppleEventDescriptor ExecuteAndReturnError (out NSDictionary errorInfo)
		{
			errorInfo = null;
			Console.Error.WriteLine ("NSAppleScript: run script {0}", _source);
			return new NSAppleEventDescriptor ();
		}
	}
}
