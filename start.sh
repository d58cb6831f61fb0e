#!/bin/sh
# Starts the Portal Plugins Manager (built by build.sh) with the tag reader stand-in on COM3
# answering the codes MDE_LOW_TAG and MDE_HIGH_TAG. Without DISPLAY it runs on its own Xvfb
# display, with a system tray (trayer) to hold its icon.
set -e
if [ -z "$DISPLAY" ]; then
    PPM_OWN_DISPLAY=1 exec xvfb-run -a -s "-screen 0 1280x1024x24" "$0" "$@"
fi
[ -z "$PPM_OWN_DISPLAY" ] || ! command -v trayer >/dev/null || trayer --edge top --align right --widthtype request --height 24 &
root="$(cd "$(dirname "$0")" && pwd)"
cd "$root/PortalPluginsManager/bin/Debug/net48"
export MONO_CONFIG="$PWD/mono.config" USERPROFILE="${USERPROFILE:-$HOME}"
# A second start leaves the first one's tag reader alone.
if [ ! -e COM3 ]; then
    socat PTY,link=COM3,raw,echo=0 EXEC:"mono $root/stubs/TagReader/bin/Debug/net48/TagReader.exe ${MDE_LOW_TAG:-1234567} ${MDE_HIGH_TAG:-987654321}" &
    trap 'kill $! 2>/dev/null' EXIT
fi
LD_PRELOAD="$PWD/libttyshim.so" mono PortalPluginsManager.exe
