using System.Collections.Generic;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Motor genérico de reportes (modelo y resultado)
    // ============================================================
    // Cada reporte se construye como una lista de columnas con su campo
    // y tipo, y una lista de filas. La pantalla pinta ese mismo modelo y
    // el exportador lo traduce a PDF o Excel, así la estructura se decide
    // una sola vez por reporte y no se repite en cada formato.

    public class ColumnaReporte
    {
        public string Titulo { get; set; }
        public string Campo { get; set; }
        public ColTipo Tipo { get; set; }
        public bool Totalizar { get; set; }

        public ColumnaReporte() { }

        /// <summary>
        /// Tipo defaults to Texto and Totalizar to false, so a column given only a title and a
        /// field is plain, untotalled text.
        /// </summary>
        public ColumnaReporte(string titulo, string campo, ColTipo tipo = ColTipo.Texto, bool totalizar = false)
        {
            Titulo = titulo; Campo = campo; Tipo = tipo; Totalizar = totalizar;
        }
    }

    public class ReporteResultado
    {
        public string Titulo { get; set; }
        /// <summary>
        /// Every list starts empty, so a report with no data still has zero columns, rows and
        /// summary pairs rather than nulls.
        /// </summary>
        public List<ColumnaReporte> Columnas { get; set; } = new List<ColumnaReporte>();
        /// <summary>
        /// Rows carry only values, with no field names. Each array has to follow the order of
        /// Columnas.
        /// </summary>
        public List<object[]> Filas { get; set; } = new List<object[]>();
        /// <summary>Pares "etiqueta, valor" para la banda del encabezado (filtros y totales globales).</summary>
        public List<KeyValuePair<string, string>> Resumen { get; set; } = new List<KeyValuePair<string, string>>();
    }
}
