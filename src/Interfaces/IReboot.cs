/*
 * Contract with a single parameterless call to reboot the machine.
 */
namespace Utilities.Interfaces
{
	public interface IReboot
	{
		void DoReboot();
	}
}
