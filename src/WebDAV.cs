using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Utilities.Interfaces;
using Utilities.ErrorReporting;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using System.Runtime.InteropServices;
using DorneVioClient.Branding;

namespace Utilities.MacOS
{
	/*****************************************************************************
	 * WebDAV
	 *****************************************************************************/
	internal class WebDAV : IWebDAV
	{
		/// <summary>
		/// Mounts the remote share with the NetFS framework and unmounts it with umount.
		/// </summary>
		[DllImport("/System/Library/Frameworks/NetFS.framework/NetFS")]
		private static extern int NetFSMountURLSync(IntPtr url, IntPtr mountpath,
		                                          IntPtr user, IntPtr passwd, IntPtr open_options, IntPtr mount_options,
		                                          out IntPtr mountpoints);

		/// <summary>
		/// The parent directory that holds the mount points. Only paths under it get the extra
		/// directory and permission handling.
		/// </summary>
		private static string _strVolumePath = Utilities.FileSystem.GetMountDir();
		
		/// <summary>
		/// Connect DorneVio into your filesystem
		/// </summary>
		/// <param name="pRemotePath">Specifies the remote path to DorneVio</param>
		/// <param name="pLocalPath">Specifies the local path to mount DorneVio</param>
		/// <param name="pForce">Specifies whether to force dismount</param>
		/// <param name="pUsername">Username for connecting to the DorneVio server</param>
		/// <param name="pPassword">Passowrd for connecting to the DorneVio server</param>
		public void connect(string pRemotePath, string pLocalPath, bool pForce, string pUsername, string pPassword) {
			// The mount point must exist before mounting, because MountAtMountDir mounts into this
			// exact directory.
			if (!CreateMountDir(pLocalPath)) {
				throw new Exception("WebDAV mount failed: couldn't create the mountpoint directory: "+pLocalPath); 
			}

			NSArray mountpoints;
			int result =MountUrl(pRemotePath, 
				pLocalPath, 
				pUsername, 
				pPassword,
				out mountpoints);

			// A nonzero result is an errno value from the mount call. For example, 13 means
			// permission denied.
			if (result != 0) {
				throw new Exception("WebDAV mount failed with error code "+result
				                        +"\nError code information can be found here: /usr/include/sys/errno.h");
			}

		}

		private static  int MountUrl(string Url, string MountPath, string UserName, string Password, out NSArray mtPoints)
		{
			CFUrl url = CFUrl.FromUrlString (Url, null);
			CFUrl mntPoint = CFUrl .FromFile(MountPath);

			NSString user = (NSString)UserName;
			NSString pwd = (NSString)Password;
			NSMutableDictionary open_options = new NSMutableDictionary();

			// MountAtMountDir makes NetFS mount at the given path instead of making its own
			// subfolder under it.
			NSMutableDictionary mount_options = NSMutableDictionary.FromObjectsAndKeys (new object[]{ true }, new object[]{ "MountAtMountDir" });

			IntPtr array;
			int result = NetFSMountURLSync (url.Handle, mntPoint.Handle, user.Handle, pwd.Handle, open_options.Handle, mount_options.Handle, out array);
			mtPoints = Runtime.GetNSObject<NSArray> (array, true);
			return result;
		}
		
		/// <summary>
		/// Creates the mount dir.
		/// </summary>
		/// <returns><c>true</c>, if mount dir was created, <c>false</c> otherwise.</returns>
		/// <param name="pPath">P path.</param>
		private static bool CreateMountDir(string pPath) {
			// Returns false only when the directory still cannot be created after the permission
			// retry.
			try {
				// Create the path '/Volumes/DorneVio' if not exists
				if (!Directory.Exists(pPath)) {
					Directory.CreateDirectory(pPath);
				}
			} catch (Exception) {
				// We don't have enough permissions to create the folder: only if case of error, try to get permissions
				try {
					// Only under the mount parent: that parent is created and opened to everyone,
					// then creating the directory is tried again.
					if (pPath.StartsWith(_strVolumePath)) {
						// Let's create the intermediate mount dir
						try {
							if (!Directory.Exists(_strVolumePath)) {
								Directory.CreateDirectory(_strVolumePath);
							}
							// Now, let's set the permissions to 777
							SetMountDirPermissions();
						} catch (Exception) {}
					}
					
					// Create the path '/Volumes/DorneVio' if not exists
					if (!Directory.Exists(pPath)) {
						Directory.CreateDirectory(pPath);
					}
				} catch (Exception) {
					return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Sets the mount dir permissions.
		/// </summary>
		/// <returns><c>true</c>, if mount dir permissions were set, <c>false</c> otherwise.</returns>
		private static bool SetMountDirPermissions() {
			try {
				// Remove ACL first
				Process tProcess1 = Process.Start(new ProcessStartInfo("chmod", String.Format("-N {0}", quoteArgument(_strVolumePath))) { UseShellExecute = false });
				tProcess1.WaitForExit();
				tProcess1.Dispose();
				
				// Set 777 permissions
				Process tProcess2 = Process.Start(new ProcessStartInfo("chmod", String.Format("777 {0}" , quoteArgument(_strVolumePath))) { UseShellExecute = false });
				tProcess2.WaitForExit();
				tProcess2.Dispose();
				
				return (true);
			} catch (Exception) {
				return (false);
			}
		}

		/// <summary>
		/// Disconnect DorneVio from your filesystem
		/// </summary>
		/// <param name="pRemotePath">Specifies the remote path to DorneVio</param>
		/// <param name="pLocalPath">Specifies the local path to mount DorneVio</param>
		/// <param name="pForce">Specifies whether to force dismount</param>
		public void disconnect(string pRemotePath, string pLocalPath, bool pForce) {
			if (Directory.Exists(pLocalPath)) {
				string tArgs = String.Format("{0}", quoteArgument(pLocalPath));
				
				// Force umount?
				if (pForce) {
					tArgs = String.Format("-f {0}", quoteArgument(pLocalPath));
				}
				
				startProcess("umount", tArgs);
			}
		}

		/// <summary>
		/// Wraps a value in single quotes so that it is passed as one literal argument.
		/// </summary>
		/// <returns>The quoted argument.</returns>
		/// <param name="pValue">The value to quote.</param>
		private static string quoteArgument(string pValue) {
			// Each ' becomes '\'' so the value stays one quoted shell word. For example, a'b gives
			// 'a'\''b'.
			return "'" + (pValue ?? string.Empty).Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Executes the command.
		/// </summary>
		/// <param name="pFileName">Command full path.</param>
		/// <param name="pArgs">Arguments.</param>
		private static void startProcess(String pFileName, String pArgs) {
			String tPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			if (!string.IsNullOrEmpty(tPath)) {
				// The working directory is changed for the whole process, not just for the child.
				Directory.SetCurrentDirectory(tPath);
			}
			
			using (Process tProcess = new Process()) {
				tProcess.StartInfo.FileName = pFileName;
				tProcess.StartInfo.RedirectStandardInput = true;
				tProcess.StartInfo.UseShellExecute = false;
				tProcess.StartInfo.Arguments = pArgs;
				tProcess.Exited += delegate { 
					return; 
				};
				
				tProcess.EnableRaisingEvents = true;
				tProcess.Start();
				tProcess.WaitForExit();
			}
		}

		public string getInfo() {
			return "WebDAV for macOS, using NetFS Framework.";
		}

	}
}
