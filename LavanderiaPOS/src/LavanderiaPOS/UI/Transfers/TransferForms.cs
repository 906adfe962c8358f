/*
 * Builds the shared parts of the transfer screens and connects them to the application services. A
 * static helper runs one asynchronous action at a time per form, using the wait cursor as a busy
 * flag. It also builds styled labels, rows, buttons and read-only grids, formats folios,
 * quantities, units, statuses and dates, and validates quantities. It keeps wrapping labels within
 * their container's width when the form is shown and resized. An adapter turns the services'
 * transfer status, permissions, catalog and configuration into plain state objects, and forwards
 * sends, drafts, receipts and returns to the transfer service, converting selections into the
 * service's item types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using WinControl = System.Windows.Forms.Control;
using WinForm = System.Windows.Forms.Form;

namespace LavanderiaPOS.UI.Transfers
{
    internal static class TransferUi
    {
        /// <summary>
        /// One action at a time on a screen (a click while another awaits is dropped; the wait cursor marks it).
        /// The messages of the service are shown as written; a failure to connect gets the screen's text.
        /// </summary>
        internal static async void Run(WinForm form, Label message, string sinConexion, Func<System.Threading.Tasks.Task> work, Action despues)
        {
            // UseWaitCursor doubles as the busy flag, so a call made while an earlier action is
            // still awaiting returns at once and the work never runs twice on the same form.
            if (form.UseWaitCursor) return;
            form.UseWaitCursor = true;
            // The previous message is cleared first so an old error is not left beside the outcome
            // of the new action.
            message.Text = "";
            // InvalidOperationException and ArgumentException carry their message to the label,
            // while every other exception shows sinConexion instead.
            try { await work(); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { message.Text = ex.Message; }
            catch (Exception) { message.Text = sinConexion; }
            finally
            {
                // Resetting the cursor in finally re-enables actions after both success and
                // failure.
                form.UseWaitCursor = false;
                // despues runs after success or failure, but is skipped if the form was closed
                // during the await, because it would touch disposed controls.
                if (!form.IsDisposed) despues();
            }
        }

        /// <summary>
        /// AutoSize with a maximum width and zero height makes long text wrap; ResponsiveRows later
        /// replaces the 1100 width with one fitted to the container.
        /// </summary>
        internal static Label Copy(string text, int size = 10, bool bold = false)
        {
            return new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(1100, 0),
                ForeColor = Theme.Texto, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 10)
            };
        }
        internal static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = Padding.Empty, Margin = new Padding(0, 0, 0, 8)
            };
        }
        /// <summary>
        /// With a flat style and visual-style colors turned off, the disabled look must be set by
        /// hand, so the EnabledChanged handler swaps the colors whenever Enabled changes.
        /// </summary>
        internal static Button Action(string text, string name, Action action, int width = 160)
        {
            Button button = new Button
            {
                Name = name, AccessibleName = text, Text = text, Width = width,
                Height = 40, Margin = new Padding(0, 0, 8, 8)
            };
            button.BackColor = Theme.Primario;
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.UseVisualStyleBackColor = false;
            button.EnabledChanged += delegate
            {
                button.BackColor = button.Enabled ? Theme.Primario : Color.FromArgb(232, 237, 244);
                button.ForeColor = button.Enabled ? Color.White : Theme.TextoTenue;
            };
            button.Click += delegate { action(); };
            return button;
        }
        /// <summary>
        /// Columns are not generated from the data source, so every visible column must be added
        /// with Column; only one full row can be selected at a time.
        /// </summary>
        internal static DataGridView Grid(string name)
        {
            DataGridView grid = new DataGridView
            {
                Name = name, AccessibleName = name, Dock = DockStyle.Fill, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AutoGenerateColumns = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false
            };
            Theme.EstilizarGrid(grid);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowTemplate.Height = 34;
            return grid;
        }
        /// <summary>
        /// DataPropertyName equals Name, so the column binds to that property. FillWeight is
        /// relative: weights 200 and 100 split the width two thirds to one third, subject to the 75
        /// px minimum.
        /// </summary>
        internal static void Column(DataGridView g, string property, string header, int weight = 100)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = property, DataPropertyName = property, HeaderText = header,
                FillWeight = weight, MinimumWidth = 75, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
        }
        /// <summary>
        /// ClientSizeChanged can fire before the form is visible, so the Visible check leaves the
        /// first fitting to Shown and later resizes refit the labels.
        /// </summary>
        internal static void Setup(WinForm form, string title, int width = 1080, int height = 720)
        {
            form.Text = title;
            form.Font = Theme.Fuente(9.5f, FontStyle.Regular);
            form.BackColor = Theme.Blanco;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = new Size(width, height);
            form.MinimumSize = new Size(800, 560);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Shown += delegate { ResponsiveRows(form); };
            form.ClientSizeChanged += delegate
            {
                if (form.Visible) ResponsiveRows(form);
            };
        }

        /// <summary>
        /// Takes at most the first 12 characters and uppercases them: "a1b2c3d4e5f6g7" gives
        /// "TR-A1B2C3D4E5F6", and null or empty gives "Sin folio".
        /// </summary>
        internal static string Folio(string id) { return string.IsNullOrEmpty(id) ? "Sin folio" : "TR-" + id.Substring(0, Math.Min(12, id.Length)).ToUpperInvariant(); }
        /// <summary>
        /// Shows up to three decimals and drops trailing zeros, using the current culture's
        /// separator: 2.500 becomes "2.5" and 3 becomes "3".
        /// </summary>
        internal static string Quantity(decimal value) { return value.ToString("0.###", CultureInfo.CurrentCulture); }
        /// <summary>
        /// "granel" in any letter case is shown as kg, and null or blank shows "Sin unidad".
        /// </summary>
        internal static string Unit(string value) { return string.Equals(value, "granel", StringComparison.OrdinalIgnoreCase) ? "kg" : string.IsNullOrWhiteSpace(value) ? "Sin unidad" : value; }
        internal static bool SameUnit(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// For example, 10 sent, 4 received and 3 reserved leaves 3. An overdrawn line yields 0
        /// rather than a negative balance.
        /// </summary>
        internal static decimal Available(TransferLine line) { return Math.Max(0M, line.Quantity - line.ReceivedQuantity - line.ReservedQuantity); }
        internal static string Status(string status)
        {
            // Null is treated as empty, and English and Spanish spellings of the same state map to
            // one label.
            switch ((status ?? "").ToLowerInvariant())
            {
                case "draft": case "borrador": return "Borrador";
                case "draft_cancelled": return "Borrador cancelado";
                case "pending": case "pending_dispatch": case "pending_send": return "Pendiente de envío";
                case "in_transit": case "dispatched": case "en_transito": return "En tránsito";
                case "partial": case "recibido_parcial": case "received_partial": case "partially_received": return "Recibido parcial";
                case "received": case "complete": case "recibido_completo": case "completed": return "Recibido completo";
                case "reserved": case "pending_sync": return "Pendiente de sincronizar";
                case "requires_review": case "reconciliation_required": return "Requiere revisión";
                // An unknown non-blank code is shown as received, and a blank one reads the same
                // as "reserved".
                default: return string.IsNullOrWhiteSpace(status) ? "Pendiente de sincronizar" : status;
            }
        }
        internal static string Date(string utc)
        {
            DateTimeOffset moment;
            // The result has no year. Null or unparseable text, such as a missing last sync, shows
            // "Sin comunicación confirmada".
            return DateTimeOffset.TryParse(utc, out moment) ? moment.LocalDateTime.ToString("dd/MM HH:mm") : "Sin comunicación confirmada";
        }
        /// <summary>
        /// Throws ArgumentException so that Run shows the text to the user; maximum is the caller's
        /// limit, such as Available for a line.
        /// </summary>
        internal static void ValidateQuantity(decimal quantity, string unit, decimal maximum)
        {
            // With maximum 3, the values 0 and 3.5 are rejected and 3 is accepted.
            if (quantity <= 0 || quantity > maximum) throw new ArgumentException("Captura una cantidad mayor que cero y menor o igual al saldo disponible.");
            // Only granel and kg accept fractions. Any other unit, null included, rejects 2.5 but
            // accepts 2.0.
            if (!string.Equals(unit, "granel", StringComparison.OrdinalIgnoreCase) && !string.Equals(unit, "kg", StringComparison.OrdinalIgnoreCase) && quantity != decimal.Truncate(quantity))
                throw new ArgumentException("Los productos por pieza requieren cantidades enteras.");
        }
        internal static bool Confirm(IWin32Window owner, string text) { return MessageBox.Show(owner, text, "Confirmar traspaso", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
        /// <summary>
        /// Each auto-size label gets a maximum width of its parent's client width minus horizontal
        /// padding minus 16, with a floor of 220: a 900-wide parent padded 20 on each side gives
        /// 844. Grids are not searched, so their cell editors are left alone.
        /// </summary>
        internal static void ResponsiveRows(WinControl parent)
        {
            foreach (WinControl child in parent.Controls)
            {
                Label label = child as Label;
                if (label != null && label.AutoSize)
                    label.MaximumSize = new Size(Math.Max(220, parent.ClientSize.Width - parent.Padding.Horizontal - 16), 0);
                if (!(child is DataGridView)) ResponsiveRows(child);
            }
        }
    }

    public sealed class TransferWorkspaceState
    {
        public bool IsPrimary { get; set; }
        public bool Linked { get; set; }
        public bool Enabled { get; set; }
        public string BlockedReason { get; set; }
        public string LastError { get; set; }
        public string LastSyncUtc { get; set; }
        public int Pending { get; set; }
        /// <summary>
        /// Defaults to 24 hours when no value is assigned.
        /// </summary>
        public int AlertHours { get; set; } = 24;
        public TransferContext Context { get; set; }
    }
    public sealed class TransferSendSelection
    {
        public int ProductId { get; set; } public decimal Quantity { get; set; }
    }
    public sealed class TransferReceiveSelection
    {
        public int LineNumber { get; set; } public int ProductId { get; set; } public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Thin adapter: each member reads from or delegates to the AppServices given at construction,
    /// which is never null.
    /// </summary>
    public sealed class TransferWorkspaceAdapter : ITransferBranchWorkspace, ITransferWorkspace, ITransferReturnWorkspace
    {
        private readonly AppServices services;
        public TransferWorkspaceAdapter(AppServices services)
        {
            this.services = services ?? throw new ArgumentNullException("services");
        }
        public TransferWorkspaceState State()
        {
            TransferStatus status = services.Traspasos.Estado;
            int alert;
            // A value that is not a number, or lies outside 1 to 168, falls back to 24, so "200"
            // and "abc" both give 24.
            if (!int.TryParse(services.OnlineConfig.Get("traspasos.alerta-horas", "24"), out alert) || alert < 1 || alert > 168) alert = 24;
            // LastSyncUtc becomes a round-trip ("o") UTC string, or null when absent, which
            // TransferUi.Date turns back into local time.
            return new TransferWorkspaceState
            {
                IsPrimary = status.IsPrimary, Linked = status.Linked, Enabled = status.Enabled,
                BlockedReason = status.BlockedReason, LastError = status.LastError,
                LastSyncUtc = status.LastSyncUtc == null ? null : status.LastSyncUtc.Value.ToUniversalTime().ToString("o"),
                Pending = status.Pending, Context = status.Context, AlertHours = alert
            };
        }
        public bool Can(string permission) { return services.Sesion.TienePermiso(permission); }
        public List<TransferDocument> List() { return services.Traspasos.Listar(); }
        public TransferDocument Detail(string id) { return services.Traspasos.GetDetalle(id); }
        /// <summary>
        /// Keeps only inventory items whose name (culture-aware, case-insensitive) or barcode
        /// (ordinal, case-insensitive) contains the search. A blank search matches every such item,
        /// and at most 200 are returned.
        /// </summary>
        public List<Servicio> Products(string search)
        {
            return services.Catalogo.ListarServicios(null, true)
                .Where(x => x.EsInventariable && (string.IsNullOrWhiteSpace(search)
                    || (x.Nombre ?? "").IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (x.CodigoBarras ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(200).ToList();
        }
        public System.Threading.Tasks.Task<List<TransferPeer>> PeersAsync() { return services.Traspasos.ListarSucursalesAsync(); }
        public System.Threading.Tasks.Task EnableAsync(CloudReply owner) { return services.Traspasos.HabilitarAsync(owner); }
        public System.Threading.Tasks.Task SyncAsync() { return services.Traspasos.SincronizarAsync(); }
        public System.Threading.Tasks.Task<List<TransferPeer>> DirectoryAsync() { return services.Traspasos.DirectorioSucursalesAsync(); }
        /// <summary>
        /// The permission is checked before the range, so a user without permission sees the
        /// permission message even for an invalid value.
        /// </summary>
        public void SetAlertHours(int hours)
        {
            if (!Can("config.cambiar")) throw new InvalidOperationException("Tu usuario no puede cambiar los avisos.");
            if (hours < 1 || hours > 168) throw new ArgumentException("Elige de 1 a 168 horas.");
            // Saves using the invariant culture, then reloads the configuration so that the next
            // State call reads the new value.
            services.OnlineConfig.Guardar("traspasos.alerta-horas", hours.ToString(CultureInfo.InvariantCulture));
            services.OnlineConfig.Recargar();
        }
        public System.Threading.Tasks.Task<TransferReply> ReturnOptionsAsync(string id) { return services.Traspasos.OpcionesDevolucionAsync(id); }
        public System.Threading.Tasks.Task<TransferDocument> ReturnAsync(string id, List<TransferReturnLine> lines, string reason, string operationId) { return services.Traspasos.DevolverAsync(id, lines, reason, operationId); }
        public System.Threading.Tasks.Task CancelDraftAsync(string id) { return services.Traspasos.CancelarBorradorAsync(id); }
        /// <summary>
        /// Produces one service item per selection, in the same order.
        /// </summary>
        private static List<TransferSendItem> Send(List<TransferSendSelection> lines) { return lines.Select(x => new TransferSendItem { ProductId = x.ProductId, Quantity = x.Quantity }).ToList(); }
        public System.Threading.Tasks.Task<TransferDocument> DispatchAsync(string branch, List<TransferSendSelection> lines, string note, string operationId) { return services.Traspasos.DespacharAsync(branch, Send(lines), note, operationId); }
        public TransferDocument SaveDraft(string branch, List<TransferSendSelection> lines, string note, string operationId) { return services.Traspasos.GuardarBorrador(branch, Send(lines), note, operationId); }
        public async System.Threading.Tasks.Task DispatchDraftAsync(string id) { await services.Traspasos.DespacharBorradorAsync(id); }
        public void CancelDraft(string id) { services.Traspasos.CancelarBorrador(id); }
        public System.Threading.Tasks.Task ReceiveAsync(string id, List<TransferReceiveSelection> lines, string note, string operationId)
        {
            // Line numbers are passed through unchanged so each quantity is matched to its line in
            // the document.
            return services.Traspasos.RecibirAsync(id, lines.Select(x => new TransferReceiveItem { LineNumber = x.LineNumber, ProductId = x.ProductId, Quantity = x.Quantity }).ToList(), note, operationId);
        }
    }
}
