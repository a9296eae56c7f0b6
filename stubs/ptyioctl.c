/*
 * Part of the touch panel stand-in (see stubs/touchpanel.py). Not program code.
 * Mono 6.8's SerialPort sets the modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) when it opens a
 * port; on Linux >= 5.13 a pseudo-terminal answers ENOTTY and Mono refuses to open it (mono/mono#21203).
 * Preloaded into the program, this shim lets those calls succeed on a pty, so the stand-in's link can be
 * opened as a serial port.  Build: gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 * Use:   LD_PRELOAD=$PWD/stubs/ptyioctl.so mono src/bin/Debug/net48/EsnafKasa.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET && arg) *(int *)arg = 0;
        return 0;
    }
    return r;
}
