/*
 * Contract with one call that expands a short path name.
 */
namespace Utilities.Interfaces
{
	public interface IPath
	{
		string expandShortPathName(string pShortName);
	}
}
