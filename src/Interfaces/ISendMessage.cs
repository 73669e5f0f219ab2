/*
 * Contract with three refresh calls: one without arguments and two taking a path.
 */
namespace Utilities.Interfaces
{
	public interface ISendMessage
	{
		void RefreshExplorer();

		void RefreshExplorer(string path);

		void RefreshExplorerDrivers(string path);
	}
}
