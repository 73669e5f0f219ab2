using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Utilities.MacOS.Tests
{
	/// <summary>A temporary folder set as HOME for the test's duration.</summary>
	sealed class TempHome : IDisposable
	{
		readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
		public readonly string Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

		public TempHome()
		{
			Environment.SetEnvironmentVariable("HOME", Path);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("HOME", _oldHome);
			Run("chmod", "-R u+w " + Path);
			Directory.Delete(Path, true);
		}

		/// <summary>What the action writes to standard error, where the plain stand-ins write.</summary>
		public static string CaptureError(Action pAction)
		{
			var tOld = Console.Error;
			var tError = new StringWriter();
			Console.SetError(tError);
			try {
				pAction();
			} finally {
				Console.SetError(tOld);
			}
			return tError.ToString();
		}

		public static int FreePort()
		{
			var tListener = new TcpListener(IPAddress.Loopback, 0);
			tListener.Start();
			int tPort = ((IPEndPoint)tListener.LocalEndpoint).Port;
			tListener.Stop();
			return tPort;
		}

		/// <summary>Runs a command and returns its standard output.</summary>
		public static string Run(string pCommand, string pArguments)
		{
			var tInfo = new ProcessStartInfo(pCommand, pArguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var tProcess = Process.Start(tInfo)) {
				string tOutput = tProcess.StandardOutput.ReadToEnd();
				tProcess.WaitForExit();
				return tOutput;
			}
		}
	}
}
