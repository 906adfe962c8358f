/*
 * Builds and delivers signed sales reports from the local SQLite data of a laundry point-of-sale
 * install. The reports cover cash cuts, daily periods and weekly periods. Enrollment runs either
 * as Begin followed by Confirm, or through the shared-services plan (PrepareSharedIdentity,
 * SharedConsent, ApplyShared); both end with one settings row in informes_config that names the
 * client, branch and primary machine. Generate turns new cuts and elapsed days or weeks into JSON
 * documents queued in informes_envios. Tick then posts up to five due rows per run through the
 * transport and records each reply on its row. Every step that writes or sends first checks
 * IsPrimary against the stored settings.
 */
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using Dalrarel.Access.SharedServices;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LavanderiaPOS.Data;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Stateful per instance: an enrollment begun with Begin can only be confirmed on the same
    /// object, and Tick relies on a per-instance reentrancy flag.
    /// </summary>
    public sealed class EmailReportService
    {
        readonly SqliteConnectionFactory factory;
        readonly IReportIdentity identity;
        readonly IEmailReportTransport remote;
        readonly AppServices session;
        readonly string machine;
        readonly bool secondary;
        /// <summary>
        /// Reentrancy flag for Tick: 1 while a run is in progress and 0 otherwise, swapped with
        /// Interlocked so overlapping timer calls return at once.
        /// </summary>
        int running;
        /// <summary>
        /// Enrollment sent by Begin and kept in memory until Confirm; Confirm copies its business,
        /// branch, email and database id into the saved settings.
        /// </summary>
        Enrollment pending;
        /// <summary>
        /// Request id returned by the server for the pending enrollment; Confirm refuses any other
        /// id, so only the most recent Begin can be confirmed.
        /// </summary>
        string pendingRequestId;

        /// <summary>
        /// Set by Tick's outer catch when preparation fails, and cleared after a run that
        /// completes; per-row send errors are written to the row instead.
        /// </summary>
        public string LastBackgroundError { get; private set; }
        /// <summary>
        /// Optional hook awaited before network work in Begin, Test and Tick, and again before each
        /// row Tick sends.
        /// </summary>
        public Func<Task> EnsureCloudPrimary { get; set; }
        public Func<Task> AfterVerified { get; set; }
        public Action RetireIdentity { get; set; }

        public SignedRequest CloudProof(string owner, string database)
        {
            var s = Settings();
            if (string.IsNullOrEmpty(s.ClientId)) return null;
            if (!IsPrimary(s)) throw new InvalidOperationException("Autoriza la nube desde la principal que verificó los informes de esta sucursal.");
            return identity.Sign("cloud/bind", new CloudReportProof
            {
                OwnerId = owner,
                DatabaseId = database,
                ReportDatabaseId = s.DatabaseId,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        public void RetireForCloudTransfer()
        {
            using (var c = factory.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("DELETE FROM informes_config;" +
                    "UPDATE informes_envios SET estado='cancelado',contenido='',error='Cambio de principal: verifica el correo de nuevo' " +
                    "WHERE estado IN ('pendiente','aceptado')", transaction: tx);
                tx.Commit();
            }
            RetireIdentity?.Invoke();
        }

        public EmailReportService(SqliteConnectionFactory factory, IReportIdentity identity,
            IEmailReportTransport remote, AppServices session, string machine, bool secondary)
        {
            this.factory = factory;
            this.identity = identity;
            this.remote = remote;
            this.session = session;
            this.machine = machine;
            this.secondary = secondary;
            // Default retirement acts only when the identity is the concrete ReportIdentity;
            // callers may replace this delegate.
            RetireIdentity = () => { if (identity is ReportIdentity local) local.Retire(); };
            using (var c = factory.OpenConnection())
                c.Execute("CREATE TABLE IF NOT EXISTS informes_config (id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);" +
                    "CREATE TABLE IF NOT EXISTS informes_envios (id TEXT PRIMARY KEY, cliente TEXT NOT NULL, tipo TEXT NOT NULL, periodo TEXT NOT NULL," +
                    "contenido TEXT NOT NULL, estado TEXT NOT NULL DEFAULT 'pendiente', intentos INTEGER NOT NULL DEFAULT 0," +
                    "proximo INTEGER NOT NULL DEFAULT 0, error TEXT NOT NULL DEFAULT '');" +
                    "CREATE INDEX IF NOT EXISTS informes_pendientes ON informes_envios(cliente,estado,proximo);");
        }

        /// <summary>
        /// Convenience constructor that wires the file-backed identity, the HTTP client rooted at
        /// the cloud base URL, and the machine name and terminal flag of the app.
        /// </summary>
        public EmailReportService(AppServices app) : this(app.Factory,
            new ReportIdentity(app.Factory.DatabasePath, null),
            new EmailReportClient(AppServices.RaizNube() + "lavanderia-local-informes/api/v1/"),
            app, app.Equipo, app.EsTerminal) { }

        public static string NormalizeEmail(string value)
        {
            value = (value ?? "").Trim().ToLowerInvariant();
            if (value.Length == 0 || value.Length > 254 || value.Any(char.IsControl)) throw new ArgumentException("Escribe un correo válido.");
            try { if (new System.Net.Mail.MailAddress(value).Address != value) throw new FormatException(); }
            catch (FormatException) { throw new ArgumentException("Escribe un correo válido."); }
            return value;
        }

        public EmailReportSettings Settings()
        {
            using (var c = factory.OpenConnection())
            {
                var json = c.ExecuteScalar<string>("SELECT json FROM informes_config WHERE id=1");
                return json == null ? new EmailReportSettings() : WireJson.Decode<EmailReportSettings>(System.Text.Encoding.UTF8.GetBytes(json));
            }
        }

        public bool IsPrimary(EmailReportSettings s)
        { return !secondary && identity.Exists && s.ClientId == identity.ClientId && s.PrimaryMachine == machine; }

        void RequireAdmin()
        {
            CloudAccountValidation.RequireAdmin(session, "config.cambiar");
            session.Sesion.ExigirPermiso("config.cambiar");
            session.Sesion.ExigirPermiso("reportes.ver");
            session.Sesion.ExigirPermiso("reportes.utilidad");
        }

        static string Label(string text, string field)
        {
            text = (text ?? "").Trim();
            if (text.Length < 1 || text.Length > 100 || text.Any(char.IsControl)) throw new ArgumentException("Escribe " + field + " (máximo 100 caracteres).");
            return text;
        }

        public async Task<ReportResponse> Begin(string business, string branch, string email)
        {
            RequireAdmin();
            pending = null; pendingRequestId = null;
            if (secondary) throw new InvalidOperationException("Abre esta configuración en la computadora principal, donde están los datos locales de la sucursal.");
            if (EnsureCloudPrimary != null) await EnsureCloudPrimary();
            // The local key pair must exist before InstallationId, Modulus and Exponent are read
            // into the enrollment.
            identity.Create();
            string database;
            using (var c = factory.OpenConnection())
            {
                // The id is read back rather than taken from the new Guid, so a database id
                // already stored stays the one that is used.
                c.Execute("INSERT OR IGNORE INTO app_estado(clave,valor) VALUES('informes.base-id',@id)", new { id = Guid.NewGuid().ToString("N") });
                database = c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='informes.base-id'");
            }
            pending = new Enrollment
            {
                Business = Label(business, "el nombre del negocio"),
                Branch = Label(branch, "el nombre de la sucursal"),
                Email = NormalizeEmail(email),
                DatabaseId = database,
                InstallationId = identity.InstallationId,
                Modulus = identity.Modulus,
                Exponent = identity.Exponent,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Nonce = Guid.NewGuid().ToString("N")
            };
            // The enrollment is signed with the local identity; the request id in the reply is
            // what the emailed code will be confirmed against.
            var response = await remote.Post("enroll/start", identity.Sign("enroll/start", pending));
            pendingRequestId = response.RequestId;
            return response;
        }

        public async Task Confirm(string requestId, string code, EmailReportSettings choices)
        {
            RequireAdmin();
            // Confirm only continues the Begin of this same instance and request; a restart or a
            // second Begin means a new code has to be requested.
            if (secondary || pending == null || requestId != pendingRequestId) throw new InvalidOperationException("Solicita primero un código desde la computadora principal.");
            if (choices == null) throw new ArgumentException("Selecciona los informes que deseas recibir.");
            // Enabled is forced on before validation, so at least one of cuts, daily or weekly
            // must be selected.
            choices.Enabled = true;
            ValidateChoices(choices);
            var response = await remote.Post("enroll/confirm", identity.Sign("enroll/confirm", new Confirmation
            {
                RequestId = requestId,
                Code = (code ?? "").Trim(),
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }));
            Guid branch;
            // The server must answer for this identity's client and return a branch id in
            // 32-hex-digit "N" Guid form; anything else is rejected before the database is
            // touched.
            if (response.ClientId != identity.ClientId || !Guid.TryParseExact(response.BranchId, "N", out branch))
                throw new InvalidOperationException("La autorización no corresponde a este equipo.");
            using (var c = factory.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var existing = SettingsIn(c, tx);
                choices.ClientId = response.ClientId;
                choices.BranchId = response.BranchId;
                choices.DatabaseId = pending.DatabaseId;
                choices.Business = pending.Business;
                choices.Branch = pending.Branch;
                choices.Email = pending.Email;
                choices.PrimaryMachine = machine;
                choices.Enabled = true;
                // When client and branch are unchanged, the send cursors carry over so nothing is
                // re-sent or skipped. Otherwise they start from now: the highest existing cut,
                // yesterday, and the Monday of last week. For example, on a Wednesday Monday()
                // returns this week's Monday, minus 7 gives last Monday. Generate then adds 7 back
                // and sends that week only after it ends.
                var sameBranch = existing.ClientId == choices.ClientId && existing.BranchId == choices.BranchId;
                choices.LastCut = sameBranch ? existing.LastCut :
                    c.ExecuteScalar<int>("SELECT COALESCE(MAX(id),0) FROM caja_cortes", transaction: tx);
                choices.LastDay = sameBranch ? existing.LastDay : DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
                choices.LastWeek = sameBranch ? existing.LastWeek : Monday(DateTime.Today).AddDays(-7).ToString("yyyy-MM-dd");
                // Reports queued for the earlier destination that were never posted are cancelled
                // and their content cleared.
                c.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Configuración de destino actualizada' WHERE estado='pendiente'", transaction: tx);
                Save(c, tx, choices);
                tx.Commit();
            }
            pending = null; pendingRequestId = null;
            // Runs only after the commit, so the hook sees the new settings.
            if (AfterVerified != null) await AfterVerified();
        }

        public void SaveChoices(EmailReportSettings choices)
        {
            RequireAdmin();
            ValidateChoices(choices);
            using (var c = factory.OpenConnection()) using (var tx = c.BeginTransaction())
            {
                var s = SettingsIn(c, tx);
                if (!IsPrimary(s)) throw new InvalidOperationException("Modifica los informes desde la computadora principal que verificó el correo.");
                s.Enabled = choices.Enabled; s.Cuts = choices.Cuts; s.Daily = choices.Daily;
                s.Weekly = choices.Weekly; s.Alerts = choices.Alerts; s.Hour = choices.Hour;
                Save(c, tx, s);
                tx.Commit();
            }
        }

        static void ValidateChoices(EmailReportSettings s)
        {
            if (s == null || s.Hour < 0 || s.Hour > 23) throw new ArgumentException("Selecciona una hora entre 0 y 23.");
            if (s.Enabled && !s.Cuts && !s.Daily && !s.Weekly) throw new ArgumentException("Selecciona al menos un tipo de informe.");
        }

        static EmailReportSettings SettingsIn(System.Data.IDbConnection c, System.Data.IDbTransaction tx)
        {
            var json = c.ExecuteScalar<string>("SELECT json FROM informes_config WHERE id=1", transaction: tx);
            return json == null ? new EmailReportSettings() : WireJson.Decode<EmailReportSettings>(System.Text.Encoding.UTF8.GetBytes(json));
        }

        static void Save(System.Data.IDbConnection c, System.Data.IDbTransaction tx, EmailReportSettings s)
        {
            c.Execute("INSERT OR REPLACE INTO informes_config(id,json) VALUES(1,@json)",
                new { json = System.Text.Encoding.UTF8.GetString(WireJson.Encode(s)) }, tx);
        }

        public List<EmailReportHistory> History()
        {
            if (!session.Sesion.TienePermiso("reportes.ver") || !session.Sesion.TienePermiso("reportes.utilidad"))
                throw new InvalidOperationException("Necesitas permiso para ver reportes.");
            using (var c = factory.OpenConnection())
                return c.Query<EmailReportHistory>("SELECT id, tipo Kind, periodo Period, estado State, intentos Attempts, error LastError FROM informes_envios ORDER BY rowid DESC LIMIT 100").AsList();
        }

        public async Task Test()
        {
            RequireAdmin();
            var s = Settings();
            if (!IsPrimary(s)) throw new InvalidOperationException("Realiza la prueba desde la principal verificada.");
            if (EnsureCloudPrimary != null) await EnsureCloudPrimary();
            var doc = Empty(s, "prueba", Guid.NewGuid().ToString("N"), DateTime.Now, DateTime.Now, DateTime.Now);
            await remote.Post("reports", identity.Sign("reports", doc));
        }

        public async Task Tick(DateTime localNow)
        {
            // If another Tick is already running this call does nothing. The finally block below
            // resets the flag even when an exception escapes.
            if (Interlocked.Exchange(ref running, 1) != 0) return;
            try
            {
                var s = Settings();
                if (!s.Enabled || !IsPrimary(s)) return;
                if (EnsureCloudPrimary != null) await EnsureCloudPrimary().ConfigureAwait(false);
                // Generate commits its own transaction before any sending, so newly queued reports
                // are visible to the query below in this same run.
                Generate(localNow);
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                using (var c = factory.OpenConnection())
                {
                    // At most five rows per run, oldest first: rows waiting to be posted and
                    // accepted rows waiting for a status check, both only when their due time has
                    // passed.
                    var rows = c.Query("SELECT id,contenido,estado FROM informes_envios WHERE cliente=@client AND estado IN ('pendiente','aceptado') AND proximo<=@now ORDER BY rowid LIMIT 5",
                        new { client = s.ClientId, now }).AsList();
                    foreach (var row in rows)
                    {
                        // Settings are re-read before each row, so disabling reports, changing
                        // client or losing primary status stops the batch partway through.
                        var current = Settings();
                        if (!current.Enabled || current.ClientId != s.ClientId || !IsPrimary(current)) break;
                        string id = (string)row.id;
                        try
                        {
                            if (EnsureCloudPrimary != null) await EnsureCloudPrimary().ConfigureAwait(false);
                            ReportResponse response;
                            // A waiting row posts its stored document. An accepted row only asks
                            // the service for the status of its id.
                            if ((string)row.estado == "pendiente")
                            {
                                var doc = ReportJson.Decode<ReportDocument>(System.Text.Encoding.UTF8.GetBytes((string)row.contenido));
                                response = await remote.Post("reports", identity.Sign("reports", doc)).ConfigureAwait(false);
                            }
                            else
                            {
                                response = await remote.Post("status", identity.Sign("status", new ReportStatusRequest { Id = id, Timestamp = now })).ConfigureAwait(false);
                            }
                            if (response.ClientId != s.ClientId || response.BranchId != s.BranchId) throw new InvalidOperationException("El servicio respondió para otra sucursal.");
                            // "sent" becomes enviado, "failed" becomes rechazado, and any other
                            // reply leaves the row aceptado, to be polled again in 60 seconds.
                            // Content is cleared only once the report is sent.
                            var state = response.State == "sent" ? "enviado" : response.State == "failed" ? "rechazado" : "aceptado";
                            // The estado condition keeps a row that was cancelled meanwhile, for
                            // example by Confirm or RetireForCloudTransfer, from being
                            // overwritten.
                            c.Execute("UPDATE informes_envios SET estado=@state,intentos=intentos+1,proximo=@next,error='',contenido=CASE WHEN @state='enviado' THEN '' ELSE contenido END WHERE id=@id AND estado IN ('pendiente','aceptado')",
                                new { state, next = now + 60, id });
                        }
                        catch (Exception ex)
                        {
                            // On failure the row is retried after 120 seconds. Only a
                            // ReportRequestException marked permanent sets it to rechazado.
                            // InvalidOperationException messages are stored as they are; any other
                            // error stores a generic no-connection message.
                            c.Execute("UPDATE informes_envios SET estado=CASE WHEN @permanent THEN 'rechazado' ELSE estado END,intentos=intentos+1,proximo=@next,error=@error WHERE id=@id AND estado IN ('pendiente','aceptado')",
                                new { permanent = ex is ReportRequestException r && r.Permanent,
                                    next = now + 120, error = ex is InvalidOperationException ? ex.Message : "Sin conexión con el servicio. Se volverá a intentar.", id });
                        }
                    }
                }
                LastBackgroundError = null;
            }
            catch (Exception) { LastBackgroundError = "No fue posible preparar los informes. Revisa el historial y la configuración en la principal."; }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        /// <summary>
        /// Builds reports for everything that became due since the stored cursors and advances
        /// those cursors in one transaction. A throw anywhere, such as from the 500-session limit
        /// or a missing joined row, rolls back both the queued rows and the cursor moves.
        /// </summary>
        public void Generate(DateTime now)
        {
            using (var c = factory.OpenConnection()) using (var tx = c.BeginTransaction())
            {
                var s = SettingsIn(c, tx);
                if (!s.Enabled || !IsPrimary(s)) return;
                // Up to 50 new cuts per call, in id order. The cursor moves past each cut even
                // when cut reports are off, so turning them on later does not send old cuts.
                foreach (int id in c.Query<int>("SELECT id FROM caja_cortes WHERE id>@id ORDER BY id LIMIT 50", new { id = s.LastCut }, tx).AsList())
                {
                    if (s.Cuts) Queue(c, tx, s, Cut(c, tx, s, id, now));
                    s.LastCut = id;
                }
                var day = DateTime.ParseExact(s.LastDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // A day is due only once the send hour of the following day has passed. With Hour
                // 8, at 07:00 the last due day is two days back; at 09:00 it is yesterday.
                var finalDay = now.Hour >= s.Hour ? now.Date.AddDays(-1) : now.Date.AddDays(-2);
                // Catches up at most seven days per call, one report per day with the range from
                // midnight to the next midnight. The cursor advances whether or not daily reports
                // are enabled.
                for (int n = 0; n < 7 && day.AddDays(1) <= finalDay; n++)
                {
                    var next = day.AddDays(1);
                    if (s.Daily) Queue(c, tx, s, Period(c, tx, s, "diario", next, next.AddDays(1), now));
                    day = next; s.LastDay = next.ToString("yyyy-MM-dd");
                }
                // LastWeek holds the Monday of the last week handled, so adding 7 gives the next
                // week to report. It becomes due at the send hour on the Monday after that week
                // ends, and only one week is produced per call.
                var week = DateTime.ParseExact(s.LastWeek, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(7);
                if (week.AddDays(7).AddHours(s.Hour) <= now)
                {
                    if (s.Weekly) Queue(c, tx, s, Period(c, tx, s, "semanal", week, week.AddDays(7), now));
                    s.LastWeek = week.ToString("yyyy-MM-dd");
                }
                Save(c, tx, s);
                tx.Commit();
            }
        }

        static DateTime Monday(DateTime d)
        { return d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)); }

        static string EmailLabel(string value, int length)
        {
            var safe = new string((value ?? "").Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
            if (safe.Length == 0) return "Sin nombre";
            return safe.Length <= length ? safe : safe.Substring(0, length - 3) + "...";
        }

        static ReportDocument Empty(EmailReportSettings s, string kind, string key, DateTime from, DateTime until, DateTime now)
        {
            return new ReportDocument
            {
                Id = AccessTokens.Hash(s.BranchId + ":" + kind + ":" + key),
                BranchId = s.BranchId,
                DatabaseId = s.DatabaseId,
                Kind = kind,
                From = from.ToString("yyyy-MM-dd HH:mm:ss"),
                Until = until.ToString("yyyy-MM-dd HH:mm:ss"),
                Generated = now.ToString("yyyy-MM-dd HH:mm:ss"),
                Currency = "$"
            };
        }

        static void Queue(System.Data.IDbConnection c, System.Data.IDbTransaction tx, EmailReportSettings s, ReportDocument doc)
        {
            c.Execute("INSERT OR IGNORE INTO informes_envios(id,cliente,tipo,periodo,contenido) VALUES(@Id,@client,@Kind,@period,@json)",
                new { doc.Id, client = s.ClientId, doc.Kind, period = doc.From + " → " + doc.Until,
                    json = System.Text.Encoding.UTF8.GetString(ReportJson.Encode(doc)) }, tx);
        }

        static ReportDocument Cut(System.Data.IDbConnection c, System.Data.IDbTransaction tx, EmailReportSettings s, int id, DateTime now)
        {
            var row = c.QuerySingle("SELECT cc.*,a.equipo,a.fecha_apertura,u.nombre FROM caja_cortes cc JOIN caja_aperturas a ON a.id=cc.apertura_id JOIN usuarios u ON u.id=cc.usuario_id WHERE cc.id=@id", new { id }, tx);
            int sid = Convert.ToInt32(row.apertura_id);
            DateTime from = Convert.ToDateTime(row.fecha_apertura, CultureInfo.InvariantCulture);
            DateTime until = Convert.ToDateTime(row.fecha_cierre, CultureInfo.InvariantCulture);
            var doc = Empty(s, "corte", id.ToString(CultureInfo.InvariantCulture), from, until, now);
            var box = new BoxSummary { CutId = id, SessionId = sid, Box = EmailLabel((string)row.equipo, 100), Cashier = EmailLabel((string)row.nombre, 120), State = "cerrada",
                Opening = Convert.ToDecimal(row.fondo_inicial), Expected = Convert.ToDecimal(row.total_esperado), Counted = Convert.ToDecimal(row.efectivo_contado), Difference = Convert.ToDecimal(row.diferencia) };
            // MinValue to MaxValue removes the date filter, so the cut report counts every order,
            // payment and movement of its cash session.
            FillBox(c, tx, box, DateTime.MinValue, DateTime.MaxValue);
            doc.Boxes.Add(box);
            Totals(doc);
            return doc;
        }

        /// <summary>
        /// Invariant culture fixes the text form of the bounds passed to SQLite, where they are
        /// compared with the stored dates as strings.
        /// </summary>
        static string Date(DateTime value) { return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        static void FillBox(System.Data.IDbConnection c, System.Data.IDbTransaction tx, BoxSummary box, DateTime from, DateTime until)
        {
            var sid = box.SessionId;
            var f = Date(from);
            var u = Date(until);
            var o = c.QuerySingle("SELECT COUNT(*) n,COALESCE(SUM(total),0) total FROM ordenes WHERE apertura_caja_id=@sid AND estatus!='Cancelado' AND fecha_recepcion>=@from AND fecha_recepcion<@until", new { sid, from = f, until = u }, tx);
            box.Tickets = Convert.ToInt32(o.n);
            box.Sales = Convert.ToDecimal(o.total);
            foreach (var row in c.Query("SELECT metodo_pago,COALESCE(SUM(monto),0) total FROM (" +
                "SELECT metodo_pago,monto FROM pagos WHERE apertura_caja_id=@sid AND fecha>=@from AND fecha<@until " +
                "UNION ALL SELECT metodo_pago,monto FROM abonos WHERE apertura_caja_id=@sid AND fecha>=@from AND fecha<@until) GROUP BY metodo_pago",
                new { sid, from = f, until = u }, tx))
            {
                decimal amount = Convert.ToDecimal(row.total); string method = (string)row.metodo_pago;
                // "Efectivo", "Tarjeta" and "Transferencia" each go to their own box total; amounts
                // for any other method are not counted.
                if (method == "Efectivo") box.Cash = amount; else if (method == "Tarjeta") box.Card = amount; else if (method == "Transferencia") box.Transfer = amount;
            }
            // Cash-in and cash-out movements are summed separately by their tipo, using the same
            // half-open range.
            box.Entries = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(monto),0) FROM caja_movimientos WHERE apertura_id=@sid AND tipo='ingreso' AND fecha>=@from AND fecha<@until", new { sid, from = f, until = u }, tx);
            box.Withdrawals = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(monto),0) FROM caja_movimientos WHERE apertura_id=@sid AND tipo='egreso' AND fecha>=@from AND fecha<@until", new { sid, from = f, until = u }, tx);
        }

        static ReportDocument Period(System.Data.IDbConnection c, System.Data.IDbTransaction tx, EmailReportSettings s, string kind, DateTime from, DateTime until, DateTime now)
        {
            var doc = Empty(s, kind, from.ToString("yyyy-MM-dd"), from, until, now);
            var p = new { from = Date(from), until = Date(until) };
            foreach (var row in c.Query("SELECT a.id,a.equipo,u.nombre,a.abierta,cc.fecha_cierre FROM caja_aperturas a JOIN usuarios u ON u.id=a.usuario_id " +
                "LEFT JOIN caja_cortes cc ON cc.apertura_id=a.id WHERE (a.fecha_apertura<@until AND (cc.fecha_cierre IS NULL OR cc.fecha_cierre>=@from)) " +
                "OR EXISTS(SELECT 1 FROM pagos p WHERE p.apertura_caja_id=a.id AND p.fecha>=@from AND p.fecha<@until) " +
                "OR EXISTS(SELECT 1 FROM abonos p WHERE p.apertura_caja_id=a.id AND p.fecha>=@from AND p.fecha<@until) ORDER BY a.id", p, tx))
            {
                var box = new BoxSummary { SessionId = Convert.ToInt32(row.id), Box = EmailLabel((string)row.equipo, 100), Cashier = EmailLabel((string)row.nombre, 120),
                    State = (row.fecha_cierre == null || Convert.ToDateTime(row.fecha_cierre, CultureInfo.InvariantCulture) >= until) ? "pendiente de corte" : "cerrada" };
                FillBox(c, tx, box, from, until);
                doc.Boxes.Add(box);
            }
            // More than 500 sessions aborts the report; from Generate this rolls back the batch
            // and Tick records the background error.
            if (doc.Boxes.Count > 500) throw new InvalidOperationException("El periodo excede 500 turnos. Revisa los informes en la principal.");
            doc.Expenses = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha>=@from AND fecha<@until", p, tx);
            doc.Purchases = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total),0) FROM compras WHERE fecha>=@from AND fecha<@until", p, tx);
            // Outstanding sums the balances of all non-cancelled orders, with no date filter, so
            // it is a current figure and not one for the period.
            doc.Outstanding = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(saldo),0) FROM ordenes WHERE estatus!='Cancelado'", transaction: tx);
            doc.Discounts = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(descuento),0) FROM ordenes WHERE estatus!='Cancelado' AND fecha_recepcion>=@from AND fecha_recepcion<@until", p, tx);
            // Top five items by quantity sold in the window, ties broken by description; names are
            // sanitized to 200 characters just below.
            doc.Top = c.Query<TopProduct>("SELECT d.descripcion Name,SUM(d.cantidad) Quantity,SUM(d.importe) Sales FROM orden_detalle d JOIN ordenes o ON o.id=d.orden_id " +
                "WHERE o.estatus!='Cancelado' AND o.fecha_recepcion>=@from AND o.fecha_recepcion<@until GROUP BY d.descripcion ORDER BY SUM(d.cantidad) DESC,d.descripcion LIMIT 5", p, tx).AsList();
            foreach (var item in doc.Top) item.Name = EmailLabel(item.Name, 200);
            doc.IncludeAlerts = s.Alerts;
            // The low-stock count is only queried when alerts are on; otherwise IncludeAlerts is
            // false and LowStock stays at its default.
            if (s.Alerts) doc.LowStock = c.ExecuteScalar<int>("SELECT COUNT(*) FROM servicios WHERE activo=1 AND es_inventariable=1 AND stock<=stock_minimo", transaction: tx);
            Totals(doc);
            // Estimated profit counts only the three known payment methods minus expenses and
            // purchases. For example, 1000 cash + 500 card + 200 transfer − 300 expenses − 100
            // purchases gives 1300.
            doc.EstimatedProfit = doc.Cash + doc.Card + doc.Transfer - doc.Expenses - doc.Purchases;
            return doc;
        }

        public CloudDailySummary DailySummary(DateTime day)
        {
            using (var c = factory.OpenConnection()) using (var tx = c.BeginTransaction())
            {
                var s = SettingsIn(c, tx);
                var from = day.Date;
                var doc = Period(c, tx, s, "diario", from, from.AddDays(1), DateTime.Now);
                return new CloudDailySummary {
                    Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    GeneratedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Business = s.Business ?? session.ConfiguracionSrv.ObtenerNegocio().Nombre,
                    Branch = s.Branch ?? machine, Sales = doc.Sales, Orders = doc.Tickets,
                    Cash = doc.Cash, Card = doc.Card, Expenses = doc.Expenses,
                    Purchases = doc.Purchases, Profit = doc.EstimatedProfit,
                    Outstanding = doc.Outstanding,
                    SenderVersion = typeof(EmailReportService).Assembly.GetName().Version.ToString(3)
                };
            }
        }

        static void Totals(ReportDocument doc)
        {
            doc.Sales = doc.Boxes.Sum(b => b.Sales); doc.Tickets = doc.Boxes.Sum(b => b.Tickets);
            doc.Cash = doc.Boxes.Sum(b => b.Cash); doc.Card = doc.Boxes.Sum(b => b.Card); doc.Transfer = doc.Boxes.Sum(b => b.Transfer);
        }

        public ReportIdentityContext PrepareSharedIdentity(AccountServicesAuthorization permission)
        {
            permission?.Require(AccountAuthorizationActions.PrepareReports);
            // The null-conditional Require above does nothing for null, so a missing permission is
            // rejected by this check.
            if (permission == null) throw new InvalidOperationException("Autoriza primero esta configuración.");
            if (secondary) throw new InvalidOperationException("Configura los informes desde la computadora principal de esta sucursal.");
            identity.Create(); string database;
            using (var c = factory.CreateOpenConnection())
            {
                c.Execute("INSERT OR IGNORE INTO app_estado(clave,valor) VALUES('informes.base-id',@id)", new { id = Guid.NewGuid().ToString("N") });
                database = c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='informes.base-id'");
            }
            return new ReportIdentityContext { DatabaseId = database, InstallationId = identity.InstallationId, Modulus = identity.Modulus, Exponent = identity.Exponent };
        }

        void MatchShared(Dalrarel.Access.SharedServices.ServicesPlan plan, AccountServicesAuthorization permission)
        {
            permission?.Require(AccountAuthorizationActions.PrepareReports);
            if (permission == null || secondary || plan?.ReportIdentity == null || !identity.Exists || plan.Product != "mi-lavanderia-pos")
                throw new InvalidOperationException("La selección de informes no es válida.");
            var r = plan.ReportIdentity;
            using (var c = factory.CreateOpenConnection())
                if (r.DatabaseId != c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='informes.base-id'") || r.InstallationId != identity.InstallationId || r.Modulus != identity.Modulus || r.Exponent != identity.Exponent)
                    throw new InvalidOperationException("La identidad o sucursal cambió durante la verificación. Prepara otra autorización.");
        }

        public SignedRequest SharedConsent(Dalrarel.Access.SharedServices.ServicesPlan plan, AccountServicesAuthorization permission)
        { MatchShared(plan, permission); return identity.Sign("shared/enroll", new Dalrarel.Access.SharedServices.SharedReportConsent { SetupId = plan.SetupId, PlanHash = plan.Hash(), Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }); }

        public async Task ApplyShared(Dalrarel.Access.SharedServices.ServicesPlan plan, ReportResponse response, AccountServicesAuthorization permission)
        {
            MatchShared(plan, permission);
            Guid branchId;
            if (response == null || response.ClientId != identity.ClientId || !Guid.TryParseExact(response.BranchId, "N", out branchId))
                throw new InvalidOperationException("Los informes no confirmaron la identidad y sucursal esperadas.");
            var choices = new EmailReportSettings
            {
                Enabled = true, Cuts = plan.Cuts, Daily = plan.Daily, Weekly = plan.Weekly,
                Alerts = plan.Alerts, Hour = plan.Hour
            };
            ValidateChoices(choices);
            using (var c = factory.CreateOpenConnection()) using (var tx = c.BeginTransaction())
            {
                var existing = SettingsIn(c, tx);
                // The report recipient falls back to the plan's account email when no separate
                // recipient is given.
                var recipient = plan.ReportRecipient ?? plan.Email;
                if (!string.IsNullOrEmpty(existing.ClientId) && (existing.ClientId != response.ClientId ||
                    existing.Email != recipient || existing.DatabaseId != plan.ReportIdentity.DatabaseId || existing.BranchId != response.BranchId))
                    throw new InvalidOperationException("La configuración de informes cambió. Conserva el destinatario y la sucursal anteriores y prepara otra autorización.");
                choices.ClientId = response.ClientId; choices.BranchId = response.BranchId; choices.DatabaseId = plan.ReportIdentity.DatabaseId;
                choices.Business = plan.Business; choices.Branch = plan.Branch; choices.Email = recipient;
                choices.PrimaryMachine = machine;
                // Same cursor rule as in Confirm: cursors carry over for the same client and
                // branch and otherwise start from the current cut, yesterday and last week. Unlike
                // Confirm, queued rows are not cancelled here.
                var sameBranch = existing.ClientId == choices.ClientId && existing.BranchId == choices.BranchId;
                choices.LastCut = sameBranch ? existing.LastCut : c.ExecuteScalar<int>("SELECT COALESCE(MAX(id),0) FROM caja_cortes", transaction: tx);
                choices.LastDay = sameBranch ? existing.LastDay : DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
                choices.LastWeek = sameBranch ? existing.LastWeek : Monday(DateTime.Today).AddDays(-7).ToString("yyyy-MM-dd");
                Save(c, tx, choices); tx.Commit();
            }
            if (AfterVerified != null) await AfterVerified();
        }
    }
}
