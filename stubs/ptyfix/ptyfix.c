/*
 * ptyfix: stand-in for a serial line's modem-control lines and parity on a pseudo-terminal.
 * Loaded with LD_PRELOAD so that Mono's System.IO.Ports.SerialPort can use a socat pty:
 * - a pty refuses the DTR/RTS ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) with ENOTTY or
 *   EINVAL, and SerialPort.Open() then throws "Inappropriate ioctl for device". When the real
 *   ioctl fails that way for one of these requests, this answers as if it succeeded (TIOCMGET
 *   gives 0);
 * - a pty has no parity: the kernel drops PARENB, and glibc's tcsetattr then fails with EINVAL
 *   although the settings were applied, so Parity.Even/Odd throws "Invalid argument". When the
 *   settings in force differ from the ones asked for only in the parity bits, this answers 0.
 * Every other call passes through untouched.
 * Build: gcc -shared -fPIC -O2 -o libptyfix.so ptyfix.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}

int tcsetattr(int fd, int act, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios k;
    int r;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    r = real_tcsetattr(fd, act, t);
    if (r == -1 && errno == EINVAL && tcgetattr(fd, &k) == 0
        && (k.c_cflag | PARENB | PARODD) == (t->c_cflag | PARENB | PARODD))
        return 0;
    return r;
}
