/*
 * Keeps this database's cloud link and backup status, and builds and uploads complete backup
 * packages. Link registers the database with an account, stores its identity keys in app_estado
 * and writes a DPAPI-protected device state file. State() trusts that file only while its ids
 * still match app_estado. Tick creates a local zip package, records it in a JSON file beside the
 * state file and marks it pending, then uploads it and confirms it before updating the state.
 * Snapshot and Summary derive the status shown to the user from both files and from progress
 * fields guarded by statusLock, while gate keeps Link, Tick and deletion from changing the state
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Data;
namespace LavanderiaPOS.Services
{
    /// <summary>Builds complete self-identifying packages locally and sends only a confirmed copy to the authorized account.</summary>
    public sealed class CloudBackupService
    {
        /// <summary>
        /// data is made a full path in the constructor and becomes the package source folder;
        /// version is copied into every package manifest.
        /// </summary>
        private readonly SqliteConnectionFactory factory; private readonly string data, version;
        /// <summary>
        /// statePath names this database's protected state file, and the plain local-state file is
        /// statePath plus ".local.json"; primary gates linking, scheduling and uploads.
        /// </summary>
        private readonly string statePath; private readonly bool primary; private readonly CloudBackupClient remote;
        /// <summary>
        /// gate lets only one Link, Tick or deletion's state change run at a time. retryAfter
        /// delays automatic ticks after a failure; forced ticks ignore it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1); private DateTime retryAfter = DateTime.MinValue;
        /// <summary>
        /// Optional; when null, every RequireAdmin permission check in this class is skipped.
        /// </summary>
        private readonly AppServices app;
        /// <summary>
        /// Updated is raised through Notify; progressStage and progressPercent are written by
        /// Progress and read by Snapshot, both under statusLock.
        /// </summary>
        public event Action Updated; private string progressStage; private int progressPercent;
        /// <summary>
        /// True while Progress reports busy work; Tick's finally resets it, and SetCloudUploads
        /// refuses changes while it is set.
        /// </summary>
        private bool running;
        private readonly object statusLock = new object();
        public string LastSummaryError { get; private set; }
        /// <summary>
        /// Set by a failed Tick and cleared by a successful Tick or Link; Snapshot never reports up
        /// to date while it holds text.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// Returns silently on a non-primary computer or without valid device state, so the null
        /// check on summary is reached only after those tests pass.
        /// </summary>
        public async Task PublishDailySummary(Dalrarel.Access.Reports.CloudDailySummary summary)
        {
            CloudDeviceState node = State();
            if (!primary || node?.Branch == null) return;
            if (summary == null) throw new ArgumentNullException(nameof(summary));
            // The branch always comes from the stored device state, whatever the caller put there,
            // so a summary can only be published for this computer's branch.
            summary.BranchId = node.Branch.Id;
            try
            {
                var reply = await remote.DailySummary("device/daily-summary", node.DeviceToken, summary).ConfigureAwait(false);
                // The reply must echo both branch and date; a mismatch counts as a failure and
                // goes through the same catch as a network error.
                if (reply.BranchId != node.Branch.Id || reply.Date != summary.Date)
                    throw new InvalidOperationException("La nube no confirmó el resumen de esta sucursal y fecha.");
                LastSummaryError = null;
            }
            catch (Exception ex) { LastSummaryError = ex.Message; throw; }
        }

        public async Task<Dalrarel.Access.Reports.CloudDailySummary> GetBranchSummary(CloudReply owner, string branchId, DateTime date)
        {
            if (app != null) CloudAccountValidation.RequireAdmin(app, "reportes.utilidad");
            CloudDeviceState node = State();
            if (owner == null || string.IsNullOrWhiteSpace(owner.Token) || node == null ||
                owner.AccountId != node.AccountId)
                throw new InvalidOperationException("Verifica el correo administrador de la cuenta vinculada a esta sucursal.");
            // Only the 32-hex-digit "N" form is accepted, so the id placed into the URL path holds
            // no slashes or query characters.
            if (!Guid.TryParseExact(branchId, "N", out _)) throw new ArgumentException("Sucursal inválida.");
            // Invariant culture keeps the yyyy-MM-dd form the same whatever the machine's regional
            // settings.
            string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var result = await remote.DailySummary("branches/" + branchId + "/daily-summary?date=" + day,
                owner.Token, null).ConfigureAwait(false);
            // The admin check runs again after the await, so a permission removed while the
            // request was in flight still blocks the result.
            if (app != null) CloudAccountValidation.RequireAdmin(app, "reportes.utilidad");
            if (result.BranchId != branchId || result.Date != day)
                throw new InvalidOperationException("El resumen no corresponde a la sucursal o fecha solicitada.");
            return result;
        }
        public CloudBackupService(SqliteConnectionFactory factory, string data, string version, bool primary,
            CloudBackupClient remote = null, string stateDirectory = null, AppServices app = null)
        {
            // Without an injected client, the endpoint is the cloud root from AppServices.RaizNube
            // with the backup API path appended.
            this.app = app; this.factory = factory; this.data = Path.GetFullPath(data); this.version = version; this.primary = primary; this.remote = remote ?? new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/");
            statePath = StatePath(factory.DatabasePath, stateDirectory);
        }
        /// <summary>
        /// The folder defaults to LocalApplicationData\LavanderiaPOS\respaldos, and the file name
        /// is the hash of the upper-cased full database path, so two spellings of the same path
        /// differing only in case share one state file.
        /// </summary>
        private static string StatePath(string databasePath, string overrideFolder = null) =>
            Path.Combine(overrideFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS", "respaldos"),
                AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant()) + ".bin");
        /// <summary>Stores the exact cloud permission used by the primary route for that data folder.</summary>
        public static void SaveState(string directory, CloudDeviceState state, string overrideFolder = null) =>
            WriteState(StatePath(Path.Combine(directory, "lavanderia.db"), overrideFolder), state);
        /// <summary>
        /// The state is encrypted with DPAPI for the current Windows user, so another user account
        /// cannot read it. It is written to a uniquely named temp file first, and the finally
        /// removes any leftover temp, so a failed write leaves the previous state file untouched.
        /// </summary>
        private static void WriteState(string path, CloudDeviceState state)
        {
            byte[] protectedBytes = ProtectedData.Protect(WireJson.Encode(state), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(temp, protectedBytes); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Reads nube.cuenta-id fresh on every access; null or empty means this database is not
        /// linked to a cloud account.
        /// </summary>
        public string BoundAccount { get { using (var c = factory.CreateOpenConnection())
            return c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='nube.cuenta-id'"); } }

        /// <summary>
        /// Refuses to write once authorization was revoked, so a Tick already running cannot
        /// recreate the state file that RequireDeviceAuthorization deleted.
        /// </summary>
        private void SaveDevice(CloudDeviceState state)
        {
            lock (statusLock)
            {
                if (needsAuthorization) throw new InvalidOperationException("La autorización de esta principal cambió. Inicia sesión para reanudar la nube.");
                WriteState(statePath, state);
            }
        }
        /// <summary>
        /// Returns null instead of throwing whenever the state is missing, unreadable or no longer
        /// matches app_estado. Callers treat null as "device not authorized".
        /// </summary>
        public CloudDeviceState State()
        {
            lock (statusLock) { if (needsAuthorization) return null; }
            if (!File.Exists(statePath)) return null;
            try
            {
                byte[] bytes = File.ReadAllBytes(statePath);
            byte[] plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                var state = WireJson.Decode<CloudDeviceState>(plain);
                // A state without a branch or device token is unusable for any request, so it
                // counts as absent.
                if (state?.Branch == null || string.IsNullOrEmpty(state.DeviceToken)) return null;
                using (var c = factory.CreateOpenConnection())
                {
                    // The account, business, branch and database ids must all equal the app_estado
                    // values; any difference, such as a restored or swapped database, makes the
                    // state unusable.
                    foreach (var check in new[] { ("nube.cuenta-id", state.AccountId),
                        ("nube.negocio-id", state.Branch.BusinessId), ("nube.sucursal-id", state.Branch.Id),
                        ("nube.base-id", state.Branch.DatabaseId) })
                        if (c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@k",
                            new { k = check.Item1 }) != check.Item2) return null;
                }
                // Checked again under the lock because RequireDeviceAuthorization may have run
                // while the file and database were being read.
                lock (statusLock) { return needsAuthorization ? null : state; }
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or FormatException or System.Runtime.Serialization.SerializationException) { return null; }
        }
        /// <summary>
        /// Non-primary computers get a fixed message; otherwise stage, detail, both timestamps and
        /// any error are joined line by line.
        /// </summary>
        public string Summary() { var st = Snapshot(); if (!st.Primary) return "La principal prepara las copias de esta sucursal y de sus cajas conectadas.";
            return st.Stage + "\n" + st.Detail + "\nLocal: " + (st.LastLocalUtc ?? "todavía no creada") + " · Nube: " + (st.LastCloudUtc ?? "todavía no confirmada") + (string.IsNullOrEmpty(st.Error) ? "" : "\n" + st.Error); }
        /// <summary>
        /// INSERT OR IGNORE creates the random id only the first time, so every later call returns
        /// the same database id.
        /// </summary>
        public string DatabaseId() { using (var c = factory.CreateOpenConnection()) { c.Execute("INSERT OR IGNORE INTO app_estado(clave,valor) VALUES('nube.base-id',@v)", new { v = Guid.NewGuid().ToString("N") }); return c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='nube.base-id'"); } }
        /// <summary>
        /// All account, role and branch checks run before the gate is taken; unlike Tick, Link
        /// waits for the gate instead of giving up.
        /// </summary>
        public async Task Link(CloudReply owner, string business, string branch, CloudBranch existing = null, string businessId = null)
        {
            if (app != null) CloudAccountValidation.RequireAdmin(app, "config.cambiar");
            if (owner == null || string.IsNullOrWhiteSpace(owner.Token)) throw new InvalidOperationException("Verifica primero la cuenta por correo.");
            if (!primary) throw new InvalidOperationException("Configura la nube desde la computadora principal donde están los datos de la sucursal.");
            // A database already bound to one account can never be relinked to a different one.
            if (!string.IsNullOrEmpty(BoundAccount) && BoundAccount != owner.AccountId) throw new InvalidOperationException("Esta base está vinculada a otra cuenta. No se permite mezclar negocios.");
            string database = DatabaseId();
            // Choosing an existing branch is allowed only when that branch was created from this
            // very database.
            if (existing != null && existing.DatabaseId != database) throw new InvalidOperationException("La sucursal elegida tiene otra base. Recupera sus datos en una instalación nueva; no se pueden combinar.");
            // Once a branch is stored locally, only that same branch may be selected again;
            // creating a new branch is refused.
            using (var c = factory.CreateOpenConnection()) { string old = c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='nube.sucursal-id'"); if (!string.IsNullOrEmpty(old) && (existing == null || existing.Id != old)) throw new InvalidOperationException("Selecciona la misma sucursal que ya está vinculada a esta base."); }
            await gate.WaitAsync();
            // A report proof is sent only when creating a new branch; choosing an existing branch
            // instead sets ReplacePrimary so this computer takes over as its primary.
            try { var proof = existing == null ? ReportProof?.Invoke(owner.AccountId, database) : null;
                var response = await remote.Request("branches/link", owner.Token, new CloudLinkRequest { BusinessId = businessId, Business = business, Branch = branch, DatabaseId = database, Machine = Environment.MachineName, BranchId = existing?.Id, ReplacePrimary = existing != null, ReportProof = proof });
                // The reply is validated before anything local is written, so a mismatched reply
                // leaves app_estado and the state file unchanged.
                ValidateLink(response, owner, database);
                // All identity keys are written in one transaction, and linking also turns
                // automatic backups on.
                using (var c = factory.CreateOpenConnection()) using (var t = c.BeginTransaction()) { foreach (var p in new[] { ("nube.cuenta-id", owner.AccountId), ("nube.correo", owner.Email), ("nube.negocio-id", response.Branch.BusinessId), ("nube.sucursal-id", response.Branch.Id), ("nube.sucursal-nombre", response.Branch.Name), ("nube.respaldo.automatico", "1") }) c.Execute("INSERT OR REPLACE INTO app_estado(clave,valor) VALUES(@k,@v)", new { k = p.Item1, v = p.Item2 }, t); t.Commit(); }
                // Writing the new state and clearing needsAuthorization happen under the same
                // lock, so State never sees the new file while the flag still blocks it.
                lock (statusLock) { WriteState(statePath, FromLink(response, owner)); needsAuthorization = false; }
                // Remembers which report client the cloud already knows, so EnsureReportPrimary
                // does not send the same proof again.
                boundReportClient = proof?.ClientId;
                if (existing != null) AfterPrimaryReplacement?.Invoke();
                // Clears the error and any retry delay so the next automatic Tick may run at once.
                LastError = null; retryAfter = DateTime.MinValue;
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Throws unless the reply is for the owner's account, carries a branch whose database id
        /// equals this database's, has a device token, and has a device id in "N" GUID form.
        /// </summary>
        public static void ValidateLink(CloudReply reply, CloudReply owner, string database)
        {
            if (reply.AccountId != owner.AccountId || reply.Branch == null || reply.Branch.DatabaseId != database ||
                string.IsNullOrEmpty(reply.DeviceToken) || !Guid.TryParseExact(reply.DeviceId, "N", out _))
                throw new InvalidOperationException("La autorización no corresponde a esta cuenta y sucursal.");
        }
        /// <summary>
        /// Account and email come from the owner's session and the device identity from the reply;
        /// the last-backup fields start empty, which makes Tick treat the link as needing a first
        /// upload.
        /// </summary>
        public static CloudDeviceState FromLink(CloudReply reply, CloudReply owner) => new CloudDeviceState { AccountId = owner.AccountId, Email = owner.Email, DeviceId = reply.DeviceId, DeviceToken = reply.DeviceToken, Branch = reply.Branch };
        /// <summary>
        /// Does nothing for an unlinked database; otherwise asks the cloud whether this device is
        /// still the branch's primary and registers a new report client only when the proof's
        /// ClientId changed.
        /// </summary>
        public async Task EnsureReportPrimary()
        {
            if (string.IsNullOrEmpty(BoundAccount)) return;
            CloudDeviceState state = State();
            if (!primary || state == null)
                throw new InvalidOperationException("Autoriza esta computadora como principal para reanudar los informes y respaldos.");
            var reply = await remote.Request("device", state.DeviceToken, null).ConfigureAwait(false);
            if (reply.AccountId != state.AccountId || reply.DeviceId != state.DeviceId || reply.Branch?.Id != state.Branch.Id)
                throw new InvalidOperationException("Esta computadora ya no es la principal autorizada.");
            var proof = ReportProof?.Invoke(state.AccountId, state.Branch.DatabaseId);
            if (proof != null && boundReportClient != proof.ClientId)
            {
                await remote.Request("device/reports", state.DeviceToken, new CloudLinkRequest { ReportProof = proof }).ConfigureAwait(false);
                boundReportClient = proof.ClientId;
            }
        }
        /// <summary>
        /// Unlike the device state, this file is plain JSON; an unreadable file yields null, which
        /// makes Tick create a fresh copy.
        /// </summary>
        private LocalBackupState LocalState()
        {
            try { return File.Exists(statePath + ".local.json") ? WireJson.Decode<LocalBackupState>(File.ReadAllBytes(statePath + ".local.json")) : null; }
            catch (Exception ex) when (ex is IOException or FormatException or System.Runtime.Serialization.SerializationException) { return null; }
        }
        /// <summary>
        /// Uses the same temp-then-replace sequence as WriteState, without encryption.
        /// </summary>
        private void SaveLocal(LocalBackupState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            string path = statePath + ".local.json", temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temp, WireJson.Encode(state));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// AssumeUniversal reads strings without an offset as UTC; text that does not parse gives
        /// null.
        /// </summary>
        private static DateTime? Utc(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.UtcDateTime : null;
        /// <summary>
        /// Due when there is no parseable time, when the stored time is more than 5 minutes in the
        /// future, or when the interval has passed. With a last copy at 10:00 and 15 minutes, 10:14
        /// is not due and 10:15 is.
        /// </summary>
        public static bool IsDue(string lastUtc, int minutes, DateTime utcNow) =>
            Utc(lastUtc) is not DateTime last || last > utcNow.AddMinutes(5) || utcNow - last >= TimeSpan.FromMinutes(minutes);
        /// <summary>
        /// The recorded path, size and last-write ticks must all still match; any edit, replacement
        /// or deletion of the package makes it count as missing.
        /// </summary>
        private static bool LocalFileMatches(LocalBackupState state)
        {
            if (state == null || string.IsNullOrEmpty(state.Path) || state.Bytes < 1 || state.LastWriteUtcTicks < 1) return false;
            try { var info = new FileInfo(state.Path); return info.Exists && info.Length == state.Bytes && info.LastWriteTimeUtc.Ticks == state.LastWriteUtcTicks; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Flow: permission and schedule checks, then an optional new local package, then upload of
        /// the pending package and confirmation. Without force, every "cannot run now" case returns
        /// quietly; with force, each one throws so the caller sees why.
        /// </summary>
        public async Task Tick(bool force = false)
        {
            if (!primary) { if (force) throw new InvalidOperationException("Crea el respaldo desde la computadora principal."); return; }
            // Backups are skipped until the business has at least one user.
            using (var c = factory.CreateOpenConnection()) if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM usuarios") == 0) { if (force) throw new InvalidOperationException("Completa primero el administrador del negocio."); return; }
            // Automatic ticks wait for the schedule switch and for the two-minute retry delay set
            // by a failure.
            if (!force && (!AutomaticEnabled || DateTime.UtcNow < retryAfter)) return;
            // WaitAsync(0) never waits: an automatic tick arriving during another operation is
            // simply dropped.
            if (!await gate.WaitAsync(0).ConfigureAwait(false)) { if (force) throw new InvalidOperationException("Ya hay un respaldo en proceso. Espera a que termine para consultar el resultado."); return; }
            try
            {
                var device = State();
                var state = LocalState();
                bool linked = !string.IsNullOrEmpty(BoundAccount);
                // A pending package deleted from disk is forgotten and forces a new copy, so the
                // upload never points at a missing file.
                bool pendingGone = device != null &&
                    !string.IsNullOrEmpty(device.PendingPath) &&
                    !File.Exists(device.PendingPath);
                if (pendingGone)
                    device.PendingPath = null;
                // A new copy is made when forced, when pending vanished, when the last local file
                // no longer matches, when the interval elapsed, or when a linked device has never
                // confirmed a cloud copy and has nothing pending.
                bool due = force || pendingGone || !LocalFileMatches(state) || IsDue(state.CreatedUtc, AutomaticMinutes, DateTime.UtcNow) || linked && device != null && device.LastCloudSha256 == null && string.IsNullOrEmpty(device.PendingPath);
                // The daily backup check runs on every automatic tick, even when no new frequent
                // copy is due.
                if (!force) await Task.Run(KeepDailyBackup).ConfigureAwait(false);
                if (due)
                {
                    Progress("Preparando copia local completa", 8);
                    string folder = FrequentBackupsDirectory; string baseCopy = null;
                    var manifest = Manifest();
                    string create() => new BackupPackageService(data, factory.DatabasePath).Create(folder, manifest);
                    string created = await Task.Run(create).ConfigureAwait(false);
                    var createdInfo = new FileInfo(created);
                    // Digest, size and write ticks are recorded so LocalFileMatches can later
                    // detect any change to the file.
                    state = new LocalBackupState { Path = created, BasePath = baseCopy, CreatedUtc = DateTimeOffset.UtcNow.ToString("O"), Sha256 = BackupArchive.Digest(created), Bytes = createdInfo.Length, LastWriteUtcTicks = createdInfo.LastWriteTimeUtc.Ticks };
                    SaveLocal(state);
                    if (device != null)
                    {
                        // An older package still waiting for upload keeps priority; the newer copy
                        // becomes pending only after that upload succeeds.
                        if (string.IsNullOrEmpty(device.PendingPath))
                            device.PendingPath = created;
                        device.LastLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        device.LastLocalUtc = state.CreatedUtc;
                        device.LastLocalSha256 = state.Sha256;
                        SaveDevice(device);
                    }
                    // Keeps the 48 newest packages by write time, never deletes the pending or
                    // just-created file, and skips files that throw IOException.
                    foreach (var old in new DirectoryInfo(folder).GetFiles("lavanderia_completo_*.zip").OrderByDescending(f => f.LastWriteTimeUtc).Skip(48))
                        if (old.FullName != device?.PendingPath && old.FullName != created)
                            try { old.Delete(); } catch (IOException) { }
                }
                // Each exit below leaves the local copy saved and reports why nothing was
                // uploaded.
                if (!linked) { LastError = null; Progress("Copia local completa guardada", 0, false); return; }
                if (!CloudUploadsEnabled) { LastError = null; Progress("Envíos de nube en pausa · copia local guardada", 0, false); return; }
                if (device == null) { LastError = "Tus copias locales siguen activas. Inicia sesión y autoriza esta computadora para reanudar la nube."; Progress("La nube necesita autorización", 0, false); return; }
                if (string.IsNullOrEmpty(device.PendingPath)) { LastError = null; Progress(null, 0, false); return; }
                Progress("Conectando con la nube", 20);
                // Throws when this computer is no longer the primary, which the catch turns into a
                // user error and a retry delay.
                await EnsureReportPrimary().ConfigureAwait(false);
                string pending = device.PendingPath;
                var validated = BackupArchive.Validate(pending);
                // Local-only packages, or ones carrying another account, business, branch or
                // database id, are never uploaded.
                if (validated.LocalOnly || validated.AccountId != device.AccountId || validated.BusinessId != device.Branch.BusinessId || validated.BranchId != device.Branch.Id || validated.DatabaseId != device.Branch.DatabaseId) throw new InvalidDataException("Esta copia no está vinculada a la cuenta y sucursal actuales. Crea una copia nueva para la nube.");
                // Digest and length are taken before sending and compared again afterwards to
                // prove the uploaded bytes were the file on disk.
                string digest = BackupArchive.Digest(pending);
                long length = new FileInfo(pending).Length;
                // Sending maps onto 20–90 percent, for example 50 of 100 bytes gives 20 + 35 = 55;
                // verifying shows 95. Math.Max avoids dividing by zero when total is 0.
                var reply = await remote.Upload(pending, device.DeviceToken, new CloudBackup { BranchId = device.Branch.Id, DatabaseId = device.Branch.DatabaseId, Version = validated.Version, Schema = validated.Schema, Bytes = length, Sha256 = digest }, (sent, total, verifying) => Progress(verifying ? "La nube está verificando el archivo" : "Enviando copia a la nube", verifying ? 95 : 20 + (int)(70 * sent / Math.Max(1, total))));
                // A package that changed during upload is never marked as confirmed.
                if (!File.Exists(pending) || new FileInfo(pending).Length != length || BackupArchive.Digest(pending) != digest)
                    throw new InvalidDataException("El archivo local cambió durante el envío. Se preparará otra copia; no se mostrará confirmada.");
                // Only a reply in state "complete" with an "N"-form backup id counts as a
                // confirmed cloud copy.
                if (reply.State != "complete" || !Guid.TryParseExact(reply.BackupId, "N", out _))
                    throw new InvalidOperationException("La nube aún no confirmó el respaldo completo. Tu copia local se conserva.");
                device.LastCloud = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                device.LastCloudUtc = DateTimeOffset.UtcNow.ToString("O");
                device.LastCloudSha256 = digest;
                device.LastBackupId = reply.BackupId;
                // If a newer local package exists and still sits on disk, it becomes the next
                // pending upload; otherwise nothing is pending.
                var latest = LocalState();
                device.PendingPath = latest != null && latest.Sha256 != digest && File.Exists(latest.Path)
                    ? latest.Path : null;
                SaveDevice(device);
                // Success clears the error and retry delay so the next scheduled tick is not held
                // back.
                LastError = null; retryAfter = DateTime.MinValue;
                Progress(device.PendingPath == null ? "Respaldo confirmado en la nube" : "Hay una copia local más reciente · envío pendiente", device.PendingPath == null ? 100 : 0, false);
            }
            catch (Exception ex) { LastError = ex is InvalidOperationException || ex is InvalidDataException || ex is FileNotFoundException ? ex.Message : "No se pudo completar el respaldo. Revisa la carpeta de copias y vuelve a intentar."; retryAfter = DateTime.UtcNow.AddMinutes(2);
                // The stage tells apart a failed upload with a usable local copy from a failed
                // local copy.
                Progress(LocalFileMatches(LocalState()) ? "Envío pendiente · copia local conservada" : "No se pudo crear la copia local", 0, false);
                if (force) throw new InvalidOperationException(LastError, ex);
            }
            finally { lock (statusLock) { running = false; } gate.Release(); Notify(); }
        }
        /// <summary>
        /// Updates all three progress fields in one locked step so Snapshot never reads a mixed
        /// set.
        /// </summary>
        private void Progress(string stage, int percent, bool busy = true) { lock (statusLock) { progressStage = stage; progressPercent = percent; running = busy; } Notify(); }
        /// <summary>
        /// Each subscriber is called separately; an InvalidOperationException from one is swallowed
        /// so the rest still run, while other exceptions propagate.
        /// </summary>
        private void Notify() { var handler = Updated; if (handler == null) return; foreach (Action subscriber in handler.GetInvocationList()) try { subscriber(); } catch (InvalidOperationException) { } }
        public const string AutomaticIntervalKey = "respaldo.intervalo-minutos";
        /// <summary>
        /// Stored values outside 5–1440 or not numeric fall back to 15; for example "3" gives 15
        /// and "60" gives 60.
        /// </summary>
        public int AutomaticMinutes => int.TryParse(Config(AutomaticIntervalKey), out int v) && v >= 5 && v <= 1440 ? v : 15;
        /// <summary>
        /// Automatic backups default to off until Link or SetAutomaticSchedule stores "1"; cloud
        /// uploads default to on.
        /// </summary>
        public bool AutomaticEnabled => Config("nube.respaldo.automatico", "0") == "1";
        public bool CloudUploadsEnabled => Config("nube.envios-activos", "1") == "1";
        /// <summary>
        /// Set by RequireDeviceAuthorization and cleared only by a successful Link.
        /// </summary>
        private bool needsAuthorization;
        public void RequireDeviceAuthorization()
        {
            // Setting the flag and deleting the state file under one lock keeps State and
            // SaveDevice from using or rewriting the old token.
            lock (statusLock) { needsAuthorization = true; if (File.Exists(statePath)) File.Delete(statePath); }
            LastError = "La contraseña cambió. Autoriza esta principal para reanudar sus servicios de nube.";
            Notify();
        }
        public void SetCloudUploads(bool enabled)
        {
            if (!primary) throw new InvalidOperationException("Configura la nube desde la computadora principal.");
            lock (statusLock) if (running) throw new InvalidOperationException("Espera a que termine el respaldo actual antes de cambiar los envíos.");
            // Turning uploads on needs a valid device state; turning them off does not.
            if (enabled && State() == null) throw new InvalidOperationException("Inicia sesión y autoriza primero esta principal desde Cuenta y nube.");
            using (var c = factory.CreateOpenConnection()) c.Execute("INSERT OR REPLACE INTO app_estado(clave,valor) VALUES('nube.envios-activos',@v)", new { v = enabled ? "1" : "0" });
            // Clearing the retry delay lets the next automatic tick act on the new setting at
            // once.
            retryAfter = DateTime.MinValue;
            Notify();
        }
        public void SetAutomaticSchedule(bool enabled, int minutes)
        {
            if (app != null) CloudAccountValidation.RequireAdmin(app, "config.cambiar");
            if (!primary) throw new InvalidOperationException("Los respaldos automáticos se configuran en la computadora principal.");
            // Same 5–1440 range that AutomaticMinutes accepts when reading it back.
            if (minutes < 5 || minutes > 1440) throw new ArgumentException("El intervalo debe ser de 5 a 1440 minutos.");
            using (var c = factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Both keys are written in one transaction so the switch and the interval never
                // disagree.
                foreach (var pair in new[] { ("nube.respaldo.automatico", enabled ? "1" : "0"),
                    (AutomaticIntervalKey, minutes.ToString(CultureInfo.InvariantCulture)) })
                    c.Execute("INSERT OR REPLACE INTO app_estado(clave,valor) VALUES(@k,@v)",
                        new { k = pair.Item1, v = pair.Item2 }, tx);
                tx.Commit();
            }
            Notify();
        }
        /// <summary>
        /// A missing key, or a stored null value, returns the fallback.
        /// </summary>
        private string Config(string key, string fallback = "") { using (var c = factory.CreateOpenConnection()) { return c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@k", new { k = key }) ?? fallback; } }
        public CloudBackupStatus Snapshot()
        {
            // Reads both state files and BoundAccount once, then builds the status from these
            // values.
            var device = State(); var local = LocalState(); bool linked = !string.IsNullOrEmpty(BoundAccount);
            string stage; int percent; bool busy;
            lock (statusLock) { stage = progressStage; percent = progressPercent; busy = running; }
            bool localFileReady = LocalFileMatches(local);
            bool pending = !string.IsNullOrEmpty(device?.PendingPath);
            // Up to date only when the newest local package is intact, the cloud confirmed that
            // same digest, nothing is pending, there is no error, the cloud copy is within the
            // interval and no work is running.
            bool upToDate = CloudUploadsEnabled && localFileReady && linked && device != null && local != null &&
                device.LastCloudSha256 == local.Sha256 && !string.IsNullOrEmpty(local.Sha256)
                && !pending && string.IsNullOrEmpty(LastError) && !IsDue(device.LastCloudUtc, AutomaticMinutes, DateTime.UtcNow) && !busy;
            // With no current progress, an older confirmed copy is reported as earlier instead of
            // current.
            if (!busy && !upToDate && !pending && linked && device?.LastCloudUtc != null && string.IsNullOrEmpty(LastError))
                stage = "Última copia anterior · próximo respaldo programado";
            string publicStage = stage ?? (upToDate ? "Respaldo confirmado en la nube" :
                pending ? "Copia local lista · envío pendiente" :
                (linked && device == null ? "Vuelve a autorizar esta computadora" :
                (linked ? "La nube espera su primer respaldo" : "Activa tu copia en la nube")));
            // Paused uploads override every other stage unless work is running.
            if (linked && !CloudUploadsEnabled && !busy)
                publicStage = "Envíos de nube en pausa · copias locales disponibles";
            return new CloudBackupStatus { Primary = primary, Linked = linked, DeviceAuthorized = device != null, Busy = busy, Pending = pending, UpToDate = upToDate, Stage = publicStage, Percent = upToDate ? 100 : busy ? percent : 0,
                Detail = linked && !CloudUploadsEnabled ? "Las copias locales siguen disponibles. Reanuda el interruptor de nube para volver a enviar." : upToDate ? "La nube confirmó el archivo completo de esta sucursal." : !linked ? "Tus copias locales funcionan. Para añadir la nube, crea tu cuenta o entra a una cuenta que ya exista." : pending ? "Tu última copia local se conserva. Se reintentará el envío automáticamente." : "Consulta las fechas de la última copia; una copia anterior no confirma los cambios posteriores.",
                LastLocalUtc = local?.CreatedUtc ?? device?.LastLocalUtc,
                LastCloudUtc = device?.LastCloudUtc ?? device?.LastCloud,
                LocalPath = local?.Path, Email = device?.Email, Branch = device?.Branch?.Name, Error = LastError,
                IntervalMinutes = AutomaticMinutes, Automatic = AutomaticEnabled };
        }
        /// <summary>Reads the account list only while Cuenta and esta sucursal remain identical.</summary>
        public async System.Threading.Tasks.Task<List<CloudBackup>> RemoteHistory(CloudReply account = null)
        {
            var state = State();
            if (state == null) throw new InvalidOperationException("Primero autoriza esta computadora para consultar sus copias de nube.");
            if (account != null && account.AccountId != state.AccountId)
                throw new InvalidOperationException("La sesión pertenece a otra cuenta. Usa el correo del dueño de esta sucursal.");
            // Without an account session the device token is used; with one, the account token
            // reads the branch's list.
            var response = account == null
                ? await remote.Request("device/backups", state.DeviceToken, null).ConfigureAwait(false)
                : await remote.Request("branches/" + state.Branch.Id + "/backups", account.Token, null).ConfigureAwait(false);
            // Identity fields of the reply are checked only on the device route, but every listed
            // backup must match this branch, database and product and be complete on both routes.
            if (account == null && (response.AccountId != state.AccountId || response.DeviceId != state.DeviceId ||
                response.Branch?.Id != state.Branch.Id || response.Branch.DatabaseId != state.Branch.DatabaseId) ||
                response.Backups == null || response.Backups.Any(b => b.BranchId != state.Branch.Id ||
                b.DatabaseId != state.Branch.DatabaseId || b.Product != "mi-lavanderia-pos" || b.State != "complete"))
                throw new InvalidDataException("La respuesta de nube no corresponde a esta sucursal. No se mostrarán copias ajenas.");
            // Returned newest first by CreatedUtc.
            return response.Backups.OrderByDescending(b => b.CreatedUtc).ToList();
        }
        /// <summary>Deletes the remote confirmation.</summary>
        public async Task DeleteRemoteCopy(CloudReply account, CloudBackup backup)
        {
            var state = State();
            // The deletion needs the owner's account token, a backup of this branch and database
            // in "complete" state, and an id in "N" GUID form.
            if (state == null || account == null || string.IsNullOrEmpty(account.Token) || account.AccountId != state.AccountId ||
                backup == null || backup.BranchId != state.Branch.Id || backup.DatabaseId != state.Branch.DatabaseId ||
                backup.Product != "mi-lavanderia-pos" || backup.State != "complete" || !Guid.TryParseExact(backup.Id, "N", out _))
                throw new InvalidOperationException("Verifica la cuenta del dueño y selecciona una copia de esta misma sucursal.");
            // The DELETE request runs outside the gate; only the local state change below is
            // serialized.
            var reply = await remote.Request("backups/" + backup.Id, account.Token, null, "DELETE").ConfigureAwait(false);
            if (reply.State != "deleted") throw new InvalidOperationException("La nube no confirmó la eliminación. Actualiza la lista antes de continuar.");
            // If the deleted copy was the last confirmed one, the cloud fields are cleared. Status
            // then stops showing it, and Tick builds a fresh copy to upload. The state is read
            // again under the gate, so a running Tick and this change don't overwrite each other.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                state = State();
                if (state?.LastBackupId == backup.Id)
                { state.LastBackupId = null; state.LastCloudSha256 = null; state.LastCloudUtc = null; state.LastCloud = null; SaveDevice(state); Progress("Copia eliminada · falta confirmar un respaldo actual", 0, false); }
                else Notify();
            }
            finally { gate.Release(); }
        }
        public bool IsPrimary => primary;
        /// <summary>Local folder used for all complete `.zip` packages.</summary>
        public string CompleteBackupsDirectory { get { string custom = Config("nube.respaldo.carpeta", ""); return string.IsNullOrWhiteSpace(custom) ? Path.Combine(data, "respaldos") : custom; } }
        /// <summary>
        /// Frequent automatic packages live in an "automaticos" subfolder of the complete backups
        /// folder.
        /// </summary>
        public string FrequentBackupsDirectory => Path.Combine(CompleteBackupsDirectory, "automaticos");
        /// <summary>
        /// Held only in memory, so after a restart EnsureReportPrimary sends the proof again once.
        /// </summary>
        private string boundReportClient;
        /// <summary>Returns a principal-signed proof using the same device account as backups.</summary>
        public Func<string, string, Dalrarel.Access.Reports.SignedRequest> ReportProof { get; set; }
        /// <summary>Invoked after this computer replaces the branch's previous primary.</summary>
        public Action AfterPrimaryReplacement { get; set; }

        /// <summary>Reads the package identity within a single transaction.</summary>
        private BackupPackageManifest Manifest()
        {
            // Unlinked databases use "respaldo.local." keys and linked ones use "nube." keys.
            bool local = string.IsNullOrEmpty(BoundAccount);
            string p = local ? "respaldo.local." : "nube.";
            using (var c = factory.CreateOpenConnection()) using (var tx = c.BeginTransaction())
            {
                string Read(string key) => c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@k", new { k = key }, tx);
                // Random local ids are created once with INSERT OR IGNORE, so every local-only
                // package from this database carries the same ids.
                if (local)
                    foreach (var id in new[] { "cuenta-id", "negocio-id", "sucursal-id", "base-id" })
                        c.Execute("INSERT OR IGNORE INTO app_estado(clave,valor) VALUES(@k,@v)",
                            new { k = p + id, v = Guid.NewGuid().ToString("N") }, tx);
                var manifest = new BackupPackageManifest { LocalOnly = local, AccountId = Read(p + "cuenta-id"),
                    BusinessId = Read(p + "negocio-id"), BranchId = Read(p + "sucursal-id"),
                    DatabaseId = Read(p + "base-id") };
                // The business name comes from row id 1 of configuracion_negocio.
                manifest.Business = c.ExecuteScalar<string>("SELECT nombre FROM configuracion_negocio WHERE id=1", transaction: tx);
                // Local-only databases have no stored branch name, so "Sucursal" is used.
                manifest.Branch = Read("nube.sucursal-nombre") ?? "Sucursal";
                manifest.Version = version;
                tx.Commit();
                return manifest;
            }
        }
        /// <summary>
        /// Delegates the daily backup to the app's backup service and does nothing when app or
        /// BackupSrv is null.
        /// </summary>
        private void KeepDailyBackup() { app?.BackupSrv?.VerificarAutoDiario(); }
    }
}
