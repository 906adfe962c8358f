// release.json, el manifiesto de una versión publicada en el canal de actualizaciones:
//   {"Version":"1.2.0","Sha256":"<SHA-256 del instalador en hexadecimal>","Signature":"<base64>"}
// El instalador es LavanderiaPOS-Setup-<Version>.exe. Signature es la firma RSA PKCS#1 v1.5 con SHA-256 del texto
// UTF-8 "<Version>\n<Sha256>", hecha por el servidor del fabricante. Se comprueba con la llave que el programa trae
// (LlaveNube.ModuloFabricante, exponente AQAB) o, para correr contra el servidor sustituto, con la llave pública (XML
// <RSAKeyValue>) del archivo que nombra LAVANDERIAPOS_NUBE_LLAVE.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace LavanderiaPOS.Updates
{
    public sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>Comprobaciones que hacen el programa y el actualizador antes de instalar una versión.</summary>
    public static class UpdateTrust
    {
        /// <summary>El manifiesto de release.json; lanza si no trae la firma del fabricante.</summary>
        public static UpdateManifest Verify(byte[] releaseJson)
        {
            UpdateManifest manifest;
            try
            {
                using (var stream = new MemoryStream(releaseJson))
                    manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
            }
            catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is ArgumentException)
            {
                throw new InvalidDataException("El manifiesto de la actualización no es válido.", ex);
            }
            bool firmado;
            try
            {
                using (var rsa = LavanderiaPOS.Core.LlaveNube.Crear(LavanderiaPOS.Core.LlaveNube.ModuloFabricante, "AQAB"))
                {
                    firmado = manifest?.Version != null && manifest.Sha256 != null && manifest.Signature != null &&
                        rsa.VerifyData(Encoding.UTF8.GetBytes(manifest.Version + "\n" + manifest.Sha256), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { firmado = false; }
            if (!firmado) throw new InvalidDataException("La actualización no trae la firma de Dalrarel Sistemas. No se instalará.");
            return manifest;
        }

        /// <summary>Lanza si la versión del manifiesto no es mayor que la instalada.</summary>
        public static void RequireUpgrade(UpdateManifest manifest, Version current)
        {
            if (new Version(manifest.Version) <= current)
                throw new InvalidOperationException($"La versión {manifest.Version} no es más reciente que la instalada ({current}).");
        }

        /// <summary>Lanza si el instalador no es el que describe el manifiesto.</summary>
        public static void VerifyFile(UpdateManifest manifest, string setupPath)
        {
            if (!File.Exists(setupPath)) throw new FileNotFoundException("No se encontró el instalador de la actualización.", setupPath);
            if (!string.Equals(Sha256(setupPath), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El instalador descargado no coincide con la versión publicada.");
        }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
        }
    }
}
