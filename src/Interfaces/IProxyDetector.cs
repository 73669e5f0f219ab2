/*
 * Contract returning the WebProxy for a URL, optionally using autodetection.
 */
using System.Net;

namespace Utilities.Interfaces
{
	public interface IProxyDetector
	{
		WebProxy detect(string pUrl, bool pUseAutodetect);
	}
}
