#!/bin/sh
# Runs the given command with the stand-in host in place (see README): stubs/bin first on PATH,
# the stand-in app bundle as NSBundle.MainBundle.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here/bin:$PATH"
export UTILITIES_MACOS_BUNDLE="${UTILITIES_MACOS_BUNDLE:-$here/Bundle.app}"
exec "$@"
