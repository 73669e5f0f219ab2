/*
 * Hands a non-blank URL to the macOS open command; a failure to start it is swallowed, and the
 * process handle is disposed at once without waiting for the command to exit.
 */
using System;
using Utilities.Interfaces;
using System.Diagnostics;
using Utilities.ErrorReporting;
using AppKit;

namespace Utilities.MacOS {
    class Browser : IBrowser {

        public void go(string pUrl) {
            if (pUrl != null && pUrl.Trim() != "") {
                try {
                    using (Process.Start("Open", pUrl)) {
                    }
                }
                catch { }
            }
        }

        public void post(string pUrl, string pPostFields) {

        }

    }

}
