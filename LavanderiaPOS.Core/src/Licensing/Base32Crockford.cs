using System;
using System.Collections.Generic;
using System.Text;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>
    /// Base32 en la variante Crockford: 32 símbolos (0-9 y letras sin I, L, O, U), sin relleno,
    /// empezando por los bits más significativos. Quitados I, L, O y U no hay caracteres que se
    /// confundan al leerlos por teléfono ni lugar para palabras altisonantes en la clave. Se
    /// decodifica sin distinguir mayúsculas y aceptando las confusiones habituales, así que un
    /// cliente que copia la clave en minúsculas o teclea una O en vez de 0 no invalida su licencia.
    /// Se agrupa de cinco en cinco sólo para mostrarla.
    /// </summary>
    public static class Base32Crockford
    {
        private const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public static string Codificar(byte[] datos)
        {
            if (datos == null) return "";
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in datos)
            {
                // Older bits shift out of the int. Only the pending low bits are ever masked and
                // read, so the overflow is harmless in the default unchecked context.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5) { sb.Append(Alfabeto[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            // The last partial group is padded on the right with zero bits. One byte is 8 bits and
            // gives two characters: 5 bits, then 3 bits plus two zeros.
            if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>Devuelve null si el texto no es base32 válido o no trae ningún byte.</summary>
        public static byte[] Decodificar(string texto)
        {
            if (texto == null) return null;
            var salida = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in texto)
            {
                char u = char.ToUpperInvariant(c);
                if (u == '-' || u == ' ' || u == '\t' || u == '\r' || u == '\n') continue;
                if (u == 'O') u = '0';
                if (u == 'I' || u == 'L') u = '1';
                int v = Alfabeto.IndexOf(u);
                if (v < 0) return null;
                buffer = (buffer << 5) | v;
                bits += 5;
                // Fewer than 8 bits left at the end are dropped. The 130 characters of an 81-byte
                // key give 650 bits, which decode back to exactly 81 bytes.
                if (bits >= 8) { salida.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
            }
            return salida.Count == 0 ? null : salida.ToArray();
        }

        public static string Agrupar(string s, int tamano)
        {
            if (string.IsNullOrEmpty(s) || tamano <= 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // For example, "ABCDEFG" with size 5 becomes "ABCDE-FG".
                if (i > 0 && i % tamano == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
