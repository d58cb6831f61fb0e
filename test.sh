#!/bin/sh
# Builds everything and runs the tests under Mono and Xvfb, with the Mono configuration and the
# ioctl shim the program runs with (see README).
set -e
cd "$(dirname "$0")"
./build.sh
bin="$PWD/PortalPluginsManager/bin/Debug/net48"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
MONO_CONFIG="$bin/mono.config" LD_PRELOAD="$bin/libttyshim.so" xvfb-run -a \
    mono "$runner" tests/PortalPluginsManager.Tests/bin/Debug/net48/PortalPluginsManager.Tests.dll -noshadow -xml tests/results.xml || status=$?
# The same counts as one closing line: N passed, N failed, N skipped.
sed -n 's/.*<assembly [^>]* total="\([0-9]*\)" passed="\([0-9]*\)" failed="\([0-9]*\)" skipped="\([0-9]*\)".*/\2 passed, \3 failed, \4 skipped/p' tests/results.xml
exit $status
