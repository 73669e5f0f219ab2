using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using CoreFoundation;
using Foundation;
using log4net;
using Utilities.ErrorReporting;
using Utilities.Interfaces;
using WebKit;

namespace Utilities.MacOS
{
	/// <summary>
	/// Looks up the proxy to use for one destination address from the macOS system proxy settings,
	/// trying an auto-config script first, then the HTTPS or HTTP proxy, and falling back to direct
	/// access (null).
	/// </summary>
	internal class ProxyDetector : IProxyDetector
	{
		/// <summary>
		/// The system call returns a dictionary of the current proxy settings; passing null as the
		/// argument is how it is called here.
		/// </summary>
		[DllImport ("/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration")]
		[return: MarshalAs (UnmanagedType.CustomMarshaler, MarshalType = "Utilities.MacOS.IdMarshaler`1[[Foundation.NSDictionary, Xamarin.Mac, Version=0.0.0.0, Culture=neutral, PublicKeyToken=84e04ff9cfb79065]]")]
		private static extern NSDictionary SCDynamicStoreCopyProxies (
			[MarshalAs (UnmanagedType.CustomMarshaler, MarshalType = "Utilities.MacOS.IdMarshaler`1[[Foundation.NSString, Xamarin.Mac, Version=0.0.0.0, Culture=neutral, PublicKeyToken=84e04ff9cfb79065]]")]
			NSString propertyOrLabel);
		
		private static readonly ILog log = LogManager.GetLogger (typeof(ProxyDetector));

		/// <summary>
		/// Cached settings dictionary; detect clears it on every call so each lookup reads fresh
		/// system settings.
		/// </summary>
		private NSDictionary _dictProxies;
		
		/// <summary>
		/// Gets the proxy dictionary.
		/// </summary>
		/// <value>The proxy dictionary.</value>
		private NSDictionary ProxyDictionary {
			get {
				// Read lazily and kept until the next detect call resets the field.
				if (_dictProxies == null) {
					_dictProxies = SCDynamicStoreCopyProxies (null);
				}
				return _dictProxies;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the exceptions list.
		/// </summary>
		/// <value><c>true</c> if the exceptions list; otherwise, <c>false</c>.</value>
		private List<string> ExceptionsList {
			get {
				return getStringList("ExceptionsList");
			}
		}

		/// <summary>
		/// Gets a value indicating whether the HTTP is enable.
		/// </summary>
		/// <value><c>true</c> if the HTTP is enable; otherwise, <c>false</c>.</value>
		private bool HTTPEnable {
			get {
				return getBool("HTTPEnable");
			}
		}

		/// <summary>
		/// Gets the HTTP proxy.
		/// </summary>
		/// <value>The HTT p proxy.</value>
		private String HTTPProxy {
			get {
				return getString("HTTPProxy");
			}
		}

		/// <summary>
		/// Gets the HTTP port.
		/// </summary>
		/// <value>The HTT p port.</value>
		private int HTTPPort {
			get {
				return getInt("HTTPPort");
			}
		}

		/// <summary>
		/// Gets a value indicating whether the HTTPS is enable.
		/// </summary>
		/// <value><c>true</c> if the HTTPS is enable; otherwise, <c>false</c>.</value>
		private bool HTTPSEnable {
			get {
				return getBool("HTTPSEnable");
			}
		}

		/// <summary>
		/// Gets the HTTPS proxy.
		/// </summary>
		/// <value>The HTT p proxy.</value>
		private string HTTPSProxy {
			get {
				return getString("HTTPSProxy");
			}
		}

		/// <summary>
		/// Gets the HTTPS port.
		/// </summary>
		/// <value>The HTT p port.</value>
		private int HTTPSPort {
			get {
				return getInt("HTTPSPort");
			}
		}

		/// <summary>
		/// Gets a value indicating whether the proxy auto config enable.
		/// </summary>
		/// <value><c>true</c> if the proxy auto config enable; otherwise, <c>false</c>.</value>
		private bool ProxyAutoConfigEnable {
			get {
				return getBool("ProxyAutoConfigEnable");
			}
		}

		private String ProxyAutoConfigURLString {
			get {
				return getString("ProxyAutoConfigURLString");
			}
		}

		/// <summary>
		/// Gets the bool.
		/// </summary>
		/// <returns>The bool.</returns>
		/// <param name="s">S.</param>
		private bool getBool(String s) {
			// A missing key reads as false, so an absent setting counts as disabled.
			NSNumber tNSNumber = getNSNumber(s);
			if (tNSNumber == null) {
				return false;
			}
			return tNSNumber.BoolValue;
		}

		/// <summary>
		/// Gets the int.
		/// </summary>
		/// <returns>The int.</returns>
		/// <param name="s">S.</param>
		private int getInt(String s) {
			// A missing key reads as 0, which then becomes the port passed to WebProxy.
			NSNumber tNSNumber = getNSNumber(s);
			if (tNSNumber == null) {
				return 0;
			}
			return tNSNumber.Int32Value;
		}

		/// <summary>
		/// Gets the NAS number.
		/// </summary>
		/// <returns>The NAS number.</returns>
		/// <param name="s">S.</param>
		private NSNumber getNSNumber(String s) {
			NSObject tNsObject = ProxyDictionary.ObjectForKey((NSString)s);
			if (tNsObject == null) {
				return null;
			}
			// The cast assumes the stored value is a number; any other type throws, and detect
			// catches that and returns null.
			return (NSNumber)tNsObject;
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="s">S.</param>
		private String getString(String s) {
			// A missing key gives null, so callers that call Replace on the result throw, and
			// detect turns that into a null result.
			NSObject tNsObject = ProxyDictionary.ObjectForKey((NSString)s);
			if (tNsObject == null) {
				return null;
			}
			return (NSString)tNsObject;
		}

		/// <summary>
		/// Gets the string list.
		/// </summary>
		/// <returns>The string list.</returns>
		/// <param name="s">S.</param>
		private List<string> getStringList(String s) {
			// Never returns null: a missing key gives an empty list.
			List<string> tStrings = new List<string>();
			NSObject tNsObject = ProxyDictionary.ObjectForKey((NSString)s);

			if (tNsObject != null) {
				NSArray tStringArray = (NSArray)tNsObject;
				if (tStringArray != null) {
					foreach (NSString tStr in NSArray.FromArray<NSString>(tStringArray)) {
						if (tStr == null) {
							// Null entries are kept in place so the list keeps the same length as
							// the settings array.
							tStrings.Add(null);
						} else {
							tStrings.Add(tStr);
						}
					}
				}
			}
			return tStrings;
		}

		/// <summary>
		/// Gets the pac proxy.
		/// </summary>
		/// <returns>The pac proxy.</returns>
		/// <param name="pUrl">P URL.</param>
		private WebProxy getPacProxy(string pUrl) {
			// Runs the auto-config script for pUrl and returns the first usable PROXY entry, or
			// null when the script says DIRECT. It throws when no entry can be used, so the caller
			// can fall back to the fixed proxies.
			String tPac = ProxyAutoConfigURLString;
			if (!string.IsNullOrEmpty(tPac)) {	
				String tHost = "";
				try {
					// If the address cannot be parsed, an empty host is passed to the script
					// instead of failing.
					tHost = new Uri(pUrl).Host;
				} catch (Exception) {}
				String tPacResults = findProxiesForURL(tPac.Trim(), pUrl, tHost);
				if (!string.IsNullOrEmpty(tPacResults)) {
					// The script result is a list separated by ';' and is read in order. For
					// example "PROXY a:8080; DIRECT" gives a:8080. An invalid or loopback entry
					// moves on to the next one.
					foreach (String tPacResult in tPacResults.Split(';')) {
						if (!string.IsNullOrEmpty(tPacResult) && !string.IsNullOrEmpty(tPacResult.Trim())) {
							if (tPacResult.Trim().StartsWith("PROXY")) {
								String tConstructedPac = tPacResult.Replace("PROXY ", string.Empty).Trim();

								if (!string.IsNullOrEmpty(tConstructedPac)) {
									try {
										WebProxy tProxy = new WebProxy(tConstructedPac);
										// A loopback proxy is skipped so a local listener is not
										// used as the proxy.
										if (!tProxy.Address.IsLoopback) {
											return tProxy;
										} else {
											log.Info(String.Format("  --> PROXY: Ignoring Loopback proxy: {0}. Try direct access.",tProxy.Address.ToString()));
										}
									} catch (System.Exception e) {
										log.Error (String.Format("Exception occurred while creating WebProxy for {0}", tPacResult));
										log.Error (e.Message);
										log.Info (e.StackTrace);
									}
								}
							} else {
								if (tPacResult.Trim().StartsWith("DIRECT")) {
									log.Info("Proxy AutoConfiguration (PAC) File returned Direct access: No Proxy required");
									// DIRECT ends the search at once, even if later entries name
									// proxies.
									return null;
								}
							
								if (tPacResult.Trim().StartsWith("SOCKS")) {
									// SOCKS entries are only logged and skipped.
									log.Info("SOCKS proxy detected, but for now, we don't support SOCKS proxies...: try next one");
								}
							}
						}
					}
				}
			}

			throw new Exception("No valid proxy found via Proxy AutoConfiguration (PAC) file");
		}

		/// <summary>
		/// Finds the proxies for U.
		/// </summary>
		/// <returns>The proxies for U.</returns>
		/// <param name="pac">Pac.</param>
		/// <param name="url">URL.</param>
		/// <param name="host">Host.</param>
		private string findProxiesForURL(String pac, String url, String host) {
			// Downloads the script, appends a FindProxyForURL call with the address and host as
			// escaped string literals, and evaluates the whole text in a WebView. The result is taken
			// from the last expression.
			try {
				// Get Proxy auto config configuration file content
				String tAutoConfigurationFile = getAutoConfigurationFile(pac);
				
				// now that we got the configuration, let's get the proxy info
				String tEvalScript = tAutoConfigurationFile + " FindProxyForURL(\"" + HttpUtility.JavaScriptStringEncode(url) + "\", \"" + HttpUtility.JavaScriptStringEncode(host) + "\");";
				
				// A WebView is used only as a JavaScript engine to run the script.
				using (WebView tWebView = new WebView()) {
				
					NSObject tEvalObject = tWebView.WindowScriptObject.EvaluateWebScript(tEvalScript);
					return (NSString)tEvalObject;
				}
			} catch (System.Exception e) {
				throw new Exception("Couldn't retrieve proxy from PAC file.", e);
			}
		}

		/// <summary>
		/// Gets the auto configuration file.
		/// </summary>
		/// <returns>The auto configuration file.</returns>
		/// <param name="pURL">P URL.</param>
		private String getAutoConfigurationFile(String pURL) {
			// Fetches the script text. Redirects are followed and the body is decoded as code page
			// 1252 whatever the server declares.
			try {
				// Create a request for the URL.
				HttpWebRequest tRequest = (HttpWebRequest)WebRequest.Create(pURL);
				
				// Set user agent to .NET
				tRequest.UserAgent = ".NET browser";

				tRequest.AllowAutoRedirect = true;

				// Get the response.
				using (HttpWebResponse tResponse = (HttpWebResponse)tRequest.GetResponse()) {

					// Get the stream containing content returned by the server.
					System.IO.Stream tDataStream = tResponse.GetResponseStream();

					// Notice the encoding type to decode HTML content string
					using (System.IO.StreamReader tReader = new System.IO.StreamReader(tDataStream, System.Text.Encoding.GetEncoding(1252))) {
				
						return (tReader.ReadToEnd());
					}
				}
			} catch (System.Exception e) {
				throw new Exception(String.Format("Couldn't retrieve contents of PAC file located at '{0}'", pURL), e);
			}
		}

		/// <summary>
		/// Detect the specified proxy for a given URL.
		/// </summary>
		/// <param name="pUrl">URL.</param>
		public WebProxy detect(String pUrl, bool pUseAutodetect) {
			// Purge the dictionary
			_dictProxies = null;
			// Any failure at all is reported and gives null, so callers always fall back to a
			// direct connection.
			try {
				// Is there a proxy configuration set in the Mac?
				if (ProxyAutoConfigEnable || HTTPSEnable || HTTPEnable) {
					// A bypass pattern is matched against the address with its scheme removed. A
					// trailing '*' is added, so "host.local" also matches "host.local:8080/path".
					if ((ExceptionsList != null) && (ExceptionsList.Count > 0)) {
						String tUrl = pUrl.Replace("http://", string.Empty);
						tUrl = tUrl.Replace("https://", string.Empty);
						foreach (String tException in ExceptionsList) {
							String tExceptionToTest = tException;
							tExceptionToTest = tExceptionToTest.Replace("http://", string.Empty);
							tExceptionToTest = tExceptionToTest.Replace("https://", string.Empty);
							if (!tExceptionToTest.EndsWith("*")) {
								tExceptionToTest = tExceptionToTest + "*";
							}
							tExceptionToTest = tExceptionToTest.Trim();
							// Use the regex handler as the Terminal "defaults read" command returns "\*.local" (meaning "*.local" with a backslash first character)
							Wildcard tWildCardRegex = new Wildcard(tExceptionToTest, RegexOptions.IgnoreCase);
							if (tWildCardRegex.IsMatch(tUrl)) {
								log.Info(String.Format("  --> PROXY: The proxy is ByPassed because of the {0} bypass pattern.",tExceptionToTest));
								return null;
							}
						}
					}
					
					// When the auto-config script gives an answer, that answer wins, including
					// direct access. Only when it throws does the code go on to the fixed HTTPS
					// and HTTP settings.
					if (ProxyAutoConfigEnable) {
						log.Info("  --> PROXY: Proxy AutoConfiguration File is enabled, check if we can get the proxy");
						// http://developer.apple.com/samplecode/CFProxySupportTool/listing1.html
						// Read this article to help you choose the proxy: http://developer.apple.com/qa/qa2006/qa1444.html
						// Let's see if we can get the value from the Proxy

						try {
							WebProxy tProxy = getPacProxy(pUrl);
							if ((tProxy != null) && (!tProxy.Address.IsLoopback)) {
								log.Info(String.Format("  --> PROXY: Detected Proxy form PAC file: {0}",tProxy.Address.ToString()));
								return tProxy;
							} else {
								if (tProxy != null) {
									log.Info (String.Format("  --> PROXY: Ignoring Loopback proxy: {0}. Try direct access.", tProxy.Address.ToString()));
								}
								return null;
							}
						} catch (Exception e) {
							ErrorReporter.report(LogCode.PROXY_SETTINGS,
						                     "An error occurred while looking up proxy via Proxy AutoConfiguration (PAC) file",
						                     e);
						}
					}

					// The scheme of the address picks which fixed proxy applies. With no known
					// scheme, HTTPS is tried first, then HTTP.
					if (pUrl.StartsWith("https://")) {
						log.Info("Destination Url begins with https://");
						// we must test destination specific proxies
						if (HTTPSEnable) {
							String tProxyUrl = HTTPSProxy.Replace("http://", string.Empty).Replace("https://", string.Empty);
							int tPort = HTTPSPort;
							WebProxy tProxy = new WebProxy(tProxyUrl,tPort);
							if ((tProxy != null) && (!tProxy.Address.IsLoopback)) {
								log.Info (String.Format("  --> PROXY: HTTPS proxy is enabled: {0}", tProxy.Address.ToString()));
								return tProxy;
							} else {
								log.Info (String.Format("  --> PROXY: Ignoring Loopback HTTPS proxy: {0}. Try direct access.", tProxy.Address.ToString()));
								return null;
							}
						} else {
							log.Info("  --> PROXY: HTTPS proxy is disabled: try Direct Access.");
							return null;
						}
					} else {
						if (pUrl.StartsWith("http://")) {
							log.Info("Destination Url begins with http://");
							if (HTTPEnable) {
								String tProxyUrl = HTTPProxy.Replace("http://", string.Empty).Replace("https://", string.Empty);
								int tPort = HTTPPort;
								WebProxy tProxy = new WebProxy(tProxyUrl,tPort);
								if ((tProxy != null) && (!tProxy.Address.IsLoopback)) {
									log.Info (String.Format("  --> PROXY: HTTP proxy is enabled: {0}", tProxy.Address.ToString()));
									return tProxy;
								} else {
									log.Info(String.Format("  --> PROXY: Ignoring Loopback HTTP proxy: {0}. Try direct access.",tProxy.Address.ToString()));
									return null;
								}
							} else {
								log.Info("  --> PROXY: HTTP proxy is disabled: try Direct Access.");
								return null;
							}
						} else {
							log.Info("Destination Url doesn't begin with https:// or http://: try HTTPS proxy first, then HTTP, then direct access.");
							// A loopback result here does not return; it falls through to the HTTP
							// proxy and then to direct access.
							if (HTTPSEnable) {
								String tProxyUrl = HTTPSProxy.Replace("http://", string.Empty).Replace("https://", string.Empty);
								int tPort = HTTPSPort;
								WebProxy tProxy = new WebProxy(tProxyUrl,tPort);
								if ((tProxy != null) && (!tProxy.Address.IsLoopback)) {
									log.Info (String.Format("  --> PROXY: HTTPS proxy is enabled: {0}", tProxy.Address.ToString()));
									return tProxy;
								} else {
									log.Info (String.Format("  --> PROXY: Ignoring Loopback HTTPS proxy: {0}.", tProxy.Address.ToString()));
								}
							}
							
							if (HTTPEnable) {
								String tProxyUrl = HTTPProxy.Replace("http://", string.Empty).Replace("https://", string.Empty);
								int tPort = HTTPPort;
								WebProxy tProxy = new WebProxy(tProxyUrl,tPort);
								if ((tProxy != null) && (!tProxy.Address.IsLoopback)) {
									log.Info (String.Format("  --> PROXY: HTTP proxy is enabled: {0}", tProxy.Address.ToString()));
									return tProxy;
								} else {
									log.Info (String.Format("  --> PROXY: Ignoring Loopback HTTP proxy: {0}. Try direct access.", tProxy.Address.ToString()));
								}
							}
							
							log.Info("  --> PROXY: HTTPS and HTTP proxies are disabled (or LoopBack addresses): try Direct Access.");
							return null;
						}
					}
				} else {
					log.Info("  --> PROXY: Pac file, HTTPS and HTTP proxies are disabled in System Configurations: Direct access");
					return null;
				}
			} catch (Exception e) {
				ErrorReporter.report(LogCode.PROXY_SETTINGS,
				                     "Something went wrong while detecting the proxy on Mac",
				                     e);
				return null;
			}
		}
	}
}
