/* Stand-in shim (LD_PRELOAD) for the modem lines of a pseudo-terminal. Mono's SerialPort.Open
 * asks the port for its modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), which a
 * pseudo-terminal refuses; where the port refuses one of those four, this answers it (no lines
 * set) instead. Every other ioctl, and every one the port accepts, goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int saved_errno;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    saved_errno = errno;
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = saved_errno;
        return 0;
    }
    return result;
}
