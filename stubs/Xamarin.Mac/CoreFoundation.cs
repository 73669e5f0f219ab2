// Stand-in for Xamarin.Mac's CoreFoundation bindings (see README): CFUrl, whose handle is the
// <string> property list of its absolute URL.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace CoreFoundation
{
	public class CFUrl : IDisposable
	{
		private readonly string _absoluteUrl;
		private IntPtr _handle;

		private CFUrl (string absoluteUrl)
		{
			_absoluteUrl = absoluteUrl;
		}

		/// <summary>Null for a text that is no URL, as CFURLCreateWithString gives.</summary>
		public static CFUrl FromUrlString (string url, CFUrl baseurl)
		{
			Uri tUri;
			bool tValid = baseurl == null ? Uri.TryCreate (url, UriKind.Absolute, out tUri) : Uri.TryCreate (new Uri (baseurl._absoluteUrl), url, out tUri);
			return tValid ? new CFUrl (tUri.AbsoluteUri) : null;
		}

		/// <summary>A folder's URL ends in a slash.</summary>
		public static CFUrl FromFile (string filename)
		{
			string tPath = Path.GetFullPath (filename);
			if (Directory.Exists (tPath) && !tPath.EndsWith ("/"))
				tPath += "/";
			return new CFUrl (new Uri (tPath).AbsoluteUri);
		}

		public IntPtr Handle {
			get {
				if (_handle == IntPtr.Zero)
					_handle = Runtime.AllocText (Plist.Write (new NSString (_absoluteUrl)));
				return _handle;
			}
		}

		public void Dispose ()
		{
			if (_handle != IntPtr.Zero)
				Marshal.FreeHGlobal (_handle);
			_handle = IntPtr.Zero;
			GC.SuppressFinalize (this);
		}

		~CFUrl ()
		{
			Dispose ();
		}
	}
}
