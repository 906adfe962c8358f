/*
 * Builds, signs and checks the long licence token. ConstruirPayload turns a LicenciaDatos into
 * pipe-separated text, Firmar signs its UTF-8 bytes with the private RSA key, and Verificar splits
 * the token at "~", checks the signature with the public key and only then reads the fields back.
 * Both keys arrive as RSA XML strings and go through Cargar.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>
    /// Token de licencia firmado con RSA: el programa sólo lo puede generar quien tenga la llave
    /// privada; el programa instalado trae sólo la pública, así que no hay manera de falsificarla.
    /// Formato: base64url(payload) "~" base64url(firma). Payload (campos separados por |):
    ///   v1|EQUIPO|CLIENTE|EDICION|VENCE(yyyyMMdd o '-')|MAXCAJAS|EMITIDA(yyyyMMdd)
    /// Pensado para llegar por WhatsApp en un renglón, sin saltos que lo partan.
    /// </summary>
    public static class LicenseToken
    {
        /// <summary>
        /// Fields are positional, so this order must match the indexes Verificar reads: 1 equipo, 2
        /// cliente, 3 edición, 4 vence, 5 cajas, 6 emitida. An empty edition is written as
        /// "Completa".
        /// </summary>
        public static string ConstruirPayload(LicenciaDatos d)
        {
            string vence = d.Vence.HasValue ? d.Vence.Value.ToString("yyyyMMdd") : "-";
            return string.Join("|", new[]
            {
                "v1", Limpio(d.Equipo), Limpio(d.Cliente), Limpio(string.IsNullOrEmpty(d.Edicion) ? "Completa" : d.Edicion),
                vence, d.MaxCajas.ToString(CultureInfo.InvariantCulture), d.Emitida.ToString("yyyyMMdd")
            });
        }

        public static string Firmar(LicenciaDatos d, string privateKeyXml)
        {
            var payload = Encoding.UTF8.GetBytes(ConstruirPayload(d));
            using (var rsa = Cargar(privateKeyXml, true))
            {
                var firma = rsa.SignData(payload, "SHA256");
                return ToBase64Url(payload) + "~" + ToBase64Url(firma);
            }
        }

        /// <summary>
        /// On a malformed token, a bad signature or any exception, including bad base64 or an
        /// unreadable key, this returns false with datos left null.
        /// </summary>
        public static bool Verificar(string token, string publicKeyXml, out LicenciaDatos datos)
        {
            datos = null;
            if (string.IsNullOrWhiteSpace(token)) return false;
            token = token.Trim();
            int s = token.IndexOf('~');
            // Rejects a token whose "~" is missing, first or last, because that would mean an
            // empty payload or an empty signature.
            if (s <= 0 || s >= token.Length - 1) return false;
            try
            {
                byte[] payload = FromBase64Url(token.Substring(0, s));
                byte[] firma = FromBase64Url(token.Substring(s + 1));
                using (var rsa = Cargar(publicKeyXml, false))
                {
                    // The signature is checked before the text is split, so no field of an altered
                    // payload is ever returned. Verificar then accepts seven or more fields and
                    // ignores any extras.
                    if (!rsa.VerifyData(payload, "SHA256", firma)) return false;
                }
                var partes = Encoding.UTF8.GetString(payload).Split('|');
                if (partes.Length < 7 || partes[0] != "v1") return false;
                int maxCajas;
                // A count that doesn't parse falls back to one register, so "" gives 1.
                if (!int.TryParse(partes[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out maxCajas)) maxCajas = 1;
                datos = new LicenciaDatos
                {
                    Equipo = partes[1],
                    Cliente = partes[2],
                    Edicion = partes[3],
                    Vence = partes[4] == "-" ? (DateTime?)null : ParseFecha(partes[4]),
                    MaxCajas = maxCajas,
                    Emitida = ParseFecha(partes[6]) ?? DateTime.MinValue
                };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the XML into a throwaway provider and exports only the public part unless
        /// conPrivada is true. It then imports those parameters into a fresh provider. Setting
        /// PersistKeyInCsp to false keeps the key out of the machine's key store.
        /// </summary>
        private static RSACryptoServiceProvider Cargar(string xml, bool conPrivada)
        {
            RSAParameters parametros;
            using (var lector = new RSACryptoServiceProvider())
            {
                lector.PersistKeyInCsp = false;
                lector.FromXmlString(xml);
                parametros = lector.ExportParameters(conPrivada);
            }
            // CspParameters(PROV_RSA_AES=24), constante directa para no depender del namespace de interop.
            var rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false };
            rsa.ImportParameters(parametros);
            return rsa;
        }

        /// <summary>
        /// Turns "|" and "~" into spaces so a value can't shift field positions or split the token;
        /// for example, "A|B" is written as "A B".
        /// </summary>
        private static string Limpio(string s) { return (s ?? "").Replace("|", " ").Replace("~", " ").Trim(); }
        private static DateTime? ParseFecha(string s) { DateTime f; return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out f) ? (DateTime?)f : null; }

        private static string ToBase64Url(byte[] b)
        {
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
        private static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the "=" padding that ToBase64Url drops. A length of 1 modulo 4 is left as
            // is, so Convert throws and Verificar catches it.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
    }
}
