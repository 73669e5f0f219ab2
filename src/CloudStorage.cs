/*
 * Implements cloud-storage registration for macOS as two methods that accept the drive's
 * workspace, display and location details and return without acting on them.
 */
using Utilities.Interfaces;

namespace Utilities.MacOS {
    class CloudStorage : ICloudStorage {
        public void RegisterDriveAsCloudStorage(string workspaceID, string displayName, string description, string imageUrl, string learnmoreURL, string manageURL, string localfolderroot, string assemblyLocation) {
        }

        public void RemoveDriveAsCloudStorage(string WorkspaceID) {
        }


    }
}
