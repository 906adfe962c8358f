using System.IO;
using System.Linq;
using System.Text;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Services
{
    /// <summary>Exporta un reporte a CSV.</summary>
    public static class ReporteExporter
    {
        /// <summary>
        /// Títulos de columna y filas con el mismo formato que la pantalla, en UTF-8 con BOM para
        /// que Excel lea los acentos.
        /// </summary>
        public static void ToCsv(ReporteResultado r, string ruta)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", r.Columnas.Select(c => Campo(c.Titulo))));
            foreach (var fila in r.Filas)
                sb.AppendLine(string.Join(",", r.Columnas.Select((c, i) => Campo(ReporteFormato.Mostrar(fila[i], c.Tipo)))));
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Entre comillas sólo si lleva coma, comillas o salto de línea.</summary>
        private static string Campo(string s)
        {
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
