// Sustituye a las líneas de módem (DTR, RTS...) de un puerto serie USB, que un pseudoterminal
// no tiene: se carga con LD_PRELOAD y contesta TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC desde memoria.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lineas; // bits TIOCM_* simulados

int ioctl(int fd, unsigned long pet, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, pet);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, pet, arg);
    if (r == 0 || !isatty(fd)) return r;
    int *bits = arg;
    switch (pet) {
    case TIOCMGET: *bits = lineas; return 0;
    case TIOCMSET: lineas = *bits; return 0;
    case TIOCMBIS: lineas |= *bits; return 0;
    case TIOCMBIC: lineas &= ~*bits; return 0;
    }
    return r;
}
