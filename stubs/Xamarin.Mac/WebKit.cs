// Stand-in for Xamarin.Mac's WebKit bindings (see README): no page is shown; a WebView only
// evaluates scripts, with the Jint JavaScript engine.
using System;
using Foundation;
using Jint;

namespace WebKit
{
	public class WebView : NSObject
	{
		private readonly WebScriptObject _windowScriptObject = new WebScriptObject ();

		public WebScriptObject WindowScriptObject {
			get { return _windowScriptObject; }
		}
	}

	public class WebScriptObject : NSObject
	{
		/// <summary>A string result as NSString; null when the script fails or gives no string.</summary>
		public NSObject EvaluateWebScript (string script)
		{
			try {
				var tResult = new Engine ().Evaluate (script);
				return tResult.IsString () ? new NSString (tResult.AsString ()) : null;
			} catch (Exception) {
				return null;
			}
		}
	}
}
