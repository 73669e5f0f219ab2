namespace Utilities.ErrorReporting
{
	/// <summary>
	/// Codes under which errors are reported.
	/// </summary>
	public enum LogCode
	{
		MacOS_Utilities_Error,
		PROXY_SETTINGS,
		_2001_COULD_NOT_START_FSWATCHER_MACOS = 2001
	}
}
