/*
 * Stand-in (stubs/): an LD_PRELOAD library that lets Mono's SerialPort open a pseudo-terminal.
 * A pty refuses the modem-control ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) that
 * SerialPort.Open makes; on a pty this answers them from a kept set of modem bits.
 * Every other call, and these calls on any other device, go on to the real ioctl.
 * Built by tests/run: gcc -shared -fPIC -o stubs/bin/ptyfix.so stubs/ptyfix.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modem_bits = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136 to 143 */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = NULL;
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pty(fd)) {
        int *bits = (int *)arg;
        if (request == TIOCMGET) *bits = modem_bits;
        else if (request == TIOCMSET) modem_bits = *bits;
        else if (request == TIOCMBIS) modem_bits |= *bits;
        else modem_bits &= ~*bits;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
