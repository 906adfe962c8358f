using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access;
using Dalrarel.Access.Transfers;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Consume la API de traspasos (raíz .../lavanderia-local-traspasos/api/v1/). Cuerpos y respuestas
    /// son JSON de WireJson; toda respuesta es un TransferReply y los errores traen Message. Cada
    /// solicitud lleva "Authorization: Bearer" y, si la hay, la época en "X-Transfer-Epoch".
    ///
    /// POST transfers/enable (token del dueño) TransferContext -> {State:"enabled", Context}: la cuenta
    ///     del dueño debe ser la de Context.BranchId y Context.DeviceId el equipo de esa sucursal; la
    ///     sucursal queda habilitada con la época del encabezado, que reemplaza a la anterior.
    /// POST transfers/disable (token del dueño) TransferContext -> {State:"disabled", Context}.
    /// GET  transfers/branches (token del equipo) -> {Peers}: todas las sucursales de la cuenta,
    ///     también la propia, con Enabled, LastSyncUtc (su última sincronización) y Pending (envíos en
    ///     tránsito hacia ella).
    /// POST transfers/dispatch (equipo) TransferDocument -> {Document}: Id es la operación; el origen es
    ///     la sucursal del equipo y el destino otra sucursal habilitada de la misma cuenta. Se guarda
    ///     con Status "in_transit", UpdatedUtc del servicio y los nombres de ambas sucursales. El mismo
    ///     Id otra vez responde el documento guardado.
    /// POST transfers/{id}/receive (equipo) TransferReceiptRequest -> {Document}: sólo el destino; cada
    ///     LineNumber debe existir y ReceivedQuantity + Quantity no pasar de Quantity. Suma a
    ///     ReceivedQuantity, anota ReceiverProductId y deja Status "partial" o "received". La misma
    ///     OperationId otra vez responde el documento sin aplicar dos veces.
    /// POST transfers/{id}/return (equipo) TransferDocument -> {Document}: la devolución (Kind "return",
    ///     ReturnOf = id) es un envío nuevo "in_transit" del destino del original a su origen; por
    ///     renglón original (SourceLineNumber) lo devuelto no pasa de su ReceivedQuantity. Idempotente
    ///     por su Id.
    /// GET  transfers/sync?cursor=N (equipo) -> {Documents, Cursor}: hasta 100 documentos donde la
    ///     sucursal es origen o destino que cambiaron después del contador N del servicio, en orden;
    ///     Cursor es el contador del último (N si no hay).
    /// La época se revisa en dispatch, receive, return y sync: 423 si no es la vigente de la sucursal
    /// (otra copia habilitó después). 400, 404, 409 y 422 rechazan la operación para siempre; 401, 403,
    /// 429 y 5xx se reintentan.
    /// </summary>
    public sealed class TransferClient : ITransferClient
    {
        private readonly HttpClient http;

        public TransferClient(HttpMessageHandler handler, string baseUrl)
        {
            var endpoint = new Uri(baseUrl);
            // Plain http is accepted only for loopback addresses.
            if (endpoint.Scheme != "https" && !(endpoint.IsLoopback && endpoint.Scheme == "http"))
                throw new ArgumentException("Los traspasos requieren HTTPS.");
            // With the default handler redirects are not followed, so a 3xx reply is a failure.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
            { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1048576 };
        }

        public async Task<TransferReply> RequestAsync(string route, string token, object data, string epoch,
            CancellationToken cancellation = default)
        {
            using (var request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, route))
            {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (epoch != null) request.Headers.Add("X-Transfer-Epoch", epoch);
                if (data != null)
                {
                    request.Content = new ByteArrayContent(WireJson.Encode(data));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                using (var response = await http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    TransferReply reply = null;
                    try { reply = WireJson.Decode<TransferReply>(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)); }
                    catch (SerializationException) { }
                    if (!response.IsSuccessStatusCode)
                        throw new CloudRequestException((int)response.StatusCode,
                            reply?.Message ?? CloudBackupClient.FailureMessage((int)response.StatusCode));
                    // A successful status with an unreadable body is still an error.
                    return reply ?? throw new InvalidOperationException("Respuesta de traspasos inválida.");
                }
            }
        }
    }
}
