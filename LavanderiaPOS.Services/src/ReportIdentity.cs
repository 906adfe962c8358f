using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dalrarel.Access;
using Dalrarel.Access.Reports;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// RSA key of this installation for the e-mail reports, one per database, kept DPAPI-protected (current Windows
    /// user) under %LOCALAPPDATA%\LavanderiaPOS\informes or the folder given. ClientId is derived from the public key,
    /// so the service computes the same value.
    /// </summary>
    public sealed class ReportIdentity : IReportIdentity
    {
        readonly string path;
        readonly object gate = new object();
        string installation, xml, modulus, exponent;

        public ReportIdentity(string databasePath, string directory = null)
        {
            // The file name is a hash of the upper-cased full database path, as for the cloud state.
            path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS", "informes"),
                AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant()) + ".key");
        }

        public bool Exists { get { return Load(); } }
        public string InstallationId { get { Load(); return installation; } }
        public string Modulus { get { Load(); return modulus; } }
        public string Exponent { get { Load(); return exponent; } }
        public string ClientId { get { return Load() ? SignedRequest.ClientIdOf(modulus, exponent) : null; } }

        /// <summary>Creates the key only when none exists, so the client id stays the same.</summary>
        public void Create()
        {
            lock (gate)
            {
                if (Load()) return;
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    var text = Guid.NewGuid().ToString("N") + "\n" + rsa.ToXmlString(true);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
                }
                Load();
            }
        }

        public SignedRequest Sign<T>(string operation, T payload)
        {
            lock (gate)
            {
                if (!Load()) throw new InvalidOperationException("Verifica primero el correo de los informes en esta principal.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(xml);
                    return SignedRequest.Create(SignedRequest.ClientIdOf(modulus, exponent), operation, payload, rsa);
                }
            }
        }

        /// <summary>Deletes the key, so this installation no longer signs as the branch's reports client.</summary>
        public void Retire()
        {
            lock (gate)
            {
                xml = null;
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Reads the key once and keeps it. A missing file, or one this Windows user cannot unprotect, counts as no key.
        /// </summary>
        bool Load()
        {
            lock (gate)
            {
                if (xml != null) return true;
                if (!File.Exists(path)) return false;
                try
                {
                    var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
                    var split = text.IndexOf('\n');
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(text.Substring(split + 1));
                        var key = rsa.ExportParameters(false);
                        modulus = Convert.ToBase64String(key.Modulus);
                        exponent = Convert.ToBase64String(key.Exponent);
                    }
                    installation = text.Substring(0, split);
                    xml = text.Substring(split + 1);
                    return true;
                }
                catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is ArgumentException || ex is FormatException) { return false; }
            }
        }
    }

    /// <summary>
    /// Client of the reports service (.../lavanderia-local-informes/api/v1/): enroll/start, enroll/confirm, reports and
    /// status, each a POST of a SignedRequest answered by a ReportResponse. Only https is accepted, or plain http to a
    /// loopback address; redirects are not followed.
    /// </summary>
    public sealed class EmailReportClient : IEmailReportTransport
    {
        readonly HttpClient client;

        public EmailReportClient(string baseUrl)
        {
            var u = new Uri(baseUrl);
            if (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback)) throw new ArgumentException("Los informes requieren una conexión segura.");
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = u, Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 262144 };
        }

        public async Task<ReportResponse> Post(string route, SignedRequest request)
        {
            try
            {
                using (var content = new ByteArrayContent(WireJson.Encode(request)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var response = await client.PostAsync(route, content).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        ReportResponse reply = null;
                        try { reply = WireJson.Decode<ReportResponse>(body); } catch (SerializationException) { }
                        int status = (int)response.StatusCode;
                        // A 4xx other than 408 and 429 is a refusal that retrying will not change.
                        if (!response.IsSuccessStatusCode)
                            throw new ReportRequestException(reply?.Message ?? "El servicio de informes no aceptó la solicitud (" + status + ").",
                                status >= 400 && status < 500 && status != 408 && status != 429);
                        return reply ?? throw new ReportRequestException("El servicio de informes respondió algo inválido.", false);
                    }
                }
            }
            catch (HttpRequestException) { throw new InvalidOperationException("Sin conexión con el servicio de informes. Se volverá a intentar."); }
            catch (TaskCanceledException) { throw new InvalidOperationException("El servicio de informes tardó demasiado. Se volverá a intentar."); }
        }
    }
}
