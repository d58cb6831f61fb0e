#!/bin/sh
# Starts the Portal Plugins Manager (built by build.sh) under Xvfb, with the tag reader stand-in on
# COM3 answering the codes MDE_LOW_TAG and MDE_HIGH_TAG. Run it with DISPLAY set to use that display.
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
root="$(cd "$(dirname "$0")" && pwd)"
cd "$root/001_PortalPluginsManager/bin/Debug/net48"
export MONO_CONFIG="$PWD/mono.config" USERPROFILE="${USERPROFILE:-$HOME}"
socat PTY,link=COM3,raw,echo=0 EXEC:"mono $root/stubs/TagReader/bin/Debug/net48/TagReader.exe ${MDE_LOW_TAG:-1234567} ${MDE_HIGH_TAG:-987654321}" &
trap 'kill $! 2>/dev/null' EXIT
LD_PRELOAD="$PWD/libttyshim.so" mono PortalPluginsManager.exe
