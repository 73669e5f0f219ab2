using System;

namespace Utilities.Interfaces
{
	public class UnmountEventArgs : EventArgs
	{
		public UnmountEventArgs(string pDevicePath)
		{
			DevicePath = pDevicePath;
		}

		/// <summary>
		/// The mount point that went away.
		/// </summary>
		public string DevicePath { get; private set; }
	}
}
