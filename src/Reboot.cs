/*
 * DoReboot always throws NotSupportedException, so reboot never happens on macOS.
 */
using System;
using Utilities.Interfaces;

namespace Utilities.MacOS
{
	internal class Reboot : IReboot
	{
		public void DoReboot() {
			throw new NotSupportedException("Reboot is not supported on this platform.");
		}
	}
}
