/*
 * Draws a barcode into a rectangle with GDI+. Dibujar wraps the value in '*' start and stop marks,
 * then measures the whole code in narrow units. A second pass paints the bars, scaled so the code
 * fills area.Width exactly.
 */
using System.Collections.Generic;
using System.Drawing;

namespace LavanderiaPOS.Services.Tickets
{
    public static class Code39
    {
        /// <summary>
        /// Each pattern has nine elements: '1' is a wide element three units across and '0' is a
        /// narrow one of one unit.
        /// </summary>
        private static readonly Dictionary<char, string> Tabla = new Dictionary<char, string>
        {
            {'0',"000110100"},{'1',"100100001"},{'2',"001100001"},{'3',"101100000"},{'4',"000110001"},
            {'5',"100110000"},{'6',"001110000"},{'7',"000100101"},{'8',"100100100"},{'9',"001100100"},
            {'*',"010010100"},
        };

        public static void Dibujar(Graphics g, string valor, RectangleF area)
        {
            if (string.IsNullOrEmpty(valor)) return;
            string codigo = "*" + valor + "*";
            int total = 0;
            foreach (char c in codigo)
            {
                string p;
                // A character missing from the table is measured and drawn with the pattern for
                // '0', so unknown characters never throw.
                if (!Tabla.TryGetValue(c, out p)) p = Tabla['0'];
                foreach (char b in p) total += b == '1' ? 3 : 1;
                total += 1;
            }
            if (total <= 0) return;
            // Example: four characters of 16 units each (pattern plus separator) give total 64, so
            // a 128-wide area yields metr 2.
            float metr = area.Width / total;
            float x = area.X;
            using (var pincel = new SolidBrush(Color.Black))
            {
                foreach (char c in codigo)
                {
                    string p;
                    if (!Tabla.TryGetValue(c, out p)) p = Tabla['0'];
                    for (int i = 0; i < p.Length; i++)
                    {
                        float ancho = (p[i] == '1' ? metr * 3 : metr);
                        // Even positions are bars and odd positions are gaps, so only even
                        // elements are filled and gaps just advance x.
                        if (i % 2 == 0) g.FillRectangle(pincel, x, area.Y, ancho, area.Height);
                        x += ancho;
                    }
                    x += metr; // separador inter-carácter
                }
            }
        }
    }
}
