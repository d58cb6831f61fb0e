#!/bin/sh
# Builds the program, its library, the stand-ins and the tests, then the native stand-ins and the
# Mono configuration that maps kernel32.dll and iphlpapi.dll to them (see README).
set -e
cd "$(dirname "$0")"
dotnet build PortalPluginsManager.slnx -nologo -v quiet
out="$PWD/PortalPluginsManager/bin/Debug/net48"
gcc -shared -fPIC -o "$out/libkernel32.so" stubs/native/kernel32.c -ldl
gcc -shared -fPIC -o "$out/libiphlpapi.so" stubs/native/iphlpapi.c
gcc -shared -fPIC -o "$out/libttyshim.so" stubs/native/ttyshim.c -ldl
gcc -shared -x c /dev/null -o "$out/morpho/Mso_SpUsb.dll"
sed "s#</configuration>#<dllmap dll=\"kernel32.dll\" target=\"$out/libkernel32.so\"/><dllmap dll=\"iphlpapi.dll\" target=\"$out/libiphlpapi.so\"/></configuration>#" /etc/mono/config > "$out/mono.config"
# Under Mono, RefreshSection keeps the appSettings read when Windows Forms starts, so the first start
# would not see the folder that ProcessIcon saves as PortalClientPath: it is seeded here.
sed -i "s#key=\"PortalClientPath\" value=\"[^\"]*\"#key=\"PortalClientPath\" value=\"$out\"#" "$out/PortalPluginsManager.exe.config"
