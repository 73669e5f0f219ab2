/*
 * Tracks app-managed mount points on macOS. An instance built with the parameterless constructor
 * observes workspace unmount notifications and raises DriveUnmounted for device paths under the
 * mount directory. getUnusedDrives proposes numbered Mountpoint paths that do not exist yet.
 * IsMounted checks that both paths exist, counts matching lines of the mount command through
 * /bin/sh, then writes, reads and deletes a probe file. Any failure in that chain, including the
 * probe's InvalidDriveException, is reported and turned into false.
 */
using System;
using Utilities.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Utilities.ErrorReporting;
using log4net;
using AppKit;
using Foundation;

namespace Utilities.MacOS {
    [Register]
    public class Drive : NSObject, IDrive {
        /// <summary>
        /// Captured once at construction; an unmounted device path must start with this prefix to
        /// raise DriveUnmounted.
        /// </summary>
        private string _strRootPath = Utilities.FileSystem.GetMountDir();
        public event unmountEventHandler DriveUnmounted;
        private string _strDriveLetter = "";
        private static readonly ILog Log = LogManager.GetLogger(typeof(Drive));

        public Drive() {
            activate();
        }

        /// <summary>
        /// Wraps an existing native object and skips activate, so an instance made this way raises
        /// no DriveUnmounted events.
        /// </summary>
        public Drive(IntPtr nativePointer) : base(nativePointer) {

        }

        void activate() {
            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.DidUnmountNotification, DidUnmountHandler);
        }

        public void DidUnmountHandler(Foundation.NSNotification n) {
            // The notification's user info carries the unmounted volume's path under NSDevicePath;
            // the using releases the native string after it is converted to a managed one.
            using (NSString DevicePath = (NSString)n.UserInfo["NSDevicePath"]) {
                String ActualDevicePath = DevicePath;
                // Plain prefix test: with prefix R/, the path R/Mountpoint2 raises the event and
                // any volume outside R/ is ignored.
                if (ActualDevicePath.StartsWith(_strRootPath)) {
                    System.Console.WriteLine("NSWorkspaceDidUnmountNotification Received: " + ActualDevicePath);
                    if (DriveUnmounted != null) {
                        DriveUnmounted(this, new UnmountEventArgs(ActualDevicePath));
                    }
                }
            }
        }

        public bool ValidFormat(string pDrive) {
            return true;
        }

        public String firstUnusedDrive() {
            try {
                // An empty list makes index 0 throw, which is caught and turned into an empty
                // string.
                return getUnusedDrives()[0];
            }
            catch (Exception) {
                return "";
            }
        }

        public List<string> getUnusedDrives() {
            List<string> UnusedDrives = new List<string>();
            // Checks 20 candidates, indexes 0 to 19; each name is the mount directory text
            // followed directly by Mountpoint and the index, so M/ gives M/Mountpoint0.
            for (int i = 0; i < 20 /*max drives ok to.*/; i++) {
                string MountPointToCheck = string.Format("{0}Mountpoint{1}", Utilities.FileSystem.GetMountDir(), i);
                if (!Directory.Exists(MountPointToCheck)) {
                    UnusedDrives.Add(MountPointToCheck);
                }
            }
            return UnusedDrives;
        }

        public bool Exists(string pMountPoint) {

            foreach (var drive in Environment.GetLogicalDrives()) {
                // Exact, case-sensitive comparison, so the argument must match the listed form,
                // including any trailing separator.
                if (drive.Equals(pMountPoint)) {
                    return true;
                }
            }
            return false;
        }

        public override string ToString() {
            return _strDriveLetter;
        }

        public bool IsMounted(string pDataLocation, string pMountPoint) {
            //If any of the files do not exist, we return false.
            if (!Directory.Exists(pMountPoint) || (!File.Exists(pDataLocation) && !Directory.Exists(pDataLocation))) {
                return false;
            }

            try {
                bool isMounted = false;
                ProcessStartInfo ProcessInfo;
                string ReadOut = "";
                // Counts mount lines containing the mount point followed by a space, ignoring
                // case; the space keeps /x/Mountpoint1 from also matching /x/Mountpoint10.
                ProcessInfo = new ProcessStartInfo("/bin/sh", "-c \"mount | grep -i '" + FileSystem.EscapeForShellCommand(pMountPoint) + " ' | wc -l\"");
                if (ProcessInfo != null) {
                    ProcessInfo.RedirectStandardOutput = true;
                    ProcessInfo.UseShellExecute = false;

                    using (Process p = Process.Start(ProcessInfo)) {
                        p.Exited += (object sender, EventArgs e) => {

                        };
                        p.EnableRaisingEvents = true;
                        p.Start();

                        // wc prints a single count, possibly padded with spaces, which long.Parse
                        // accepts; a null line leaves isMounted false.
                        ReadOut = p.StandardOutput.ReadLine();
                        p.WaitForExit();
                    }

                    if (ReadOut != null) {
                        // Needs at least one matching mount line and the data location still
                        // present.
                        isMounted = (long.Parse(ReadOut) > 0) && (File.Exists(pDataLocation) || Directory.Exists(pDataLocation));
                    }
                }

                if (isMounted) {
                    // The write probe throws instead of returning false, so a mount that cannot be
                    // written lands in the catch below and yields false.
                    isMounted = performDiskCheck(pMountPoint);
                }

                Log.DebugFormat("{0} is mounted: {1}", pMountPoint, isMounted);
                return isMounted;

            } catch (Exception e) {
                System.Console.WriteLine(e.Message);
                if (e.InnerException != null) {
                    System.Console.WriteLine(e.InnerException.Message);
                }
                ErrorReporter.report(LogCode.MacOS_Utilities_Error, "Error occurred in utilities.MacOS.Drive.IsMounted()", e);
            }
            return false;
        }

        /// <summary>
        /// Writes fixed text to .fscheck.tmp in the mount point, reads it back, deletes it and
        /// confirms it is gone; any failed step, including the two checks, is logged and rethrown
        /// as InvalidDriveException wrapping the cause.
        /// </summary>
        private bool performDiskCheck(string pMountPoint) {
            string fileName = string.Format("{0}/.fscheck.tmp", pMountPoint);
            string textToWrite = "fscheck";
            try {
                File.WriteAllText(fileName, textToWrite);

                string actualValue = File.ReadAllText(fileName);

                if (!actualValue.Equals(textToWrite)) {
                    throw new Exception(string.Format("File \"{2}\" content does not match \n\"{0}\" \n\"{1}\"", textToWrite, actualValue, fileName));
                }

                File.Delete(fileName);

                if (File.Exists(fileName)) {
                    throw new Exception("fscheck is not removed");
                }
                return true;
            } catch (Exception e) {
                Log.ErrorFormat("Could not perform basic file actions on path: {0}", pMountPoint);
                Log.ErrorFormat("Exception: {0}",e.Message);
                Log.Info(e.StackTrace);
                throw new Utilities.Drive.InvalidDriveException("Writing test did not work", e);
            }
        }
    }

}
