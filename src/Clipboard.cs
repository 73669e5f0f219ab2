/*
 * Replaces the general pasteboard's contents with plain text: declaring the string type first
 * clears earlier contents, then the value is stored under that type.
 */
using AppKit;
using Utilities.Interfaces;

namespace Utilities.MacOS {
    class Clipboard : IClipboard {

        public void SetText(string pValue) {
            NSPasteboard.GeneralPasteboard.DeclareTypes (new string[]{ NSPasteboard.NSPasteboardTypeString }, null);
			NSPasteboard.GeneralPasteboard.SetStringForType (pValue, NSPasteboard.NSPasteboardTypeString);
        }

    }
}
