/*
 * Contract with one call creating a shortcut to a path with an icon file.
 */
namespace Utilities.Interfaces
{
	public interface IShellShortCut
	{
		void CreateShortCut(string pShortCut, string pCurrentPath, string pIconFilename);
	}
}
