using Utilities.Interfaces;
using Utilities.ErrorReporting;

namespace Utilities.MacOS
{
	/// <summary>
	/// Useful methods for path
	/// </summary>
	public class Path : IPath
	{
		/// <summary>
		/// Resolves to an absolute path only; there are no short names to expand on this platform.
		/// </summary>
		public string expandShortPathName(string pShortName) {
			return System.IO.Path.GetFullPath(pShortName);
		}
	}
}
