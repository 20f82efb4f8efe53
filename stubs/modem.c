/* Stand-in for a USB serial driver's modem lines: a pseudo-terminal refuses the ioctls that
 * Mono's SerialPort uses for DTR and RTS, so with this library loaded by LD_PRELOAD those four
 * calls succeed where they fail with ENOTTY (TIOCMGET reads no line set); every other call is
 * passed on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = next(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
            || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        rc = 0;
    }
    return rc;
}
