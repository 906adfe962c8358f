using System;
using System.IO;
using System.Windows.Forms;

namespace LavanderiaPOS.Soporte
{
    internal static class Program
    {
        /// <summary>
        /// Revisa la base que indica LAVANDERIAPOS_DB (el centro de soporte la pasa) o, si no, la
        /// ruta predeterminada del punto de venta.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DiagnosticoForm(RutaBaseDatos()));
        }

        /// <summary>
        /// La misma regla que AppServices.RutaBaseDatosPredeterminada del punto de venta.
        /// </summary>
        private static string RutaBaseDatos()
        {
            var ambiente = Environment.GetEnvironmentVariable("LAVANDERIAPOS_DB");
            if (!string.IsNullOrWhiteSpace(ambiente)) return ambiente.Trim();

            var carpeta = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(Path.Combine(carpeta, "LavanderiaPOS"), "lavanderia.db");
        }
    }
}
