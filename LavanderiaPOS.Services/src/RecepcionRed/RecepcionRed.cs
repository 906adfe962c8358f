/*
 * Defines the request and response contracts for branch-to-branch reception traffic, along with a
 * Wire helper that carries them as length-prefixed JSON over a stream. Write serializes a value
 * with DataContractJsonSerializer, checks it against Limit, then sends a 4-byte big-endian length
 * followed by the payload. Read reverses this: it reads exactly 4 bytes, validates the length,
 * reads exactly that many bytes, and then decodes them. The same Limit caps both directions. Hash,
 * RandomToken and EqualsSecret handle tokens and PIN checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Services.RecepcionRed
{
    public sealed class Request
    {
        /// <summary>
        /// Defaults to 1 when the sender leaves it unset.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Product { get; set; }
        public string Action { get; set; }
        public string Code { get; set; }
        public string Device { get; set; }
        public string DeviceToken { get; set; }
        public string Session { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Operation { get; set; }
        public RecepcionSolicitud Recepcion { get; set; }
    }

    public sealed class Response
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        public bool CanUseReception { get; set; }
        public bool ReceptionProductAllowed { get; set; }
        public bool OperationRejected { get; set; }
        public int OperationResult { get; set; }
        public List<Proveedor> ReceptionSuppliers { get; set; }
        public List<Servicio> Products { get; set; }
        public List<Categoria> Categories { get; set; }
        public List<RecepcionCompartida> Recepciones { get; set; }
        public RecepcionCompartida Recepcion { get; set; }
    }

    public sealed class VinculoRecepcion
    {
        public string Producto { get; set; }
        public string Host { get; set; }
        public string Pin { get; set; }
        public string Codigo { get; set; }
        public string Equipo { get; set; }
        public string Token { get; set; }
        public string Sucursal { get; set; }
    }
    public sealed class EquipoRecepcion
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        public override string ToString() { return Nombre; }
    }

    public sealed class ServerRejectedException : InvalidOperationException
    {
        public bool OperationRejected { get; }
        /// <summary>
        /// A null response throws NullReferenceException here. A missing Error falls back to a
        /// generic message, and OperationRejected is copied so callers can tell a refusal apart
        /// from other failures.
        /// </summary>
        public ServerRejectedException(Response response) : base(response.Error ?? "La sucursal rechazó la operación.")
        { OperationRejected = response.OperationRejected; }
    }
    public static class Wire
    {
        public const int Port = 47847;
        public const string Producto = "lavanderia-pos";
        /// <summary>
        /// 524,288 bytes, applied both when writing and when reading a message.
        /// </summary>
        public const int Limit = 512 * 1024;
        public static byte[] Encode<T>(T value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return ms.ToArray();
            }
        }
        public static T Decode<T>(byte[] bytes)
        {
            // Decode checks the size itself, so callers that bypass Read are capped too.
            if (bytes.Length > Limit) throw new InvalidDataException("Solicitud demasiado grande.");
            using (MemoryStream ms = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
        public static void Write<T>(Stream stream, T value)
        {
            byte[] payload = Encode(value);
            if (payload.Length > Limit) throw new InvalidDataException("Respuesta demasiado grande. Acota la búsqueda.");
            // Network order is big-endian. For example, a 300-byte payload goes out as 00 00 01
            // 2C, followed by the 300 JSON bytes.
            byte[] len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
            stream.Write(len, 0, 4); stream.Write(payload, 0, payload.Length); stream.Flush();
        }
        public static T Read<T>(Stream stream)
        {
            int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBytes(stream, 4), 0));
            // Zero is rejected, and so is a header whose top bit is set, because it reads as
            // negative. Both checks run before any buffer is allocated.
            if (len < 1 || len > Limit) throw new InvalidDataException("Tamaño de mensaje no válido.");
            return Decode<T>(ReadBytes(stream, len));
        }
        static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] b = new byte[count]; int off = 0;
            // Stream.Read may return fewer bytes than requested, so the loop continues until
            // exactly count bytes have arrived.
            while (off < count)
            {
                int n = stream.Read(b, off, count - off);
                // A 0 return means the peer closed partway through a message, which surfaces as
                // EndOfStreamException instead of a short buffer.
                if (n == 0) throw new EndOfStreamException();
                off += n;
            }
            return b;
        }
        public static string Hash(byte[] value)
        {
            // Produces 64 uppercase hex characters with the dashes removed.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }
        public static string RandomToken()
        {
            byte[] b = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // 32 random bytes encode to a 44-character Base64 string.
            return Convert.ToBase64String(b);
        }

        /// <summary>Comparación en tiempo constante para secretos (PIN, token).</summary>
        public static bool EqualsSecret(string a, string b)
        {
            if (a == null || b == null) return false;
            byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b);
            // Only differing lengths return early, so the timing can reveal the length but not the
            // content.
            if (x.Length != y.Length) return false;
            int acc = 0;
            // Every byte is visited even after a mismatch. For example, "ab" vs "ac" gives
            // 0x62^0x63 = 1, so acc becomes 1 and the result is false.
            for (int i = 0; i < x.Length; i++) acc |= x[i] ^ y[i];
            return acc == 0;
        }
    }

    /// <summary>Solicitud de recepción viajando por la red entre sucursales.</summary>
    public sealed class RecepcionSolicitud
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string Folio { get; set; }
        public int Revision { get; set; }
        public int ServicioId { get; set; }
        public string Codigo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public MetodoPago Pago { get; set; }
        public Servicio Alta { get; set; }
    }
}
