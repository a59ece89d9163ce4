/* Stand-in for the modem lines (DTR, RTS) that a pty lacks: loaded with LD_PRELOAD, this ioctl
 * answers 0 where the real one refuses one of the four modem-line requests that Mono's
 * SerialPort.Open always makes (and 0 lines for TIOCMGET), so that the port opens on a pty.
 * Every other request, and every one the real ioctl accepts, is left as it is. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
