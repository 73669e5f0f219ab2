/*
 * Gives the client's application name and its executable name, both as the same fixed string.
 */
namespace DorneVioClient.Branding.Properties
{
	/// <summary>
	/// The client's names.
	/// </summary>
	public static class Branding
	{
		public static string AppName
		{
			get { return "DorneVio"; }
		}

		public static string AppExeName
		{
			get { return "DorneVio"; }
		}
	}
}
