/*
 * Shortcut creation on macOS is a no-op: construction, CreateShortCut and Dispose do nothing.
 */
using System;
using Utilities.Interfaces;

namespace Utilities.MacOS
{
	public class ShellShortCut : IShellShortCut, IDisposable
	{
		public ShellShortCut(){
		}

		public void CreateShortCut(string pShortCut, string pCurrentPath, string pIconFilename) {
		}	

		public void Dispose() {
		}	
	}
}
