// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the members they use.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Dalrarel.Access.Reports
{
    /// <summary>
    /// Solicitud firmada por la identidad de la instalación: la operación, el contenido en JSON y la firma RSA
    /// (PKCS#1 v1.5, SHA-256, base64) de ClientId, Operation y Payload separados por saltos de línea.
    /// </summary>
    public sealed class SignedRequest
    {
        public string ClientId { get; set; }
        public string Operation { get; set; }
        public string Payload { get; set; }
        public string Signature { get; set; }

        public static SignedRequest Create<T>(string clientId, string operation, T payload, RSA key)
        {
            var request = new SignedRequest { ClientId = clientId, Operation = operation, Payload = Encoding.UTF8.GetString(WireJson.Encode(payload)) };
            request.Signature = Convert.ToBase64String(key.SignData(request.Content(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return request;
        }

        /// <summary>Comprueba la firma con la llave pública dada por su módulo y exponente en base64.</summary>
        public bool Verify(string modulus, string exponent)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    return rsa.VerifyData(Content(), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is CryptographicException) { return false; }
        }

        public T Read<T>()
        {
            return WireJson.Decode<T>(Encoding.UTF8.GetBytes(Payload));
        }

        /// <summary>El identificador de cliente se deriva de la llave pública, así que el servicio lo calcula igual.</summary>
        public static string ClientIdOf(string modulus, string exponent)
        {
            return AccessTokens.Hash(modulus + "." + exponent);
        }

        byte[] Content()
        {
            return Encoding.UTF8.GetBytes(ClientId + "\n" + Operation + "\n" + Payload);
        }
    }

    /// <summary>Respuesta del servicio de informes; State "sent" o "failed" cierra un envío.</summary>
    public sealed class ReportResponse
    {
        public string RequestId { get; set; }
        public string Message { get; set; }
        public string ClientId { get; set; }
        public string BranchId { get; set; }
        public string State { get; set; }
    }

    /// <summary>Rechazo del servicio de informes; Permanent indica que reintentar no servirá.</summary>
    public sealed class ReportRequestException : InvalidOperationException
    {
        public bool Permanent { get; }
        public ReportRequestException(string message, bool permanent) : base(message) { Permanent = permanent; }
    }

    public static class ReportJson
    {
        public static byte[] Encode<T>(T value) { return WireJson.Encode(value); }
        public static T Decode<T>(byte[] data) { return WireJson.Decode<T>(data); }
    }

    public sealed class Enrollment
    {
        public string Business { get; set; }
        public string Branch { get; set; }
        public string Email { get; set; }
        public string DatabaseId { get; set; }
        public string InstallationId { get; set; }
        public string Modulus { get; set; }
        public string Exponent { get; set; }
        public long Timestamp { get; set; }
        public string Nonce { get; set; }
    }

    public sealed class Confirmation
    {
        public string RequestId { get; set; }
        public string Code { get; set; }
        public long Timestamp { get; set; }
    }

    public sealed class ReportStatusRequest
    {
        public string Id { get; set; }
        public long Timestamp { get; set; }
    }

    /// <summary>Prueba, firmada por la principal de informes, de que la base se vincula a la cuenta OwnerId.</summary>
    public sealed class CloudReportProof
    {
        public string OwnerId { get; set; }
        public string DatabaseId { get; set; }
        public string ReportDatabaseId { get; set; }
        public long Timestamp { get; set; }
    }

    public sealed class ReportIdentityContext
    {
        public string DatabaseId { get; set; }
        public string InstallationId { get; set; }
        public string Modulus { get; set; }
        public string Exponent { get; set; }
    }

    /// <summary>Resumen del día que publica la principal de cada sucursal; Date en formato yyyy-MM-dd.</summary>
    public sealed class CloudDailySummary
    {
        public string BranchId { get; set; }
        public string Date { get; set; }
        public string GeneratedUtc { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string SenderVersion { get; set; }
        public int Orders { get; set; }
        public decimal Sales { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Expenses { get; set; }
        public decimal Purchases { get; set; }
        public decimal Profit { get; set; }
        public decimal Outstanding { get; set; }
    }

    /// <summary>Informe por correo: un corte, un día o una semana, con un resumen por caja.</summary>
    public sealed class ReportDocument
    {
        public string Id { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Kind { get; set; }
        public string From { get; set; }
        public string Until { get; set; }
        public string Generated { get; set; }
        public string Currency { get; set; }
        public List<BoxSummary> Boxes { get; set; } = new List<BoxSummary>();
        public List<TopProduct> Top { get; set; }
        public int Tickets { get; set; }
        public int LowStock { get; set; }
        public decimal Sales { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Transfer { get; set; }
        public decimal Expenses { get; set; }
        public decimal Purchases { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Discounts { get; set; }
        public decimal EstimatedProfit { get; set; }
        public bool IncludeAlerts { get; set; }
    }

    public sealed class BoxSummary
    {
        public int CutId { get; set; }
        public int SessionId { get; set; }
        public int Tickets { get; set; }
        public string Box { get; set; }
        public string Cashier { get; set; }
        public string State { get; set; }
        public decimal Opening { get; set; }
        public decimal Expected { get; set; }
        public decimal Counted { get; set; }
        public decimal Difference { get; set; }
        public decimal Sales { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Transfer { get; set; }
        public decimal Entries { get; set; }
        public decimal Withdrawals { get; set; }
    }

    public sealed class TopProduct
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal Sales { get; set; }
    }
}
