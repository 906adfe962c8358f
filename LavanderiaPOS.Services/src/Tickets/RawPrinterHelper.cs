/*
 * Sends an already-built byte buffer, such as ESC/POS commands, straight to a named Windows
 * printer through the winspool API. EnviarBytes opens the printer and starts a document with the
 * RAW data type and one page. It writes the whole buffer, ends the page and then the document, and
 * closes the handle. AbrirCajon builds a five-byte command and hands it to EnviarBytes.
 */
using System;
using System.Runtime.InteropServices;

namespace LavanderiaPOS.Services.Tickets
{
    /// <summary>
    /// Envía bytes crudos RAW a una impresora térmica ESC/POS por Windows Spooler.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Mirrors the Win32 DOC_INFO_1 layout in field order, with Unicode strings to match the W
        /// entry points; StartDocPrinter receives it with level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOCINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, ref DOCINFO di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>Envía bytes crudos a la impresora. Devuelve true si el spooler aceptó el trabajo.</summary>
        public static bool EnviarBytes(string impresora, byte[] bytes)
        {
            if (string.IsNullOrEmpty(impresora) || bytes == null || bytes.Length == 0) return false;
            IntPtr hPrinter;
            // If opening fails there is no handle to close, so the method returns before the try
            // block.
            if (!OpenPrinter(impresora, out hPrinter, IntPtr.Zero)) return false;
            // The RAW data type makes the spooler pass the bytes to the printer without rendering
            // them; pOutputFile stays null, so output goes to the printer rather than to a file.
            var di = new DOCINFO { pDocName = "LavanderiaPOS-RAW", pDataType = "RAW" };
            bool ok = false;
            IntPtr pUnmanaged = IntPtr.Zero;
            try
            {
                // WritePrinter takes a pointer, so the buffer is copied into unmanaged memory,
                // which the finally block frees.
                pUnmanaged = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, pUnmanaged, bytes.Length);
                if (StartDocPrinter(hPrinter, 1, ref di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        int escritos;
                        // ok comes only from WritePrinter; if StartDocPrinter or StartPagePrinter
                        // fails, it stays false and nothing is written.
                        ok = WritePrinter(hPrinter, pUnmanaged, bytes.Length, out escritos);
                        EndPagePrinter(hPrinter);
                    }
                    // EndDocPrinter runs only after a successful StartDocPrinter and after
                    // EndPagePrinter, which keeps the start and end calls nested.
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                if (pUnmanaged != IntPtr.Zero) Marshal.FreeCoTaskMem(pUnmanaged);
                ClosePrinter(hPrinter);
            }
            return ok;
        }

        /// <summary>Secuencia ESC p m t1 t2 — abre el cajón de la impresora (pin 0 o 1).</summary>
        public static void AbrirCajon(string impresora, int pin = 0)
        {
            // Any pin other than 1, for example 2 or -1, selects drawer pin 0.
            byte m = (byte)(pin == 1 ? 1 : 0);
            // ESC p <m> <t1> <t2> ; t1/t2 = duración del pulso encendido/apagado (25 y 250 unidades)
            EnviarBytes(impresora, new byte[] { 0x1B, 0x70, m, 0x19, 0xFA });
        }
    }
}
