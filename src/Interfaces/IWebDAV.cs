/*
 * Contract to connect and disconnect a remote path at a local one, optionally forced, and to
 * report info.
 */
namespace Utilities.Interfaces
{
	public interface IWebDAV
	{
		void connect(string pRemotePath, string pLocalPath, bool pForce, string pUsername, string pPassword);

		void disconnect(string pRemotePath, string pLocalPath, bool pForce);

		string getInfo();
	}
}
