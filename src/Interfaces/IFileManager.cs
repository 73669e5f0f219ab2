/*
 * Contract with a single call that opens a path.
 */
namespace Utilities.Interfaces
{
	public interface IFileManager
	{
		void open(string pPath);
	}
}
