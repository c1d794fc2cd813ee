/*
 * Part of the radio stand-in (stubs/radio): a pseudo-terminal has no modem control lines, so the
 * DTR/RTS ioctls that a serial port driver takes (TIOCMBIS, TIOCMBIC, TIOCMSET, TIOCMGET) fail on
 * it with ENOTTY. Preloaded into the app (LD_PRELOAD), this answers them for pseudo-terminals as a
 * USB serial adapter would: the lines are set, and DSR, CTS and CD read as on. Every other ioctl,
 * and every ioctl on another device, goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int lines = TIOCM_DTR | TIOCM_RTS;

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty followers have majors 136..143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL) || !is_pty(fd))
        return result;
    switch (request)
    {
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMGET: *(int *)arg = lines | TIOCM_DSR | TIOCM_CTS | TIOCM_CD; return 0;
    default: return result;
    }
}
