using System;
using log4net;

namespace Utilities.ErrorReporting
{
	/// <summary>
	/// Reports errors to the client's log.
	/// </summary>
	public static class ErrorReporter
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ErrorReporter));

		public static void report(LogCode pCode, string pMessage, Exception pException)
		{
			log.Error(string.Format("[{0}] {1}", pCode, pMessage), pException);
		}
	}
}
