/*
 * Shows a folder in Finder: an AppleScript activates an existing Finder window whose target path
 * equals the folder, and otherwise opens a new window there. Only when building or running the
 * script throws does it fall back to the open command, whose own failures are also swallowed, so
 * open does not throw.
 */
using System;
using System.Diagnostics;
using Utilities.Interfaces;

namespace Utilities.MacOS {
    class FileManager : IFileManager {
        public void open(string pPath) {
            if (pPath == null || String.IsNullOrEmpty(pPath.Trim())) return;
            // AppleScript's POSIX path of a folder ends in a slash, so /Volumes/Data becomes
            // /Volumes/Data/ to compare equal.
            if (!pPath.EndsWith("/")) pPath += "/";

            try {
                // Each window check sits in try, so a window whose target cannot become an alias
                // is skipped; the path is escaped to sit inside the script's double-quoted
                // strings.
                Foundation.NSDictionary err;

                // AppleScript string concatenation, yayy: AppleScript concatenation use <space>&<space> to concatenate.
                Foundation.NSAppleScript openAppleScript = new Foundation.NSAppleScript(
                    "tell application \"Finder\"" + Environment.NewLine +
                        "set windowlist to every window" + Environment.NewLine +
                        "repeat with wnd in windowlist" + Environment.NewLine +
                            "try" + Environment.NewLine +
                                "set thePath to (POSIX path of (target of wnd as alias))" + Environment.NewLine +
                                "if thePath is \"" + FileSystem.EscapeDoubleQuoted(pPath) + "\" then" + Environment.NewLine +
                                    "activate wnd" + Environment.NewLine +
                                    "return" + Environment.NewLine +
                                "end if" + Environment.NewLine +
                            "end try" + Environment.NewLine +
                        "end repeat" + Environment.NewLine +
                        "set newWnd to make new Finder window" + Environment.NewLine +
                        "set target of newWnd to POSIX file \"" + FileSystem.EscapeDoubleQuoted(pPath) + "\"" + Environment.NewLine +
                    "end tell"
                );
                // Compile and run errors only fill err and are not read, so neither one reaches
                // the fallback.
                if (openAppleScript.CompileAndReturnError(out err)) {
                    openAppleScript.ExecuteAndReturnError(out err);//execute
                }
            }
            catch (Exception) {
                try {
                    Process.Start("Open", string.Format("'{0}'", FileSystem.EscapeSingleQuoted(pPath)));
                } catch (Exception) {
                }
            }
        }
    }
}
