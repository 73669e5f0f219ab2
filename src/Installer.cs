using System.Diagnostics;

namespace Utilities.MacOS
{
	/// <summary>
	/// Runs the macOS commands that the installer and the overlay control need.
	/// </summary>
	internal static class Installer
	{
		/// <summary>
		/// Runs the command and returns its standard output, trimmed when asked; empty when not
		/// waited for.
		/// </summary>
		public static string RunCommand(string pCommand, string pArguments, bool pWaitForExit, bool pTrim)
		{
			ProcessStartInfo tInfo = new ProcessStartInfo(pCommand, pArguments);
			tInfo.UseShellExecute = false;
			tInfo.RedirectStandardOutput = true;
			using (Process tProcess = Process.Start(tInfo)) {
				if (!pWaitForExit)
					return string.Empty;
				string tOutput = tProcess.StandardOutput.ReadToEnd();
				tProcess.WaitForExit();
				return pTrim ? tOutput.Trim() : tOutput;
			}
		}
	}
}
