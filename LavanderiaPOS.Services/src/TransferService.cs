using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>El token de equipo de la principal y la identidad de su sucursal.</summary>
    public sealed class TransferConnection
    {
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }

    public sealed class TransferStatus
    {
        public bool IsPrimary { get; set; }
        public bool Linked { get; set; }
        public bool Enabled { get; set; }
        public string BlockedReason { get; set; }
        public string LastError { get; set; }
        public DateTime? LastSyncUtc { get; set; }
        public int Pending { get; set; }
        public TransferContext Context { get; set; }
    }

    /// <summary>
    /// Traspasos entre sucursales de una cuenta (rutas en TransferClient). Cada operación se guarda
    /// primero en la base local y en la salida, con su id de operación, y se envía en seguida o en el
    /// siguiente TickAsync si no hay conexión; el servicio la aplica una sola vez por ese id. El
    /// despacho aparta; lo recibido mueve el stock cuando el servicio lo confirma.
    /// </summary>
    public sealed class TransferService
    {
        private readonly TransferRepository repo;
        private readonly ITransferClient client;
        private readonly Func<TransferConnection> connection;
        private readonly bool primary;
        private readonly AppServices app;
        /// <summary>Only one pass of sending and syncing runs at a time.</summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>Operations the service refused for good, by operation id, until their caller reads them.</summary>
        private readonly Dictionary<string, string> rechazos = new Dictionary<string, string>();
        private List<TransferPeer> peers = new List<TransferPeer>();
        private string lastError;
        private DateTime? lastSyncUtc;

        public TransferService(SqliteConnectionFactory factory, ITransferClient client, Func<TransferConnection> connection,
            bool primary, AppServices app)
        {
            repo = new TransferRepository(factory);
            this.client = client; this.connection = connection; this.primary = primary; this.app = app;
        }

        public TransferStatus Estado
        {
            get
            {
                var estado = repo.Estado();
                var c = connection();
                return new TransferStatus
                {
                    IsPrimary = primary, Linked = c != null, Enabled = estado.Enabled,
                    BlockedReason = estado.BlockedReason, LastError = lastError, LastSyncUtc = lastSyncUtc,
                    Pending = repo.Pendientes(), Context = c?.Context
                };
            }
        }

        private TransferConnection Conexion()
        {
            if (!primary) throw new InvalidOperationException("Los traspasos se hacen desde la computadora principal de la sucursal.");
            return connection() ?? throw new InvalidOperationException("Autoriza primero esta computadora como principal de la sucursal en Cuenta y nube.");
        }

        /// <summary>Requires transfers enabled and not blocked; returns the local state.</summary>
        private TransferLocalState Activo()
        {
            Conexion();
            var estado = repo.Estado();
            if (!string.IsNullOrEmpty(estado.BlockedReason)) throw new InvalidOperationException(estado.BlockedReason);
            if (!estado.Enabled) throw new InvalidOperationException("Habilita los traspasos de esta sucursal con la cuenta del dueño.");
            return estado;
        }

        private static void Dueno(CloudReply owner, TransferConnection c)
        {
            if (owner == null || string.IsNullOrEmpty(owner.Token) || owner.AccountId != c.Context.AccountId)
                throw new InvalidOperationException("Verifica el correo del dueño de la cuenta vinculada a esta sucursal.");
        }

        /// <summary>Operation ids go into request paths, so only a bare 32-digit hex id is accepted.</summary>
        private static void Operacion(string id)
        {
            if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Identificador de operación inválido.");
        }

        public async Task HabilitarAsync(CloudReply owner)
        {
            var c = Conexion();
            Dueno(owner, c);
            // Every enable starts a new epoch, so another copy of this database still sending with the
            // old one is blocked by the service.
            var epoca = Guid.NewGuid().ToString("N");
            var reply = await client.RequestAsync("transfers/enable", owner.Token, c.Context, epoca).ConfigureAwait(false);
            if (reply.State != "enabled") throw new InvalidOperationException("El servicio no confirmó los traspasos de esta sucursal.");
            var estado = repo.Estado();
            estado.AccountId = c.Context.AccountId; estado.BusinessId = c.Context.BusinessId;
            estado.BranchId = c.Context.BranchId; estado.DatabaseId = c.Context.DatabaseId;
            estado.DeviceId = c.Context.DeviceId; estado.Generation = c.Context.Generation;
            estado.Epoch = epoca; estado.Enabled = true; estado.BlockedReason = null;
            repo.GuardarEstado(estado);
            lastError = null;
            // The first sync is a courtesy: a failure stays in LastError and the next tick retries.
            try { await SincronizarAsync().ConfigureAwait(false); } catch (Exception) { }
        }

        public Task HabilitarDesdeCuentaAsync(CloudReply owner, AccountServicesAuthorization authorization)
        {
            authorization?.Require(AccountAuthorizationActions.EnableTransfers);
            // Require runs only for a non-null authorization; a null one is rejected here.
            if (authorization == null) throw new InvalidOperationException("Autoriza primero esta configuración.");
            return HabilitarAsync(owner);
        }

        public async Task SetEnabledAsync(CloudReply owner, bool enabled)
        {
            if (enabled) { await HabilitarAsync(owner).ConfigureAwait(false); return; }
            var c = Conexion();
            Dueno(owner, c);
            // Pending operations are sent before pausing; if they cannot be sent, transfers stay on.
            if (repo.Pendientes() > 0) await SincronizarAsync().ConfigureAwait(false);
            var estado = repo.Estado();
            var reply = await client.RequestAsync("transfers/disable", owner.Token, c.Context, estado.Epoch).ConfigureAwait(false);
            if (reply.State != "disabled") throw new InvalidOperationException("El servicio no confirmó la pausa de los traspasos.");
            estado.Enabled = false;
            repo.GuardarEstado(estado);
        }

        /// <summary>Periodic step: runs only when enabled, not blocked and authorized.</summary>
        public async Task TickAsync()
        {
            var estado = repo.Estado();
            if (!primary || !estado.Enabled || !string.IsNullOrEmpty(estado.BlockedReason) || connection() == null) return;
            await SincronizarAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the outbox in order, then pulls the documents that changed. A permanent refusal undoes
        /// that operation and goes on with the next; a network or service failure leaves the outbox as
        /// it is for the next pass. 423 means another copy of the branch enabled transfers later, and
        /// blocks this one.
        /// </summary>
        public async Task SincronizarAsync()
        {
            var c = Conexion();
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var estado = Activo();
                lastError = null;
                foreach (var entrada in repo.Salida())
                {
                    try
                    {
                        var solicitud = Solicitud(entrada);
                        var reply = await client.RequestAsync(solicitud.Item1, c.DeviceToken, solicitud.Item2, estado.Epoch).ConfigureAwait(false);
                        repo.Confirmar(entrada, reply.Document ?? throw new InvalidOperationException("El servicio no devolvió el traspaso."));
                    }
                    catch (CloudRequestException ex) when (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 409 || ex.StatusCode == 422)
                    {
                        repo.Rechazar(entrada);
                        lock (rechazos) rechazos[entrada.OperationId] = ex.Message;
                        lastError = ex.Message;
                    }
                }
                var cursor = estado.SyncCursor;
                for (var avance = true; avance;)
                {
                    var reply = await client.RequestAsync("transfers/sync?cursor=" + cursor.ToString(CultureInfo.InvariantCulture),
                        c.DeviceToken, null, estado.Epoch).ConfigureAwait(false);
                    var documentos = reply.Documents ?? new List<TransferDocument>();
                    avance = documentos.Count > 0 && reply.Cursor > cursor;
                    if (avance) { repo.Sincronizar(documentos, reply.Cursor); cursor = reply.Cursor; }
                }
                lastSyncUtc = DateTime.UtcNow;
            }
            catch (CloudRequestException ex) when (ex.StatusCode == 423)
            {
                var estado = repo.Estado();
                estado.BlockedReason = ex.Message;
                repo.GuardarEstado(estado);
                lastError = ex.Message;
                throw;
            }
            catch (Exception ex) { lastError = ex.Message; throw; }
            finally { gate.Release(); }
        }

        private static Tuple<string, object> Solicitud(TransferOutboxEntry entrada)
        {
            if (entrada.OperationType == "receive")
                return Tuple.Create<string, object>("transfers/" + entrada.DocumentId + "/receive",
                    TransferRepository.Decode<TransferReceiptRequest>(entrada.Payload, entrada.PayloadHash));
            var documento = TransferRepository.Decode<TransferDocument>(entrada.Payload, entrada.PayloadHash);
            return Tuple.Create<string, object>(documento.ReturnOf == null ? "transfers/dispatch" : "transfers/" + documento.ReturnOf + "/return", documento);
        }

        /// <summary>
        /// Tries to send what was just queued. Without a connection it stays in the outbox for the next
        /// tick (LastError tells why); an operation the service refused is reported here.
        /// </summary>
        private async Task Enviar(string operacion)
        {
            try { await SincronizarAsync().ConfigureAwait(false); } catch (Exception) { }
            string motivo;
            lock (rechazos)
                if (rechazos.TryGetValue(operacion, out motivo)) { rechazos.Remove(operacion); throw new InvalidOperationException(motivo); }
        }

        public List<TransferDocument> Listar() { return repo.Documentos(); }

        public TransferDocument GetDetalle(string id)
        {
            return repo.Documento(id) ?? throw new InvalidOperationException("No se encontró el traspaso.");
        }

        /// <summary>Every branch of the account, this one included, with its transfer connection.</summary>
        public async Task<List<TransferPeer>> DirectorioSucursalesAsync()
        {
            var c = Conexion();
            var reply = await client.RequestAsync("transfers/branches", c.DeviceToken, null, repo.Estado().Epoch).ConfigureAwait(false);
            return peers = reply.Peers ?? new List<TransferPeer>();
        }

        /// <summary>The other branches that can receive a transfer.</summary>
        public async Task<List<TransferPeer>> ListarSucursalesAsync()
        {
            var propia = Conexion().Context.BranchId;
            return (await DirectorioSucursalesAsync().ConfigureAwait(false)).Where(p => p.Enabled && p.BranchId != propia).ToList();
        }

        private TransferDocument Nuevo(string branch, List<TransferSendItem> items, string note, string opId, string status)
        {
            var c = Conexion().Context;
            Operacion(opId);
            if (string.IsNullOrWhiteSpace(branch) || branch == c.BranchId) throw new ArgumentException("Elige la sucursal que recibe.");
            if (items == null || items.Count == 0 || items.Any(x => x.Quantity <= 0))
                throw new ArgumentException("Agrega productos con cantidades mayores que cero.");
            var ahora = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            return new TransferDocument
            {
                Id = opId, Kind = "transfer", Status = status, Note = note, CreatedUtc = ahora, UpdatedUtc = ahora,
                OriginBranchId = c.BranchId, OriginBranchName = c.BranchName, DestinationBranchId = branch,
                DestinationBranchName = peers.FirstOrDefault(p => p.BranchId == branch)?.BranchName,
                Lines = items.Select((x, i) => new TransferLine { LineNumber = i + 1, ProductId = x.ProductId, Quantity = x.Quantity }).ToList()
            };
        }

        public TransferDocument GuardarBorrador(string branch, List<TransferSendItem> items, string note, string opId)
        {
            return repo.GuardarBorrador(Nuevo(branch, items, note, opId, "draft"));
        }

        private TransferDocument Borrador(string id)
        {
            var documento = repo.Documento(id);
            if (documento?.Status != "draft") throw new InvalidOperationException("El borrador ya no está disponible.");
            return documento;
        }

        public void CancelarBorrador(string id)
        {
            var documento = Borrador(id);
            documento.Status = "draft_cancelled";
            documento.UpdatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            repo.GuardarDocumento(documento);
        }

        public Task CancelarBorradorAsync(string id)
        {
            CancelarBorrador(id);
            return Task.CompletedTask;
        }

        public async Task<TransferDocument> DespacharBorradorAsync(string id)
        {
            Activo();
            var documento = Borrador(id);
            documento.Status = "pending_send";
            documento.UpdatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            return await Despachar(documento).ConfigureAwait(false);
        }

        public async Task<TransferDocument> DespacharAsync(string branch, List<TransferSendItem> items, string note, string opId)
        {
            Activo();
            return await Despachar(Nuevo(branch, items, note, opId, "pending_send")).ConfigureAwait(false);
        }

        private async Task<TransferDocument> Despachar(TransferDocument documento)
        {
            documento = repo.Apartar(documento);
            await Enviar(documento.Id).ConfigureAwait(false);
            return GetDetalle(documento.Id);
        }

        public async Task RecibirAsync(string id, List<TransferReceiveItem> items, string note, string opId)
        {
            var estado = Activo();
            Operacion(opId);
            if (GetDetalle(id).DestinationBranchId != estado.BranchId)
                throw new InvalidOperationException("Este traspaso no está dirigido a esta sucursal.");
            if (items == null || items.Count == 0) throw new ArgumentException("Captura lo recibido.");
            repo.Recibir(new TransferReceiptRequest
            {
                OperationId = opId, DocumentId = id, Note = note,
                Lines = items.Select(x => new TransferLine { LineNumber = x.LineNumber, ProductId = x.ProductId, Quantity = x.Quantity }).ToList()
            }, app?.UsuarioActual?.Id ?? 0);
            await Enviar(opId).ConfigureAwait(false);
        }

        /// <summary>The received document and, per line and local product, what can still go back.</summary>
        public Task<TransferReply> OpcionesDevolucionAsync(string id)
        {
            return Task.FromResult(new TransferReply { Document = GetDetalle(id), ReturnLines = repo.Devolvibles(id) });
        }

        /// <summary>
        /// A return is a new dispatch from this branch back to the origin, named by ReturnOf, and it is
        /// received there like any other.
        /// </summary>
        public async Task<TransferDocument> DevolverAsync(string id, List<TransferReturnLine> lines, string reason, string opId)
        {
            var estado = Activo();
            Operacion(opId);
            var original = GetDetalle(id);
            if (original.DestinationBranchId != estado.BranchId) throw new InvalidOperationException("Sólo puedes devolver lo que recibió esta sucursal.");
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Escribe el motivo de la devolución.");
            if (lines == null || lines.Count == 0 || lines.Any(x => x.Quantity <= 0))
                throw new ArgumentException("Captura cantidades mayores que cero para devolver.");
            var ahora = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            return await Despachar(new TransferDocument
            {
                Id = opId, Kind = "return", ReturnOf = id, Status = "pending_send", Note = reason, CreatedUtc = ahora, UpdatedUtc = ahora,
                OriginBranchId = original.DestinationBranchId, OriginBranchName = original.DestinationBranchName,
                DestinationBranchId = original.OriginBranchId, DestinationBranchName = original.OriginBranchName,
                Lines = lines.Select((x, i) => new TransferLine
                {
                    LineNumber = i + 1, ProductId = x.ProductId, SourceLineNumber = x.LineNumber, Quantity = x.Quantity,
                    ReceiverProductId = original.Lines.FirstOrDefault(l => l.LineNumber == x.LineNumber)?.ProductId
                }).ToList()
            }).ConfigureAwait(false);
        }
    }
}
