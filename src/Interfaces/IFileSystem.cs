/*
 * Contract for platform file-system work: free space in bytes and percent, the mount point of a
 * path, folder sizes, access and delete protection, resource and mount folders, icons and disk
 * labels.
 */
namespace Utilities.Interfaces
{
	public interface IFileSystem
	{
		long getAvailableSpace(string pPath);

		int getAvailableSpacePercentage(string pPath);

		string getDrive(string pPath);

		long getDirectorySize(string pDirectoryPath);

		void setAccessToPath(string path, string syncer, bool isReadOnly);

		void resetAccessToPath(string path);

		void startReadOnlyDrive();

		void exitReadOnlyDrive();

		void setDeleteProtection(string path, bool on);

		string GetFilePathFromResources(string file);

		string GetResourceFolder();

		string GetMountDir();

		string GetMountDir(string label);

		bool SetIcon(string iconLocation, string pathWhereTheIconIsSet);

		bool RenameDisk(string oldLabel, string newLabel);
	}
}
