// Stand-in for Xamarin.Mac's ObjCRuntime bindings (see README): native handles are the
// NUL-terminated UTF-8 XML property list texts of the handle model (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Foundation;

namespace ObjCRuntime
{
	public static class Runtime
	{
		/// <summary>Reads a handle's property list back; IntPtr.Zero gives null.</summary>
		public static T GetNSObject<T> (IntPtr ptr) where T : NSObject
		{
			if (ptr == IntPtr.Zero)
				return null;
			int tLength = 0;
			while (Marshal.ReadByte (ptr, tLength) != 0)
				tLength++;
			byte[] tBytes = new byte[tLength];
			Marshal.Copy (ptr, tBytes, 0, tLength);
			return (T)Plist.Read (Encoding.UTF8.GetString (tBytes));
		}

		/// <summary>With owns, the caller's reference is handed over and released here.</summary>
		public static T GetNSObject<T> (IntPtr ptr, bool owns) where T : NSObject
		{
			T tObject = GetNSObject<T> (ptr);
			if (owns && ptr != IntPtr.Zero)
				Marshal.FreeHGlobal (ptr);
			return tObject;
		}

		internal static IntPtr AllocText (string text)
		{
			byte[] tBytes = Encoding.UTF8.GetBytes (text + "\0");
			IntPtr tPtr = Marshal.AllocHGlobal (tBytes.Length);
			Marshal.Copy (tBytes, 0, tPtr, tBytes.Length);
			return tPtr;
		}
	}

	/// <summary>The XML property list form of Foundation values.</summary>
	internal static class Plist
	{
		internal static string Write (NSObject obj)
		{
			if (obj is NSString)
				return "<string>" + SecurityElement.Escape ((string)(NSString)obj) + "</string>";
			if (obj is NSArray)
				return "<array>" + string.Concat (((NSArray)obj).Items.Select (Write)) + "</array>";
			if (obj is NSDictionary)
				return "<dict>" + string.Concat (((NSDictionary)obj).Items.Select (i => "<key>" + SecurityElement.Escape (i.Key) + "</key>" + Write (i.Value))) + "</dict>";
			if (obj is NSNumber) {
				object tValue = ((NSNumber)obj).Value;
				if (tValue is bool)
					return (bool)tValue ? "<true/>" : "<false/>";
				if (tValue is double)
					return "<real>" + ((double)tValue).ToString ("R", CultureInfo.InvariantCulture) + "</real>";
				return "<integer>" + Convert.ToInt64 (tValue) + "</integer>";
			}
			throw new NotSupportedException ("No property list form for " + obj.GetType ());
		}

		/// <summary>Takes a bare value or a whole plist document.</summary>
		internal static NSObject Read (string text)
		{
			XElement tRoot;
			using (var tReader = XmlReader.Create (new StringReader (text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
				tRoot = XDocument.Load (tReader).Root;
			return Read (tRoot.Name == "plist" ? tRoot.Elements ().First () : tRoot);
		}

		private static NSObject Read (XElement element)
		{
			switch (element.Name.LocalName) {
			case "string":
				return new NSString (element.Value);
			case "integer":
				return new NSNumber (long.Parse (element.Value.Trim (), CultureInfo.InvariantCulture));
			case "real":
				return new NSNumber (double.Parse (element.Value.Trim (), CultureInfo.InvariantCulture));
			case "true":
				return new NSNumber (true);
			case "false":
				return new NSNumber (false);
			case "array":
				return new NSArray (element.Elements ().Select (Read).ToArray ());
			case "dict":
				var tDict = new NSMutableDictionary ();
				foreach (XElement tKey in element.Elements ("key"))
					tDict.Items [tKey.Value] = Read (tKey.ElementsAfterSelf ().First ());
				return tDict;
			}
			throw new FormatException ("Unknown property list element " + element.Name);
		}
	}
}
