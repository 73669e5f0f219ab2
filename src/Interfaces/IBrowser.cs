/*
 * Contract with two calls on a URL string: go, and post with form fields.
 */
namespace Utilities.Interfaces
{
	public interface IBrowser
	{
		void go(string pUrl);

		void post(string pUrl, string pPostFields);
	}
}
