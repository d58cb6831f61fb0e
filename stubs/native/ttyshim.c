/* Loaded with LD_PRELOAD so that Mono's SerialPort can open the pseudo-terminal that stands in for
 * the tag reader's serial port: a pty has no modem lines, so the DTR/RTS ioctls fail there. They
 * are reported as done; every other ioctl goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    if (real_ioctl(fd, request, arg) == 0)
        return 0;
    if (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET)
        return 0;
    if (request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    return -1;
}
