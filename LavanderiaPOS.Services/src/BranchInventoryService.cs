/*
 * Publishes this branch's inventory to the cloud service and lets an admin fetch another branch's
 * inventory. Local reads active inventoriable items with their category from the local SQLite
 * database; PublicarAsync posts that snapshot with the device token. ConsultarAsync checks admin
 * rights and the account match, GETs the branch snapshot with the owner's token, checks rights
 * again, and validates the reply. Request sends the HTTP call with a bearer token and 4 MiB
 * limits, and turns failures into CloudRequestException, using the server's Message when one is
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Core.Cloud;
using System.Web.Script.Serialization;
using System.Data.SQLite;

namespace LavanderiaPOS.Services
{
    /// <summary>Publica bajo demanda el inventario de la sucursal y permite consultarlo a un administrador autorizado.</summary>
    public sealed class BranchInventoryService : IDisposable
    {
        private readonly AppServices app; private readonly HttpClient http;
        /// <summary>
        /// Null after a successful publish and holds the last publish failure otherwise;
        /// ConsultarAsync never sets it.
        /// </summary>
        public string UltimoError { get; private set; }

        public BranchInventoryService(AppServices app, HttpMessageHandler handler = null, string baseUrl = null)
        {
            this.app = app ?? throw new ArgumentNullException(nameof(app));
            var uri = new Uri(baseUrl ?? AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/");
            // Accepts only HTTPS, or plain HTTP to a loopback address.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)) throw new ArgumentException("El inventario de sucursales requiere HTTPS.");
            // The default handler does not follow redirects. Responses over 4 MiB fail, and
            // requests time out after 30 seconds.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
        }
        public void ExigirAdministrador() { CloudAccountValidation.RequireAdmin(app, "config.cambiar"); }

        public BranchInventorySnapshot Local()
        {
            // A null Factory means no local database is available on this machine.
            if (app.Factory == null) throw new InvalidOperationException("Consulta las sucursales desde su computadora principal.");
            var estado = app.Nube?.State();
            using (var c = app.Factory.OpenConnection())
            {
                // Only active, inventoriable items are read; the inner join drops items without a
                // matching category, and results are ordered by category and then name.
                var items = c.Query<BranchInventoryItem>(@"SELECT s.codigo_barras Codigo,s.nombre Nombre,c.nombre Categoria,s.unidad Unidad,s.stock Existencia,s.stock_minimo Minimo,s.precio Precio FROM servicios s JOIN categorias c ON c.id=s.categoria_id WHERE s.es_inventariable=1 AND s.activo=1 ORDER BY c.nombre,s.nombre").ToList();
                // More than 10,000 rows are rejected before anything is sent.
                if (items.Count > 10000) throw new InvalidOperationException("La consulta de nube admite hasta 10,000 artículos inventariables por sucursal.");
                // GeneratedUtc uses the round-trip "O" format; branch name falls back to a generic
                // label when no cloud state exists.
                return new BranchInventorySnapshot { BranchId = estado?.Branch?.Id, Branch = estado?.Branch?.Name ?? "Esta sucursal", Business = estado?.Branch?.Business, GeneratedUtc = DateTime.UtcNow.ToString("O"), Items = items };
            }
        }

        public async Task PublicarAsync()
        {
            // Returns without doing anything when this installation is not linked to a branch.
            var estado = app.Nube?.State(); if (estado?.Branch == null) return;
            try { await Request("device/inventory", estado.DeviceToken, Local()).ConfigureAwait(false); UltimoError = null; }
            catch (Exception ex) { UltimoError = ex.Message; throw; }
        }

        public async Task<BranchInventorySnapshot> ConsultarAsync(CloudReply owner, string branchId)
        {
            ExigirAdministrador();
            var estado = app.Nube?.State();
            // The owner token must belong to the same account this installation is linked to.
            if (estado == null || owner == null || string.IsNullOrWhiteSpace(owner.Token) || owner.AccountId != estado.AccountId) throw new InvalidOperationException("Verifica el correo y la cuenta administradora de estas sucursales.");
            // The branch id must be a 32-hex-digit GUID in "N" format, which also keeps the route
            // free of slashes and other path characters.
            if (!Guid.TryParseExact(branchId, "N", out _)) throw new InvalidOperationException("Selecciona una sucursal válida.");
            var json = await Request("branches/" + branchId + "/inventory", owner.Token).ConfigureAwait(false);
            ExigirAdministrador(); // nunca mostrar una respuesta si cambiaron el rol o la conexión local durante la consulta
            var data = Json().Deserialize<BranchInventorySnapshot>(json);
            // The reply must echo the requested branch id and include an item list, otherwise it
            // is rejected.
            if (data == null || data.BranchId != branchId || data.Items == null) throw new InvalidDataException("El inventario recibido no coincide con la sucursal seleccionada.");
            return data;
        }

        private async Task<string> Request(string route, string token, object data = null)
        {
            // GET when there is no body, POST otherwise.
            using (var request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, route))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The serialized body is measured before sending; over 4 MiB it throws and no
                // request goes out.
                if (data != null) { var bytes = Encoding.UTF8.GetBytes(Json().Serialize(data)); if (bytes.Length > 4 * 1024 * 1024) throw new InvalidOperationException("El inventario supera el tamaño máximo para una consulta de nube."); request.Content = new ByteArrayContent(bytes); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
                using (var response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read even for error statuses so the server's message can be
                    // shown.
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = null;
                        // The server's Message is used when the body is a JSON object; an empty
                        // body deserializes to null. Only ArgumentException from parsing is ignored.
                        try { object m; var cuerpo = Json().Deserialize<Dictionary<string, object>>(json); if (cuerpo != null && cuerpo.TryGetValue("Message", out m)) message = Convert.ToString(m); } catch (ArgumentException) { }
                        // Keeps the HTTP status code; a generic message is used when the body had
                        // no Message field.
                        throw new CloudRequestException((int)response.StatusCode, message ?? "No se pudo consultar el inventario de nube. La operación local continúa disponible.");
                    }
                    return json;
                }
            }
        }

        /// <summary>
        /// A new serializer per call; its 4 M-character limit matches the byte caps above.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }
        public void Dispose() { http.Dispose(); }
    }
}
