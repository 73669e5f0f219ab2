/*
 * Contract to register a workspace folder under its ID with names, links and an image, and to
 * remove it by ID.
 */
namespace Utilities.Interfaces
{
	public interface ICloudStorage
	{
		void RegisterDriveAsCloudStorage(string workspaceID, string displayName, string description, string imageUrl, string learnmoreURL, string manageURL, string localfolderroot, string assemblyLocation);

		void RemoveDriveAsCloudStorage(string WorkspaceID);
	}
}
