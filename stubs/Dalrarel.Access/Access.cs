// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the members they use.
using System;
using System.IO;
using System.Linq;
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
    }

    /// <summary>Contexto de una solicitud de acceso guardada localmente.</summary>
    public sealed class AccessContext
    {
    }
}
