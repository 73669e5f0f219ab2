/*
 * Contract with a single call that sets the clipboard to a string.
 */
namespace Utilities.Interfaces
{
	public interface IClipboard
	{
		void SetText(string pValue);
	}
}
