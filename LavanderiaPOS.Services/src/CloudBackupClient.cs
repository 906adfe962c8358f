/*
 * Provides the account checks and the HTTPS client used for cloud backups and related cloud
 * services. RequireAdmin and Validate run before any network call: the first re-checks the
 * signed-in user, and the second normalizes the backup account email and checks the password.
 * CloudBackupClient keeps one HttpClient rooted at a fixed base address, and every method sends
 * relative routes through it. Request and Upload pass each response through Read, which turns an
 * error status into a CloudRequestException. Download, ActivateServices and DailySummary read
 * their bodies themselves but still hand error statuses to Read. Upload opens a session, sends the
 * file in numbered parts and then posts to the complete route.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using LavanderiaPOS.Core.Models;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using Dalrarel.Access.SharedServices;

namespace LavanderiaPOS.Services
{
    public static class CloudAccountValidation
    {
        /// <summary>
        /// Reloads the user by Id instead of trusting the cached UsuarioActual, so a deactivation
        /// or role change since login is caught. A null app, no signed-in user and an unknown Id
        /// all end in UnauthorizedAccessException.
        /// </summary>
        public static Usuario RequireAdmin(AppServices app, string permission = null)
        {
            var current = app?.UsuarioActual;
            var fresh = current == null ? null : app.Usuarios.ObtenerPorId(current.Id);
            // && binds tighter than ||, so the permission is checked only when a non-empty
            // permission name is passed.
            if (fresh == null || !fresh.Activo || fresh.RolNombre != "Administrador"
                || !string.IsNullOrEmpty(permission) && !fresh.TienePermiso(permission))
                throw new UnauthorizedAccessException("Esta consulta requiere una cuenta local Administrador activa y la verificación del correo dueño de las sucursales.");
            return fresh;
        }

        /// <summary>
        /// Returns the normalized email for the caller to use. Action must be exactly "register",
        /// "login" or "reset".
        /// </summary>
        public static string Validate(string action, string email, string password, string confirmation)
        {
            if (action != "register" && action != "login" && action != "reset")
                throw new ArgumentException("Elige crear una cuenta, iniciar sesión o recuperar tu contraseña.");
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0) throw new ArgumentException("Escribe el correo de tu cuenta de respaldos.");
            try
            {
                var parsed = new MailAddress(email);
                // MailAddress also accepts forms such as a display name with an address in angle
                // brackets. Requiring parsed.Address to equal the whole input rejects those forms.
                // The input is also capped at 254 characters and may not contain spaces, tabs or
                // line breaks.
                if (email.Length > 254 || parsed.Address != email || email.IndexOfAny(new[] { '\r', '\n', '\t', ' ' }) >= 0)
                    throw new FormatException();
            }
            catch (FormatException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
            // The password must be 12 to 128 characters and not blank. For login, the message also
            // points to the reset option.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 12 || password.Length > 128)
                throw new ArgumentException(action == "login"
                    ? "Escribe tu contraseña de respaldos (de 12 a 128 caracteres). Si la olvidaste, elige Recuperar contraseña."
                    : "Crea una contraseña de respaldos de 12 a 128 caracteres antes de pedir el código.");
            // The confirmation field only matters for register and reset, so login ignores it.
            if (action != "login" && password != confirmation)
                throw new ArgumentException("Confirma la misma contraseña en los dos campos antes de pedir el código.");
            return email;
        }
    }

    /// <summary>
    /// Carries the numeric HTTP status so callers can react to specific codes, such as 401, as well
    /// as show the message.
    /// </summary>
    public sealed class CloudRequestException : InvalidOperationException
    {
        public int StatusCode { get; }
        public CloudRequestException(int status, string text) : base(text) { StatusCode = status; }
    }

    /// <summary>Consume la API HTTPS de respaldos.</summary>
    public sealed class CloudBackupClient
    {
        private readonly HttpClient http;
        private readonly TimeSpan uploadTimeout;

        /// <summary>
        /// uploadTimeout defaults to 15 minutes and must be above zero and at most 15 minutes. That
        /// matches the Timeout the HttpClient applies to each request.
        /// </summary>
        public CloudBackupClient(string baseUrl = null, HttpMessageHandler handler = null, TimeSpan? uploadTimeout = null)
        {
            this.uploadTimeout = uploadTimeout ?? TimeSpan.FromMinutes(15);
            if (this.uploadTimeout <= TimeSpan.Zero || this.uploadTimeout > TimeSpan.FromMinutes(15))
                throw new ArgumentOutOfRangeException("uploadTimeout");
            // Relative routes such as "uploads" resolve under this URI only if it ends with "/".
            // The default address does.
            var endpoint = new Uri(baseUrl ?? AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/");
            // Plain HTTP is accepted only for loopback hosts; any other non-HTTPS scheme throws.
            if (endpoint.Scheme != "https" && !(endpoint.IsLoopback && endpoint.Scheme == "http"))
                throw new ArgumentException("Los respaldos requieren HTTPS.");
            // The default handler does not follow redirects. A handler supplied by the caller
            // keeps its own setting.
            handler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
            // 262144 bytes is 256 KiB, the most the client buffers for one response. Download
            // avoids this limit by reading the body as a stream.
            http = new HttpClient(handler) { BaseAddress = endpoint, Timeout = TimeSpan.FromMinutes(15), MaxResponseContentBufferSize = 262144 };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LavanderiaPOS/" + typeof(CloudBackupClient).Assembly.GetName().Version.ToString(3));
        }

        /// <summary>
        /// With no explicit method, the request is a GET when data is null and a POST otherwise.
        /// Only the three known payload types are serialized; any other non-null data throws before
        /// sending.
        /// </summary>
        public async Task<CloudReply> Request(string route, string token = null, object data = null,
            string method = null, CancellationToken cancellation = default)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method ?? (data == null ? "GET" : "POST")), route))
            {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (data is CloudAuthRequest auth) request.Content = new ByteArrayContent(WireJson.Encode(auth));
                else if (data is CloudLinkRequest link) request.Content = new ByteArrayContent(WireJson.Encode(link));
                else if (data is CloudBackup backup) request.Content = new ByteArrayContent(WireJson.Encode(backup));
                else if (data != null) throw new ArgumentException("Solicitud de respaldo inválida.");
                if (request.Content != null)
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // Routes ending in "/complete" get 5 minutes and all others get 30 seconds.
                    // The caller's token can still cancel earlier.
                    timeout.CancelAfter(route.EndsWith("/complete", StringComparison.Ordinal)
                        ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30));
                    using (var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                        return await Read(response).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Tries to parse the body as a CloudReply whatever the status is. On an error status the
        /// server's Message is used when present, else FailureMessage. A success with an unreadable
        /// body throws InvalidOperationException.
        /// </summary>
        private static async Task<CloudReply> Read(HttpResponseMessage response)
        {
            CloudReply reply = null;
            try
            {
                var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // Bodies over 256 KiB are treated like unreadable JSON and skipped instead of
                // parsed.
                if (content.Length > 262144) throw new FormatException("Respuesta demasiado grande.");
                using (var stream = new MemoryStream(content))
                {
                    reply = (CloudReply)new DataContractJsonSerializer(typeof(CloudReply)).ReadObject(stream);
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is SerializationException) { }
            if (!response.IsSuccessStatusCode)
                throw new CloudRequestException((int)response.StatusCode,
                    reply?.Message ?? FailureMessage((int)response.StatusCode));
            return reply ?? throw new InvalidOperationException("Respuesta de respaldo inválida.");
        }

        /// <summary>
        /// Gives specific text for 401, 403, 404 and 429. Any other status gets the generic text
        /// with the number included.
        /// </summary>
        public static string FailureMessage(int status)
        {
            if (status == 401) return "Tu autorización de nube venció. Abre Cuenta y nube e inicia sesión con el dueño vinculado.";
            if (status == 403) return "El servidor rechazó esta conexión. Revisa el estado desde Cuenta y nube; no cambies el dueño ni borres tus copias.";
            if (status == 404) return "No se encontró el servicio de nube (404). Reintenta desde Cuenta y nube; si continúa, contacta soporte. Tus copias locales se conservan.";
            if (status == 429) return "Se hicieron varias solicitudes seguidas. Espera unos minutos y vuelve a intentar.";
            return "El servicio de nube no está disponible (" + status + "). Se conserva la copia local; vuelve a intentar más tarde.";
        }

        /// <summary>
        /// The linked timer is re-armed with CancelAfter after the start request and after every
        /// part. So uploadTimeout bounds each step, not the whole upload.
        /// </summary>
        public async Task<CloudReply> Upload(string path, string token, CloudBackup metadata,
            Action<long, long, bool> progress = null, CancellationToken cancellation = default)
        {
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                limit.CancelAfter(uploadTimeout);
                if (metadata == null) throw new ArgumentNullException("metadata");
                // This first report uses metadata.Bytes as the total; later reports use the file's
                // actual length.
                progress?.Invoke(0, metadata.Bytes, false);
                var start = await Request("uploads", token, metadata, null, limit.Token).ConfigureAwait(false);
                // If the start reply already has state "complete", no parts are sent and that
                // reply is returned.
                if (start.State == "complete") return start;
                Guid part;
                // The id is put into URL paths below. Requiring 32 hex digits keeps those paths to
                // known characters.
                if (!Guid.TryParseExact(start.BackupId, "N", out part))
                    throw new InvalidOperationException("Identificador de respaldo inválido.");
                limit.CancelAfter(uploadTimeout);
                using (var input = File.OpenRead(path))
                {
                    // Parts are 8 MiB. The inner loop fills the buffer unless the file ends, so
                    // only the last part can be shorter. For example, a 20 MiB file goes as parts
                    // 0 and 1 of 8 MiB and part 2 of 4 MiB.
                    var buffer = new byte[8388608];
                    var index = 0;
                    // A zero-length file sends no parts and goes straight to the complete request.
                    while (input.Position < input.Length)
                    {
                        var read = 0;
                        while (read < buffer.Length)
                        {
                            var chunk = await input.ReadAsync(buffer, read, buffer.Length - read, limit.Token).ConfigureAwait(false);
                            if (chunk == 0) break;
                            read += chunk;
                        }
                        using (var request = new HttpRequestMessage(HttpMethod.Put, "uploads/" + start.BackupId + "/parts/" + index))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            // The hash covers exactly the same bytes, 0 to read, that are sent as
                            // the part body.
                            using (var bytes = new MemoryStream(buffer, 0, read, false))
                                request.Headers.Add("X-Part-Sha256", BackupArchive.Digest(bytes));
                            request.Content = new ByteArrayContent(buffer, 0, read);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            // Read throws on an error status, which stops the upload. On success
                            // the reply body is not used.
                            using (var response = await http.SendAsync(request, limit.Token).ConfigureAwait(false))
                                await Read(response).ConfigureAwait(false);
                        }
                        limit.CancelAfter(uploadTimeout);
                        index++;
                        progress?.Invoke(input.Position, input.Length, false);
                    }
                    // The final report, with done set to true, comes before the complete request,
                    // which may still fail.
                    progress?.Invoke(input.Length, input.Length, true);
                    return await Request("uploads/" + start.BackupId + "/complete", token, null, "POST", limit.Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The id format and a size of 1 byte to 512 MiB are checked before any network call. The
        /// destination file must not exist yet.
        /// </summary>
        public async Task Download(CloudBackup backup, string token, string path)
        {
            if (!Guid.TryParseExact(backup.Id, "N", out _) || backup.Bytes < 1 || backup.Bytes > 512L * 1024 * 1024)
                throw new InvalidOperationException("Respaldo inválido.");
            if (File.Exists(path)) throw new IOException("La descarga requiere un archivo de destino nuevo.");
            // Marks whether this call created the file, so the catch deletes only a file it made
            // itself.
            var created = false;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, "backups/" + backup.Id + "/content"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        // For an error status, Read throws with the server's message or the
                        // fallback text.
                        if (!response.IsSuccessStatusCode) { await Read(response).ConfigureAwait(false); return; }
                        // A missing Content-Length is null and fails this comparison too.
                        if (response.Content.Headers.ContentLength != backup.Bytes)
                            throw new InvalidDataException("El tamaño del respaldo no coincide.");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                        {
                            created = true;
                            var buffer = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                            {
                                total += read;
                                // Stops as soon as more bytes arrive than expected, instead of
                                // writing them first.
                                if (total > backup.Bytes) throw new InvalidDataException("El respaldo excede el tamaño esperado.");
                                await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            }
                            // A stream that ends early is caught here, before the hash is checked.
                            if (total != backup.Bytes) throw new InvalidDataException("La descarga quedó incompleta.");
                        }
                    }
                }
                // Runs after the streams are closed, so the hash covers the whole written file.
                // The digest string is compared as-is with backup.Sha256.
                if (BackupArchive.Digest(path) != backup.Sha256) throw new InvalidDataException("La descarga está incompleta o dañada.");
            }
            catch { if (created && File.Exists(path)) File.Delete(path); throw; }
        }

        /// <summary>
        /// Needs a plan and a token. The request uses its own 75-second timer and has no caller
        /// cancellation. The body is decoded as ServicesActivationReply rather than CloudReply.
        /// </summary>
        public async Task<ServicesActivationReply> ActivateServices(ServicesActivationRequest data, string token)
        {
            if (data?.Plan == null || string.IsNullOrEmpty(token))
                throw new ArgumentException("Verifica primero tu cuenta compartida.");
            using (var request = new HttpRequestMessage(HttpMethod.Post, "shared/services/activate"))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new ByteArrayContent(WireJson.Encode(data));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                {
                    // Read throws on an error status, with the server's message when there is one.
                    if (!response.IsSuccessStatusCode)
                    {
                        await Read(response).ConfigureAwait(false);
                        throw new InvalidOperationException("El servicio no confirmó la configuración.");
                    }
                    var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (content.Length > 262144)
                        throw new InvalidOperationException("Respuesta de servicios demasiado grande.");
                    return WireJson.Decode<ServicesActivationReply>(content)
                        ?? throw new InvalidOperationException("La configuración no quedó confirmada.");
                }
            }
        }

        /// <summary>
        /// Sends a GET when data is null and a POST with data as JSON otherwise. The route comes
        /// from the caller. Error statuses go through Read, and the 30-second timer covers both
        /// sending and reading.
        /// </summary>
        public async Task<CloudDailySummary> DailySummary(string route, string token, CloudDailySummary data = null)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Verifica la cuenta administradora de las sucursales.");
            using (var request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, route))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (data != null)
                {
                    request.Content = new ByteArrayContent(WireJson.Encode(data));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                using (var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) await Read(response).ConfigureAwait(false);
                    var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // The body must be at most 256 KiB before it is decoded.
                    if (content.Length > 262144) throw new InvalidOperationException("La respuesta de sucursal supera el límite permitido.");
                    return WireJson.Decode<CloudDailySummary>(content)
                        ?? throw new InvalidOperationException("No se recibió un resumen de sucursal válido.");
                }
            }
        }
    }
}
