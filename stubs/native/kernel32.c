/* Stand-in for the two kernel32 calls the Portal Plugins Manager makes to load a device SDK's
 * native library, SetDllDirectory and LoadLibrary, for Mono on Linux. Mono maps kernel32.dll to
 * this library through the <dllmap> of the file named by MONO_CONFIG (see build.sh). */
#include <dlfcn.h>
#include <stdio.h>

static char directory[4096];

int SetDllDirectory(const char *path)
{
    snprintf(directory, sizeof directory, "%s", path ? path : "");
    return 1;
}

void *LoadLibrary(const char *name)
{
    char path[8192];
    snprintf(path, sizeof path, "%s/%s", directory, name);
    return dlopen(path, RTLD_NOW);
}
