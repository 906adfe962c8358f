// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the members they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Dalrarel.Access
{
    /// <summary>
    /// JSON del protocolo: DataContractJsonSerializer sobre el tipo real del valor, así que los nombres son los de las
    /// propiedades públicas y los clientes que leen con ese mismo serializador entienden cada respuesta.
    /// </summary>
    public static class WireJson
    {
        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value == null ? typeof(T) : value.GetType()).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static T Decode<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    public static class AccessTokens
    {
        /// <summary>SHA-256 del texto en UTF-8, en hexadecimal minúsculo: el mismo texto da siempre el mismo valor.</summary>
        public static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }

        internal static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }

    /// <summary>Respuesta del servicio de acceso; los errores traen Message.</summary>
    public sealed class AccessResponse
    {
        public string Message { get; set; }
        public string RequestId { get; set; }
        public int RetryAfterSeconds { get; set; }
        /// <summary>Credencial de un solo uso que da reset/confirm al aceptar el código.</summary>
        public string Credential { get; set; }
        /// <summary>Certificado del correo (email/confirm) o recibo del cambio (reset/receipt), firmado por el servicio.</summary>
        public SignedAccess Certificate { get; set; }
    }

    /// <summary>
    /// Contexto de una solicitud de acceso guardada localmente: es también lo que se envía al servicio de acceso.
    /// Cada ruta usa sólo sus campos.
    /// </summary>
    public sealed class AccessContext
    {
        public string RequestId { get; set; }
        public string Kind { get; set; }
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string Business { get; set; }
        public string Machine { get; set; }
        public string KeyId { get; set; }
        public string Code { get; set; }
        public string Credential { get; set; }
        /// <summary>AccessTokens.Hash de cada código de emergencia creado en el equipo.</summary>
        public List<string> CodeHashes { get; set; }
        public long Timestamp { get; set; }
    }

    /// <summary>
    /// Documento firmado por el servicio de acceso: Text es el JSON de un AccessCertificate y Signature la firma RSA
    /// (PKCS#1 v1.5, SHA-256, base64) de Text en UTF-8.
    /// </summary>
    public sealed class SignedAccess
    {
        public string Text { get; set; }
        public string Signature { get; set; }

        /// <summary>Comprueba la firma con la llave pública dada por su módulo y exponente en base64.</summary>
        public bool Verify(string modulus, string exponent)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(Text), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is CryptographicException) { return false; }
        }

        /// <summary>El certificado firmado, o null si Text no es su JSON.</summary>
        public AccessCertificate Read()
        {
            try { return WireJson.Decode<AccessCertificate>(Encoding.UTF8.GetBytes(Text)); }
            catch (SerializationException) { return null; }
        }
    }

    /// <summary>
    /// Lo que firma el servicio de acceso. Kind "correo": el correo quedó verificado (cuenta de acceso AccountId) con
    /// los códigos de emergencia CodeHashes. Kind "recibo": el servicio registró el cambio de contraseña de la
    /// solicitud RequestId. KeyId repite la llave que nombró el equipo.
    /// </summary>
    public sealed class AccessCertificate
    {
        public string Kind { get; set; }
        public string KeyId { get; set; }
        public string RequestId { get; set; }
        public string AccountId { get; set; }
        public string Email { get; set; }
        public List<string> CodeHashes { get; set; }
    }
}
