using System.Text.RegularExpressions;

namespace Utilities.MacOS
{
	/// <summary>
	/// A bypass pattern as a Regex: "*" stands for any run of characters, and "\*" (as
	/// "defaults read" prints it) means "*" too.
	/// </summary>
	internal class Wildcard : Regex
	{
		public Wildcard(string pPattern, RegexOptions pOptions) : base(WildcardToRegex(pPattern), pOptions)
		{
		}

		private static string WildcardToRegex(string pPattern)
		{
			return "^" + Regex.Escape(pPattern.Replace("\\*", "*")).Replace("\\*", ".*") + "$";
		}
	}
}
