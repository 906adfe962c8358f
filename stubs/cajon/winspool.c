/*
 * Stand-in for Windows' winspool.Drv (the print spooler), which RawPrinterHelper calls to send the
 * cash-drawer pulse (ESC p m t1 t2) straight to the ticket printer. There is no drawer here: every
 * WritePrinter appends its bytes to the file named by LAVANDERIAPOS_CAJON (default /tmp/cajon.bin).
 * The other calls only succeed. Built by stubs/cajon/compilar.sh as libwinspool.Drv.so beside
 * LavanderiaPOS.exe, where Mono finds it for [DllImport("winspool.Drv")].
 */
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;

BOOL OpenPrinterW(const unsigned short *nombre, void **hPrinter, void *pd)
{
    *hPrinter = (void *)1;
    return 1;
}

BOOL ClosePrinter(void *hPrinter) { return 1; }

/* Returns the job number; 0 would mean failure. */
int StartDocPrinterW(void *hPrinter, int level, void *docInfo) { return 1; }

BOOL EndDocPrinter(void *hPrinter) { return 1; }

BOOL StartPagePrinter(void *hPrinter) { return 1; }

BOOL EndPagePrinter(void *hPrinter) { return 1; }

BOOL WritePrinter(void *hPrinter, const void *bytes, int cuantos, int *escritos)
{
    const char *ruta = getenv("LAVANDERIAPOS_CAJON");
    FILE *f = fopen(ruta && *ruta ? ruta : "/tmp/cajon.bin", "ab");
    *escritos = 0;
    if (!f) return 0;
    *escritos = (int)fwrite(bytes, 1, (size_t)cuantos, f);
    fclose(f);
    return *escritos == cuantos;
}
