using System;
using System.Globalization;

namespace LavanderiaPOS.Core.Models
{
    /// <summary>
    /// Cómo se ve cada celda de un reporte según el tipo de su columna; lo usan la pantalla, la
    /// impresión y el CSV. Las fechas llegan como texto de SQLite ('yyyy-MM-dd HH:mm:ss' o
    /// 'yyyy-MM-dd') o como DateTime, y los números como long, double o decimal.
    /// </summary>
    public static class ReporteFormato
    {
        /// <summary>
        /// Null shows as empty. A value that does not fit its column type is shown as it came.
        /// </summary>
        public static string Mostrar(object valor, ColTipo tipo)
        {
            if (valor == null || valor is DBNull) return "";
            if (tipo == ColTipo.Texto) return valor.ToString();
            if (tipo == ColTipo.Fecha || tipo == ColTipo.FechaHora)
            {
                DateTime f;
                if (valor is DateTime d) f = d;
                else if (!DateTime.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out f))
                    return valor.ToString();
                return f.ToString(tipo == ColTipo.Fecha ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm");
            }
            decimal n;
            try { n = Convert.ToDecimal(valor, CultureInfo.InvariantCulture); }
            catch { return valor.ToString(); }
            if (tipo == ColTipo.Dinero) return n.ToString("$#,##0.00");
            if (tipo == ColTipo.Entero) return n.ToString("#,##0");
            if (tipo == ColTipo.Decimal2) return n.ToString("0.00");
            if (tipo == ColTipo.Porcenta) return n.ToString("0.##") + "%";
            // Cantidad (y su otro nombre, Numero): hasta tres decimales, como las cantidades de las órdenes.
            return n.ToString("#,##0.###");
        }

        /// <summary>
        /// Sum of a column for the TOTAL row; empty cells and cells that are not numbers count as 0.
        /// </summary>
        public static decimal SumaColumna(ReporteResultado r, int columna)
        {
            decimal suma = 0;
            foreach (var fila in r.Filas)
            {
                if (fila[columna] == null || fila[columna] is DBNull) continue;
                try { suma += Convert.ToDecimal(fila[columna], CultureInfo.InvariantCulture); }
                catch { }
            }
            return suma;
        }
    }
}
