using System;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>
    /// Reduce el código de equipo a un bloque de 13 bytes (104 bits) y decide si dos bloques
    /// coinciden.
    ///
    /// Gracias a esto la clave deja de crecer con el equipo. Antes cada clave llevaba el código de
    /// equipo completo, 30 caracteres de letras y dígitos, razón por la que un cliente se equivocaba
    /// al copiarla.
    ///
    /// Para que siga sirviendo al cambiar de equipo, cada uno de los 5 bloques del código se
    /// traduce a uno más pequeño. Si cambia uno solo de ellos, cuatro bloques coinciden todavía, y
    /// con cuatro de cinco basta; basarse en todo el código volvería a dar problemas por cualquier
    /// cambio por pequeño que fuera.
    /// </summary>
    public static class EquipoCompacto
    {
        public const int Bytes = 13;

        private const int Componentes = 5;      // en que se parte el código
        private const int CoincidenciasMinimas = 4; // de esos, cuantos deben coincidir
        /// <summary>
        /// A different alphabet from Base32Crockford. The machine code is read with this one.
        /// </summary>
        private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        private const int CharsPorComponente = 6; // caracteres de cada componente, sin guiones
        /// <summary>
        /// Only the first 4 of each 6 characters count: 4 × 5 = 20 bits. The last two characters of
        /// each group never affect the key or the match.
        /// </summary>
        private const int CharsUsados = 4;        // de cada componente, 20 bits

        /// <summary>Devuelve null si el código de equipo no tiene el formato esperado (30 caracteres en 5 grupos de 6).</summary>
        public static byte[] Empacar(string codigoEquipo)
        {
            int[] comp = Componer(codigoEquipo);
            if (comp == null) return null;

            // 5 valores de 20 bits empacados a mano, los bits altos primero, en orden fijo: 100 bits
            // que caben justos en 13 bytes. Sin mezcladores de por medio, así un cambio parcial en el
            // código puede compararse luego por posición.
            var todo = new byte[Bytes];
            long buffer = 0;
            int bits = 0, pos = 0;
            for (int i = 0; i < Componentes; i++)
            {
                // 5 × 20 = 100 bits. The long never holds more than 27 pending bits.
                buffer = (buffer << 20) | (uint)comp[i];
                bits += 20;
                while (bits >= 8) { todo[pos++] = (byte)(buffer >> (bits - 8)); bits -= 8; }
            }
            // 100 bits = 12 bytes + 4 bits. The last 4 bits go in the high half of byte 12, and
            // the low half stays zero.
            if (bits > 0) todo[pos] = (byte)(buffer << (8 - bits));
            return todo;
        }

        public static bool Coincide(byte[] empacado, int offset, string codigoEquipoActual)
        {
            // This bound keeps Desempacar from reading past the array.
            if (empacado == null || empacado.Length < offset + Bytes) return false;
            int[] actual = Componer(codigoEquipoActual);
            if (actual == null) return false;
            int[] licencia = Desempacar(empacado, offset);
            int coinciden = 0;
            // Components are compared by position. One changed group is tolerated; two changes
            // fail.
            for (int i = 0; i < Componentes; i++) if (licencia[i] == actual[i]) coinciden++;
            return coinciden >= CoincidenciasMinimas;
        }

        /// <summary>Lo mismo que arriba por el principio del arreglo.</summary>
        public static bool Coincide(byte[] empacado, string codigoEquipoActual)
        {
            return Coincide(empacado, 0, codigoEquipoActual);
        }

        private static int[] Componer(string codigoEquipo)
        {
            // Hyphens and spaces are removed anywhere, and letters are upper-cased. Exactly 30
            // characters must remain.
            string limpio = (codigoEquipo ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
            if (limpio.Length != Componentes * CharsPorComponente) return null;
            var comp = new int[Componentes];
            for (int i = 0; i < Componentes; i++)
            {
                int v = 0;
                for (int j = 0; j < CharsUsados; j++)
                {
                    int d = B32.IndexOf(limpio[i * CharsPorComponente + j]);
                    if (d < 0) return null; // carácter fuera del alfabeto base32
                    v = (v << 5) | d;
                }
                comp[i] = v;
            }
            return comp;
        }

        /// <summary>De vuelta al valor de 20 bits de cada componente, en el mismo orden en que se empacaron.</summary>
        private static int[] Desempacar(byte[] datos, int offset)
        {
            var comp = new int[Componentes];
            long buffer = 0;
            int bits = 0, pos = offset, i = 0;
            while (i < Componentes)
            {
                // Reads 13 bytes in all. The 4 trailing padding bits are never used.
                while (bits < 20) { buffer = (buffer << 8) | datos[pos++]; bits += 8; }
                comp[i] = (int)((buffer >> (bits - 20)) & ((1L << 20) - 1));
                bits -= 20; i++;
            }
            return comp;
        }
    }
}
