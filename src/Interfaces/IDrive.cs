/*
 * Contract to validate, find and check drives and mount points, raising DriveUnmounted when one is
 * unmounted.
 */
using System.Collections.Generic;

namespace Utilities.Interfaces
{
	public interface IDrive
	{
		event unmountEventHandler DriveUnmounted;

		bool ValidFormat(string pDrive);

		string firstUnusedDrive();

		List<string> getUnusedDrives();

		bool Exists(string pMountPoint);

		bool IsMounted(string pDataLocation, string pMountPoint);
	}
}
