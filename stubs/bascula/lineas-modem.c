/*
 * Part of the scale stand-in (see bascula.sh). A serial scale hangs on a real serial port, where
 * the program's SerialPort sets DTR and RTS; the stand-in is a pseudo-terminal, which has no modem
 * lines, so Linux answers those ioctl calls with ENOTTY and Mono's SerialPort.Open fails. Loaded
 * with LD_PRELOAD into the program, this answers them as a port would (the lines are remembered)
 * and leaves every other call as it is.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lineas = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long peticion, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, peticion);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, peticion, arg);
    if (r != -1 || errno != ENOTTY) return r;
    switch (peticion) {
    case TIOCMGET: *(int *)arg = lineas; return 0;
    case TIOCMSET: lineas = *(int *)arg; return 0;
    case TIOCMBIS: lineas |= *(int *)arg; return 0;
    case TIOCMBIC: lineas &= ~*(int *)arg; return 0;
    }
    return r;
}
