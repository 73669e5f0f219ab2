/*
 * Contract with one parameterless init call for a platform certificate validator.
 */
namespace Utilities.Interfaces
{
	public interface ISSLValidator
	{
		void init();
	}
}
