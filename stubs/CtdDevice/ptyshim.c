/*
 * Stand-in for the modem lines of a serial port, on a pseudo-terminal: an LD_PRELOAD shim.
 * System.IO.Ports reads and sets DTR/RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty
 * refuses ("Inappropriate ioctl for device"). Where a terminal refuses one of these, the shim
 * keeps the lines itself and the call succeeds; every other call goes to the C library.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || !isatty(fd))
        return rc;

    int *bits = (int *)arg;
    switch (request)
    {
    case TIOCMGET: *bits = modem_lines; return 0;
    case TIOCMSET: modem_lines = *bits; return 0;
    case TIOCMBIS: modem_lines |= *bits; return 0;
    case TIOCMBIC: modem_lines &= ~*bits; return 0;
    }
    errno = ENOTTY;
    return rc;
}
