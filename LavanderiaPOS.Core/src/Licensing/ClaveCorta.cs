using System;
using System.Security.Cryptography;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>
    /// Clave de licencia compacta, firmada con ECDSA P-256. Sustituye al token largo (RSA de 2048
    /// bits), que llegaba a más de 300 caracteres y obligaba a leerlo en varios mensajes.
    ///
    /// Estructura (81 bytes, 130 caracteres de base32, mostrados en 26 grupos de cinco):
    ///   1 byte  versión, hoy 2
    ///  13 bytes identificador del equipo, empacado (ver <see cref="EquipoCompacto"/>)
    ///   2 bytes fecha de vencimiento, días contados desde el 1 de enero de 2020 (0 = perpetua)
    ///   1 byte  máximo de cajas; 255 = sin límite
    ///  64 bytes firma P-256 (r y s, 32 cada uno) sobre los primeros 17 bytes
    ///
    /// Un byte de versión al principio deja la puerta abierta a otros formatos; esta aplicación
    /// sólo acepta las claves que traen la versión 2.
    /// </summary>
    public static class ClaveCorta
    {
        public const int Version = 2;

        /// <summary>
        /// 1 version + 13 machine + 2 days + 1 tills = 17. With the 64-byte signature the key is 81
        /// bytes.
        /// </summary>
        private const int BytesPayload = 1 + EquipoCompacto.Bytes + 2 + 1; // 17
        private const int BytesFirma = 64;
        private const int CharsPorGrupo = 5;
        public const string PrefijoEquipo = "C:";
        private static readonly DateTime Epoca = new DateTime(2020, 1, 1);

        public static string Firmar(LicenciaDatos d, System.Security.Cryptography.ECParameters privada)
        {
            // The payload is built first, so an unpackable machine code throws before the key is
            // imported.
            byte[] payload = ConstruirPayload(d);
            byte[] firma;
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(privada);
                // IEEE-P1363: r y s a treinta y dos bytes cada uno, sin la cabecera ASN.1, para que
                // la firma pese sesenta y cuatro siempre, no sesenta a setenta y dos según la suerte.
                firma = ecdsa.SignData(payload, HashAlgorithmName.SHA256);
            }
            // Verificar splits at byte 17 and demands exactly 81 bytes. A signature of any other
            // length would produce a key that never verifies.
            if (firma.Length != BytesFirma)
                throw new CryptographicException("Firma de tamaño inesperado: " + firma.Length.ToString());

            var todo = new byte[BytesPayload + BytesFirma];
            Buffer.BlockCopy(payload, 0, todo, 0, BytesPayload);
            Buffer.BlockCopy(firma, 0, todo, BytesPayload, BytesFirma);
            // 81 bytes are 648 bits, which encode to 130 characters and show as 26 groups of five.
            return Base32Crockford.Agrupar(Base32Crockford.Codificar(todo), CharsPorGrupo);
        }

        private static byte[] ConstruirPayload(LicenciaDatos d)
        {
            byte[] equipo = EquipoCompacto.Empacar(d.Equipo);
            // El generador rehúsa mostrar un código que no pueda empacar: un cliente abre la solicitud,
            // llena el formulario y aun así queda fuera, y el vendedor atribuye el problema a otra cosa.
            if (equipo == null)
                throw new ArgumentException("El código de equipo no tiene el formato de 5 grupos que usa la versión 1.2 o posterior. Para este cliente genere una clave en formato largo.");

            var b = new byte[BytesPayload];
            b[0] = Version;
            Buffer.BlockCopy(equipo, 0, b, 1, EquipoCompacto.Bytes);

            int dias = 0; // 0 = perpetua
            if (d.Vence.HasValue)
            {
                // Dates before Epoca give -1, which the next line raises to 1. A past date
                // therefore still issues an expiring key, never a perpetual one. Two bytes cap the
                // count at 65535 days.
                dias = (d.Vence.Value.Date - Epoca).TotalDays < 0 ? -1 : (int)(d.Vence.Value.Date - Epoca).TotalDays;
                if (dias < 1) dias = 1; // nunca coincide con el "perpetua" del cero
                if (dias > 65535) dias = 65535;
            }
            // The high byte goes first. For example, 300 days is written as 0x01, 0x2C.
            b[1 + EquipoCompacto.Bytes] = (byte)(dias >> 8);
            b[2 + EquipoCompacto.Bytes] = (byte)dias;

            // Clamped to 1..255. The top value, 255, is the header's "no limit".
            int cajas = d.MaxCajas;
            if (cajas < 1) cajas = 1;        // 0 sería "sin nuevas ventas", que la interfaz nunca envía
            if (cajas > 255) cajas = 255;
            b[3 + EquipoCompacto.Bytes] = (byte)cajas;
            return b;
        }

        /// <summary>
        /// Verifica la firma y, si es válida, reconstruye los datos. El equipo queda con el prefijo
        /// "C:" y su bloque empacado, que luego compara <see cref="CoincideEquipo"/>.
        /// </summary>
        public static bool Verificar(string clave, System.Security.Cryptography.ECParameters publica, out LicenciaDatos datos)
        {
            datos = null;
            byte[] todo = Base32Crockford.Decodificar(clave);
            // The length is checked before any cryptography. A wrong length is rejected without
            // touching the key.
            if (todo == null || todo.Length != BytesPayload + BytesFirma) return false;

            var payload = new byte[BytesPayload];
            var firma = new byte[BytesFirma];
            Buffer.BlockCopy(todo, 0, payload, 0, BytesPayload);
            Buffer.BlockCopy(todo, BytesPayload, firma, 0, BytesFirma);

            // This is checked before the signature, but the version byte is itself part of the
            // signed payload.
            if (payload[0] != Version) return false; // versión nueva que esta aplicación aún no entiende

            bool ok;
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportParameters(publica);
                    ok = ecdsa.VerifyData(payload, firma, HashAlgorithmName.SHA256);
                }
            }
            catch { return false; }
            if (!ok) return false;

            // El bloque del equipo tiene su propia forma: cinco componentes de veinte bits
            // (ver EquipoCompacto). No se pide al llamador que lo desempaque: eso sería poner
            // la estructura de la clave a vista de quien la recibe.
            int dias = (payload[1 + EquipoCompacto.Bytes] << 8) | payload[2 + EquipoCompacto.Bytes];
            // The short key carries no client or edition, so Cliente is empty and Edicion is
            // fixed.
            datos = new LicenciaDatos
            {
                Equipo = PrefijoEquipo + Base32Crockford.Codificar(Recortar(payload, 1, EquipoCompacto.Bytes)),
                Cliente = "", Edicion = "Completa",
                Vence = dias == 0 ? (DateTime?)null : Epoca.AddDays(dias),
                MaxCajas = payload[3 + EquipoCompacto.Bytes],
                Emitida = DateTime.MinValue // la clave corta no lleva fecha de emisión
            };
            return true;
        }

        /// <summary>¿El código de equipo actual coincide con el que trae la licencia? Tolera que cambie un componente entre varios.</summary>
        public static bool CoincideEquipo(string equipoDeLicencia, string codigoEquipoActual)
        {
            if (equipoDeLicencia == null) return false;
            // An ordinal check. Machine strings without the "C:" prefix, such as those from the
            // long token, never match here.
            if (!equipoDeLicencia.StartsWith(PrefijoEquipo, StringComparison.Ordinal)) return false;
            // If decoding fails it gives null, and Coincide then returns false.
            return EquipoCompacto.Coincide(
                Base32Crockford.Decodificar(equipoDeLicencia.Substring(PrefijoEquipo.Length)),
                codigoEquipoActual);
        }

        /// <summary>¿Parece una clave compacta? Sirve a la pantalla para pedir una u otra forma de leerla.</summary>
        public static bool PareceClaveCorta(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave)) return false;
            // La clave corta no contiene el separador del token (~) y es mucho más corta.
            if (clave.IndexOf('~') >= 0) return false;
            byte[] todo = Base32Crockford.Decodificar(clave);
            // Any text that decodes to exactly 81 bytes passes; neither the version nor the
            // signature is checked here.
            return todo != null && todo.Length == BytesPayload + BytesFirma;
        }

        // ---------- Utilidades ----------

        private static byte[] Recortar(byte[] origen, int offset, int largo)
        {
            var o = new byte[largo];
            Buffer.BlockCopy(origen, offset, o, 0, largo);
            return o;
        }

        /// <summary>El punto público se queda en 64 bytes (X e Y); el resto de los componentes no hacen falta para verificar.</summary>
        public static string PublicaATexto(ECParameters p)
        {
            // X and Y must be 32 bytes each, as P-256 gives. The 64 bytes become 86 base64url
            // characters.
            var b = new byte[32 + 32];
            Buffer.BlockCopy(p.Q.X, 0, b, 0, 32);
            Buffer.BlockCopy(p.Q.Y, 0, b, 32, 32);
            return Base64Url(b);
        }

        /// <summary>De vuelta al parámetro que necesita el verificador (CurveName, X e Y).</summary>
        public static ECParameters PublicaDesdeTexto(string texto)
        {
            byte[] b = DeBase64Url(texto);
            // The 64 bytes are X then Y, the same order PublicaATexto writes.
            if (b == null || b.Length != 64) throw new ArgumentException("Llave pública inválida.");
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Recortar(b, 0, 32), Y = Recortar(b, 32, 32) }
            };
        }

        public static string PrivadaATexto(ECParameters p)
        {
            // The layout is D, X, Y at 32 bytes each, 96 in all, which is 128 characters.
            // PrivadaDesdeTexto splits in the same order.
            var b = new byte[32 + 64];
            Buffer.BlockCopy(p.D, 0, b, 0, 32);
            Buffer.BlockCopy(p.Q.X, 0, b, 32, 32);
            Buffer.BlockCopy(p.Q.Y, 0, b, 64, 32);
            return Base64Url(b);
        }

        /// <summary>De vuelta al parámetro completo (D, la X, la Y y la curva) que necesita el firmador.</summary>
        public static ECParameters PrivadaDesdeTexto(string texto)
        {
            byte[] b = DeBase64Url(texto);
            if (b == null || b.Length != 96) throw new ArgumentException("Llave privada inválida.");
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = Recortar(b, 0, 32),
                Q = new ECPoint { X = Recortar(b, 32, 32), Y = Recortar(b, 64, 32) }
            };
        }

        private static string Base64Url(byte[] b)
        {
            // The padding is stripped. DeBase64Url restores it from the length.
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private static byte[] DeBase64Url(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            // A length with remainder 1 cannot come from base64. Remainders 2 and 3 get back their
            // "==" or "=".
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                // A null result becomes an ArgumentException in the callers.
                case 1: return null;
            }
            try { return Convert.FromBase64String(s); }
            catch { return null; }
        }
    }
}
