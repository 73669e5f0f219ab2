/*
 * Carries out macOS file system tasks, mostly by running external tools. Free space and mount
 * points come from df pipelines run through /bin/sh, and their failures are reported and mapped to
 * sentinel results: -1 bytes, 101 percent, or the input path. Access and delete protection run a
 * ReadonlyHelper executable from the app bundle's Resources folder synchronously, forwarding its
 * output and error lines to the log. Mount directories sit in an app-named folder under HOME,
 * volume renames go through diskutil, and the escaping helpers prepare paths placed inside quotes
 * for these commands.
 */
using System;
using Utilities.Interfaces;
using System.Diagnostics;
using System.IO;
using Utilities.ErrorReporting;
using log4net;
using DorneVioClient.Branding.Properties;
using AppKit;

namespace Utilities.MacOS {
    public class FileSystem : IFileSystem {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystem));

        /// <summary>
        /// Escapes a value for use between single quotes in a command line.
        /// </summary>
        internal static string EscapeSingleQuoted(string value) {
            // Closes the quote, adds an escaped quote and reopens it: it's becomes it'\''s; null
            // stays null.
            return value == null ? null : value.Replace("'", "'\\''");
        }

        /// <summary>
        /// Escapes a value for use between double quotes in a command line or an AppleScript string.
        /// </summary>
        internal static string EscapeDoubleQuoted(string value) {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a"b\ becomes a\"b\\.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Escapes a value for use between single quotes inside a double quoted /bin/sh -c command.
        /// </summary>
        internal static string EscapeForShellCommand(string value) {
            // Single-quote escaping runs first and its backslash is then doubled: it's becomes
            // it'\\''s.
            return EscapeDoubleQuoted(EscapeSingleQuoted(value));
        }

        public long getAvailableSpace(string pPath) {
            try {
                ProcessStartInfo ProcessInfo;
                string ReadOut="";
                ProcessInfo = new ProcessStartInfo ("/bin/sh", "-c \"echo $(($(df -ki '" + EscapeForShellCommand(pPath) + "' | awk {' print $4 '} | sed -n 2p) * 1024))\"");
                ProcessInfo.RedirectStandardOutput = true;
                // Redirecting output requires UseShellExecute to be false.
                ProcessInfo.UseShellExecute = false;
                
                using (Process p = Process.Start (ProcessInfo)) {
                    p.Exited += (object sender, EventArgs e) => {

                    };
                    p.EnableRaisingEvents = true;
                    p.Start ();

                    // Only the first line is read, which holds the echoed byte count.
                    ReadOut = p.StandardOutput.ReadLine();
                    p.WaitForExit ();
                }
                
                // Null or non-numeric output, as when df fails and nothing is echoed, makes
                // long.Parse throw, and the catch turns that into -1.
                return long.Parse(ReadOut);
            }
            catch(Exception ex){
                System.Console.WriteLine(ex.Message);
                if(ex.InnerException != null){
                    System.Console.WriteLine (ex.InnerException.Message);
                }
                ErrorReporter.report(LogCode.MacOS_Utilities_Error, "Error occurred in utilities.MacOS.FileSystem.getAvailableSpace()", ex);
            }
            return -1;
        }
        
        public int getAvailableSpacePercentage(string pPath){
            try{
                ProcessStartInfo ProcessInfo;
                ProcessInfo = new ProcessStartInfo("/bin/sh", "-c \"df -i '" + EscapeForShellCommand(pPath) + "' | awk {' print $5 '} | sed -n 2p\"");
                if (ProcessInfo != null) {
                    ProcessInfo.RedirectStandardOutput = true;
                    ProcessInfo.UseShellExecute = false;

                    string ReadOut = "";
                    using (Process p = Process.Start(ProcessInfo)) {
                        p.Exited += (object sender, EventArgs e) => {

                        };
                        p.EnableRaisingEvents = true;
                        p.Start();
                        // ReadToEnd keeps the trailing newline, which int.Parse tolerates; only
                        // the percent sign has to be removed.
                        ReadOut = p.StandardOutput.ReadToEnd();
                        ReadOut = ReadOut.Replace("%", string.Empty);
                        p.WaitForExit();
                    }
                    // Converts used share to free share: a used 37% gives 63.
                    return 100 - int.Parse(ReadOut);
                }
                return 101; //Error value
            }catch(Exception ex){
                System.Console.WriteLine (ex.Message);
                ErrorReporter.report(LogCode.MacOS_Utilities_Error, "Error occurred in utilities.MacOS.FileSystem.getAvailableSpacePercentage()", ex);
            }
            // 101 lies outside 0 to 100, so callers can tell a failure from a real percentage.
            return 101; //Error value
        }

        /// <summary>
        /// Returns the mount point that holds the path: column 9 of df -i to the end of the line, so
        /// a mount point with spaces stays whole. On failure the input path is returned unchanged.
        /// </summary>
        public string getDrive(String pPath){
            try {
                ProcessStartInfo ProcessInfo;
                ProcessInfo = new ProcessStartInfo("/bin/sh", "-c \"df -i '" + EscapeForShellCommand(pPath) + "' | awk {' for (i = 1; i < 9; i++) sub(/^[^ ]+ +/, \\\"\\\"); print '} |sed -n 2p\"");
                ProcessInfo.RedirectStandardOutput = true;
                ProcessInfo.UseShellExecute = false;

                string theFolder = "";
                using (Process p = Process.Start(ProcessInfo)) {
                    p.Exited += (object sender, EventArgs e) => {

                    };
                    p.EnableRaisingEvents = true;
                    p.Start();
                    theFolder = p.StandardOutput.ReadLine();
                    p.WaitForExit();
                }
                // No output leaves theFolder null, so StartsWith throws; that and a result not
                // starting with a slash both end in the catch and return the input path.
                if (!theFolder.StartsWith("/")) // A valid folder on drive
                {
                    throw new Exception("Incorrect result from mountpoint: " + theFolder);
                }
                return theFolder;

            }
            catch (Exception ex) {
                System.Console.WriteLine(ex.Message);
                if (ex.InnerException != null) {
                    System.Console.WriteLine(ex.InnerException.Message);
                }
                ErrorReporter.report(LogCode.MacOS_Utilities_Error, "Error occurred in utilities.MacOS.FileSystem.getDrive()", ex);
            }
            return pPath;
        }

        public long getDirectorySize(String pDirectoryPath) {
            return 0;
        }

        /// <summary>
        /// Resolved on every access from the main bundle's Resources folder.
        /// </summary>
        public string ReadonlyHelper {
            get {
                return GetFilePathFromResources("ReadonlyHelper");
            }
        }

        /// <summary>
        /// Runs the helper with start when isReadOnly is true and stop otherwise, after trimming
        /// trailing slashes: /a/b// becomes /a/b, and / becomes an empty path. The call blocks
        /// until the helper exits.
        /// </summary>
        public void setAccessToPath(string path, string syncer, bool isReadOnly)
		{
			while (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);

            // Create readonly helper
            Process process = new Process();
            process.StartInfo.FileName = ReadonlyHelper;
            process.StartInfo.Arguments = string.Format("{0} '{1}'", isReadOnly ? "start" : "stop", EscapeSingleQuoted(path));
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += p_OutputDataReceived;
            process.ErrorDataReceived += p_ErrorDataReceived;
            Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
            process.Start();
            // Both streams are read asynchronously so neither pipe can fill and stall the helper
            // while WaitForExit waits.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Without a timeout, WaitForExit also waits for the redirected streams to finish, so
            // every line is logged before Dispose.
            process.WaitForExit();
            process.Dispose();
		}

        void p_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Data is null on the final end-of-stream event, so each run logs one error line with
            // an empty value.
            Log.ErrorFormat("ReadOnlyHelper ERR: {0}", e.Data);
        }

        void p_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Also raised once with null Data when the output stream ends.
            Log.DebugFormat("ReadOnlyHelper OUT: {0}", e.Data);
        }



		/// <summary>
		/// Mac need to stop readonly helper in order to write and create files.
		/// </summary>
		/// <param name="path"></param>
		public void resetAccessToPath(string path)
		{
			while (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);
		
            // Reset readonly helper.
            Process process = new Process();
            process.StartInfo.FileName = ReadonlyHelper;
            // Always sends stop for the trimmed path, the same command setAccessToPath sends when
            // isReadOnly is false.
            process.StartInfo.Arguments = string.Format("stop '{0}'", EscapeSingleQuoted(path));
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += p_OutputDataReceived;
            process.ErrorDataReceived += p_ErrorDataReceived;
            Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            process.Dispose();

		}

        /// <summary>
        /// Starts protecting the mount point folder from usage
        /// </summary>
        public void startReadOnlyDrive() {
            //Mark the both application folder _and_ the compiled folder as readonly.
            foreach (string AppNameSubfix in new string[] { string.Empty, "_compiled" }) {
                // Create readonly helper
                Process process = new Process();
                process.StartInfo.FileName = ReadonlyHelper;
                // Runs twice in turn, add 'Name' then add 'Name_compiled', where Name is the
                // branded executable name, each run waiting for the previous helper to exit.
                process.StartInfo.Arguments = string.Format("add '{0}{1}'", Branding.AppExeName, AppNameSubfix);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += p_OutputDataReceived;
                process.ErrorDataReceived += p_ErrorDataReceived;
                Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.Dispose();
            }
        }

        /// <summary>
        /// Mirrors startReadOnlyDrive with remove in place of add, for the same two names in the
        /// same order.
        /// </summary>
        public void exitReadOnlyDrive() {
            //Stop readonly protection for both application folder and the compiled version. 
            foreach (string AppNameSubfix in new string[] { string.Empty, "_compiled" }) {
                // Create readonly helper
                Process process = new Process();
                process.StartInfo.FileName = ReadonlyHelper;
                process.StartInfo.Arguments = string.Format("remove '{0}{1}'", Branding.AppExeName, AppNameSubfix);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += p_OutputDataReceived;
                process.ErrorDataReceived += p_ErrorDataReceived;
                Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.Dispose();
            }
        }

        public void setDeleteProtection(string path, bool on)
        {
            while (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);
            if (on)
            {
                Process process = new Process();
                process.StartInfo.FileName = ReadonlyHelper;
                process.StartInfo.Arguments = string.Format("start '{0}'", EscapeSingleQuoted(path));
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += p_OutputDataReceived;
                process.ErrorDataReceived += p_ErrorDataReceived;
                Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.Dispose();

                process = new Process();
                process.StartInfo.FileName = ReadonlyHelper;
                // No shell runs because UseShellExecute is false, so the asterisk reaches the
                // helper as text, not as expanded file names.
                process.StartInfo.Arguments = string.Format("stop '{0}/*'", EscapeSingleQuoted(path));
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += p_OutputDataReceived;
                process.ErrorDataReceived += p_ErrorDataReceived;
                Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.Dispose();
            }
            else
            {
                Process process = new Process();
                process.StartInfo.FileName = ReadonlyHelper;
                process.StartInfo.Arguments = string.Format("stop '{0}'", EscapeSingleQuoted(path));
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += p_OutputDataReceived;
                process.ErrorDataReceived += p_ErrorDataReceived;
                Log.DebugFormat("Starting process: {0} '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                process.Dispose();
            }
        }
        public string GetFilePathFromResources(string file){
            // Joins the name to the main bundle's Resources path, so ReadonlyHelper resolves to
            // the ReadonlyHelper file inside that folder.
            return System.IO.Path.Combine (Foundation.NSBundle.MainBundle.ResourcePath, file);
        }

        public string GetResourceFolder(){
            return Foundation.NSBundle.MainBundle.ResourcePath;
        }

        private string InternalGetMountDir(){
            // If HOME is unset, GetEnvironmentVariable returns null and Path.Combine throws
            // ArgumentNullException, so every mount-dir method throws.
            return System.IO.Path.Combine (Environment.GetEnvironmentVariable ("HOME"), Branding.AppName);
        }

        public string GetMountDir (){
            // Adds a trailing separator: with HOME H and app name App this gives H/App/, while the
            // label overload gives H/App/label without one.
            return string.Format("{0}{1}", InternalGetMountDir(), System.IO.Path.DirectorySeparatorChar);
        }

        public string GetMountDir(string label){
            return System.IO.Path.Combine (InternalGetMountDir (), label);
        }

        /// <summary>
        /// Sets the icon of the drive.
        /// </summary>
        /// <param name="iconLocation">String containing the full path to the location of the .icns file</param>
        /// <param name="pathWhereTheIconIsSet">String containing the full path to the location of the where the icon is to be displayed</param>
        public bool SetIcon(string iconLocation, string pathWhereTheIconIsSet) {
            // File.Open sits outside the try, so a missing icon file throws to the caller instead
            // of returning false.
            using (FileStream imageStreamSource = File.Open(iconLocation, FileMode.Open)) {
                try {
                    NSImage image = NSImage.FromStream(imageStreamSource);
                    // Returns whether the workspace reports that the icon was set on the path.
                    return NSWorkspace.SharedWorkspace.SetIconforFile(image, pathWhereTheIconIsSet, NSWorkspaceIconCreationOptions.NSExcludeQuickDrawElements);
                }
                catch (Exception) {
                    Log.DebugFormat("Setting the icon[{0}] to [{1}] failed", iconLocation, pathWhereTheIconIsSet);
                    return false;
                }
            }
        }

        /// <summary>
        /// Renames the mounted volume
        /// </summary>
        /// <param name="oldLabel"></param>
        /// <param name="newLabel"></param>
        /// <returns></returns>
        public bool RenameDisk(string oldLabel, string newLabel) {
            // Rename success therefore means diskutil wrote something to standard output.
            return RenameDiskUsingDiskUtil(oldLabel, newLabel);
        }

        /// <summary>
        /// Uses diskutil command to rename the mounted volume
        /// </summary>
        /// <param name="oldLabel"></param>
        /// <param name="newLabel"></param>
        /// <returns></returns>
        public bool RenameDiskUsingDiskUtil(string oldLabel, string newLabel) {
            try {
                // Both labels are escaped and double-quoted so names with spaces or quotes stay
                // one argument each.
                string result =
                    StartDiskUtil(string.Format("rename \"{0}\" \"{1}\"", EscapeDoubleQuoted(oldLabel), EscapeDoubleQuoted(newLabel)));
                // Success is judged only by non-empty standard output; a diskutil run that prints
                // nothing there, or an exception such as diskutil failing to start, gives false.
                return !string.IsNullOrEmpty(result);
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Uses diskutil to execute the arguments
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string StartDiskUtil(string args) {
            ProcessStartInfo processInfo = new ProcessStartInfo() {
                FileName = @"diskutil",
                Arguments = args,
                ErrorDialog = true
            };
            if (processInfo != null) {
                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = false;

                // Blocks until diskutil exits and returns its standard output.
                return this.ExecuteCommand(processInfo);
            }
            return string.Empty;
        }

        /// <summary>
        /// Redirects the output from commands to a string that is returned by the method.
        /// </summary>
        /// <param name="processStartInfo"></param>
        /// <returns></returns>
        private string ExecuteCommand(ProcessStartInfo processStartInfo) {
            string strOutput = string.Empty;

            // Forced on for every caller; the output is read to the end before WaitForExit so a
            // full pipe cannot stall the child, while standard error is left unredirected.
            processStartInfo.RedirectStandardOutput = true;

            using (Process p = Process.Start(processStartInfo)) {
                strOutput = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }

            return strOutput;
        }

        /// <summary>
        /// Renames the mounted volume using an applescript
        /// </summary>
        /// <param name="oldLabel"></param>
        /// <param name="newLabel"></param>
        /// <returns></returns>
        public bool RenameDiskUsingAppleScript(string oldLabel, string newLabel) {
            try {
                Foundation.NSDictionary err;
                // AppleScript string concatenation, yayy: AppleScript concatenation use <space>&<space> to concatenate.
                Foundation.NSAppleScript renameAppleScript = new Foundation.NSAppleScript(
                    "tell application \"Finder\"" + Environment.NewLine +
                    string.Format("set name of disk \"{0}\" to \"{1}\"", EscapeDoubleQuoted(oldLabel), EscapeDoubleQuoted(newLabel)) + Environment.NewLine +
                    "end tell"
                );
                // A script that fails to compile returns false without running.
                if (renameAppleScript.CompileAndReturnError(out err)) {
                    renameAppleScript.ExecuteAndReturnError(out err);//execute
                    // Returns true only when running the script gave no error either.
                    return err == null;
                }
                return false;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
