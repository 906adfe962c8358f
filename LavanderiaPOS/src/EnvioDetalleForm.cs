/*
 * Shows one shipment of garments sent out for outside processing, one grid row per detail line
 * with sent, returned and pending quantities, and lets the user record returns, cancel the
 * shipment, view the return history or print it. The constructor builds the controls and then
 * `Mostrar` paints the header label and grid from `_envio`. Each write action calls a `MaquilaSrv`
 * method, sets `Cambio` and then calls `Recargar`, which fetches the shipment again and repaints.
 * The checkbox column is the only editable one, and `Marcadas` reads the ticked rows through each
 * row's `Tag`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Detalle de una relación de prendas enviadas a maquila: qué se envió y qué ya regresó.</summary>
    public class EnvioDetalleForm : AppForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// When true, the ticket dialog opens once the form is first shown.
        /// </summary>
        private readonly bool _recienCreada;
        /// <summary>
        /// Not readonly because `Recargar` swaps in a freshly fetched copy after every service
        /// call.
        /// </summary>
        private EnvioMaquila _envio;
        private DataGridView _grid;
        private Label _info;
        private FlatActionButton _btnMarcadas, _btnTodo, _btnCancelar;
        private ContextMenuStrip _menuCarta;
        /// <summary>
        /// Set to true after any successful write, so the opener can tell whether its own lists
        /// need refreshing.
        /// </summary>
        public bool Cambio { get; private set; }

        public EnvioDetalleForm(AppServices app, EnvioMaquila envio, bool recienCreada = false)
        {
            _app = app;
            _envio = envio;
            _recienCreada = recienCreada;
            ConstruirUI();
            Mostrar();
            // Hooking `Shown` instead of calling directly makes the ticket dialog open over an
            // already visible form.
            if (_recienCreada) Shown += (s, e) => EnviarTicket(this, _app, _envio);  // recién creada: ticket para el receptor
        }

        /// <summary>Imprime / WhatsApp la relación de una maquila.</summary>
        public static void EnviarTicket(IWin32Window owner, AppServices app, EnvioMaquila envio)
        {
            // Any failure while reading settings, rendering or sending is shown as a message box
            // with the exception text and is not rethrown.
            try
            {
                ConfiguracionTicket t = app.ConfiguracionSrv.ObtenerTicket();
                ConfiguracionNegocio negocio = app.ConfiguracionSrv.ObtenerNegocio();
                LavanderiaPOS.Services.Tickets.TicketDocument doc = new LavanderiaPOS.Services.Tickets.TicketRenderer().RelacionMaquila(envio, negocio, t);
                // An `Orden` is built only to carry the folio, contact name, phone and date into
                // `EnviarTicketForm.Procesar`; `ClienteId` is 0 and the name falls back to
                // "Maquila" when there is no destination.
                Orden dummy = new Orden { Folio = envio.Folio, ClienteId = 0, ClienteNombre = envio.DestinoNombre ?? "Maquila", ClienteTelefono = envio.DestinoTelefono, FechaRecepcion = envio.FechaEnvio };
                // The braces are literal text, not C# interpolation, since the string has no `$`
                // prefix; with 12 lines and destination "Taller" the text ends ": 12 prenda(s)
                // para Taller."
                string msg = "Relación de envío *{folio}* de *{negocio}*: " + envio.Renglones + " prenda(s)" + (string.IsNullOrEmpty(envio.DestinoNombre) ? "" : " para " + envio.DestinoNombre) + ".";
                string linea = (envio.DestinoNombre ?? "Sin destino") + "   ·   " + envio.Renglones + " prenda(s)   ·   " + envio.FechaEnvio.ToString("dd/MM/yyyy HH:mm");
                EnviarTicketForm.Procesar(owner, app, doc, dummy, true, msg, linea);
            }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Relación"); }
        }

        private void ConstruirUI()
        {
            Text = "Relación " + _envio.Folio;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1000, 620);
            MinimumSize = new System.Drawing.Size(820, 500);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            Panel hdr = Theme.Header("Relación de envío " + _envio.Folio);
            Controls.Add(hdr);

            _info = new Label { Dock = DockStyle.Top, Height = 84, BackColor = Color.White, Padding = new System.Windows.Forms.Padding(14, 6, 14, 0), Font = Theme.Fuente(9.5f) };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            // The grid is made editable here, and then every column except `chk` is locked below,
            // so only the checkbox can change.
            _grid.ReadOnly = false;
            DataGridViewCheckBoxColumn chk = new DataGridViewCheckBoxColumn { Name = "chk", HeaderText = "", Width = 36, AutoSizeMode = DataGridViewAutoSizeColumnMode.None };
            _grid.Columns.Add(chk);
            _grid.Columns.Add("orden", "Orden");
            _grid.Columns.Add("cliente", "Cliente");
            _grid.Columns.Add("tipo", "Tipo");
            _grid.Columns.Add("prenda", "Prenda");
            _grid.Columns.Add("color", "Color");
            _grid.Columns.Add("cant", "Enviadas");
            _grid.Columns.Add("reg", "Recibidas");
            _grid.Columns.Add("pend", "Pendientes");
            _grid.Columns.Add("obs", "Observación");
            _grid.Columns.Add("prometida", "Prometida");
            _grid.Columns.Add("estado", "Estado");
            foreach (DataGridViewColumn c in _grid.Columns) if (c.Name != "chk") c.ReadOnly = true;
            _grid.Columns["orden"].FillWeight = 55; _grid.Columns["cant"].FillWeight = 45; _grid.Columns["reg"].FillWeight = 45; _grid.Columns["pend"].FillWeight = 45;
            _grid.Columns["prometida"].FillWeight = 65; _grid.Columns["estado"].FillWeight = 70; _grid.Columns["tipo"].FillWeight = 75; _grid.Columns["color"].FillWeight = 60;
            _grid.Columns["prenda"].FillWeight = 120; _grid.Columns["obs"].FillWeight = 100;

            // Commits a checkbox tick as soon as it is clicked, so `Value` holds the new state
            // without the user leaving the cell; otherwise `Marcadas` could read the old value.
            _grid.CurrentCellDirtyStateChanged += (s, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Clicking any other cell in a row flips that row's checkbox. The header row (index
            // -1) and column 0 are skipped because the checkbox column edits itself. A null value
            // counts as unticked, and locked rows are ignored.
            _grid.CellClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex != 0) { DataGridViewCell cel = _grid.Rows[e.RowIndex].Cells["chk"]; if (!cel.ReadOnly) { cel.Value = !(cel.Value is bool b && b); _grid.EndEdit(); } } };

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(10), BackColor = Theme.Fondo };
            body.Controls.Add(_grid);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 124, BackColor = Color.FromArgb(236, 239, 241), Padding = new System.Windows.Forms.Padding(10), WrapContents = true, AutoScroll = true };
            _btnMarcadas = Btn("Registrar\nentrada", Theme.Verde, Theme.VerdeHover, (s, e) => RegresarMarcadas());
            _btnTodo = Btn("Regresó todo", Theme.Verde, Theme.VerdeHover, (s, e) => RegresarTodo());
            bar.Controls.Add(_btnMarcadas);
            bar.Controls.Add(_btnTodo);
            bar.Controls.Add(Btn("Historial de\nentradas", Theme.Primario, Theme.PrimarioOsc, (s, e) => MostrarHistorial()));
            bar.Controls.Add(Btn("Ticket /\nWhatsApp", EnviarTicketForm.VerdeWhatsApp, EnviarTicketForm.VerdeWhatsAppHover, (s, e) => EnviarTicket(this, _app, _envio)));
            bar.Controls.Add(Btn("Hoja carta", Theme.Primario, Theme.PrimarioOsc, HojaCarta));
            _btnCancelar = Btn("Cancelar\nrelación", Theme.Rojo, Theme.RojoHover, (s, e) => Cancelar());
            bar.Controls.Add(_btnCancelar);
            bar.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));

            // Docking is laid out from the last control in the collection to the first. Re-adding
            // `hdr` puts the header at the very top with `_info` under it and `bar` at the bottom,
            // and bringing `body` to the front makes its Fill take only the space left over.
            Controls.Add(body);
            Controls.Add(bar);
            Controls.Add(_info);
            Controls.Add(hdr);
            body.BringToFront();
        }

        /// <summary>
        /// Builds a 150×48 action button; a `\n` in the text gives a two-line label.
        /// </summary>
        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            FlatActionButton x = new FlatActionButton { Text = t, Size = new Size(150, 48), Margin = new System.Windows.Forms.Padding(6, 0, 6, 0), Font = Theme.Fuente(9.5f, FontStyle.Bold) };
            x.SetColores(b, h);
            x.Click += onClick;
            return x;
        }

        /// <summary>
        /// Rebuilds the label and every grid row from `_envio`, so any ticks are cleared on each
        /// repaint.
        /// </summary>
        private void Mostrar()
        {
            EnvioMaquila e = _envio;
            // The return date is added in parentheses only when `FechaRegreso` has a value.
            _info.Text = "Fecha: " + e.FechaEnvio.ToString("dd/MM/yyyy HH:mm") + "     Destino: " + (e.DestinoNombre ?? "(sin destino)")
                + "     Envió: " + e.UsuarioNombre + "     Estatus: " + e.Estatus.Display()
                + (e.FechaRegreso.HasValue ? " (" + e.FechaRegreso.Value.ToString("dd/MM/yyyy HH:mm") + ")" : "")
                + "\nConsolidado: " + ConsolidadoMaquila.Resumen(e.Consolidado(), " · ")
                + (string.IsNullOrWhiteSpace(e.Observaciones) ? "" : "\nObservaciones: " + e.Observaciones);

            _grid.Rows.Clear();
            foreach (EnvioMaquilaDetalle d in e.Detalle)
            {
                // Values follow the column order, starting with an unticked box. With "0.###", 2.5
                // shows as "2.5" and 3 as "3". The state is chosen as follows: a fully returned
                // line is "Completo" even in a cancelled shipment; otherwise a cancelled shipment
                // gives "Cancelada"; otherwise any returned quantity gives "Parcial"; otherwise
                // "Fuera".
                int i = _grid.Rows.Add(false, d.OrdenFolio, d.ClienteNombre, d.Categoria ?? "", d.Descripcion, d.Color ?? "", d.Cantidad.ToString("0.###") + " " + d.Unidad.Display(),
                    d.CantidadRegresada.ToString("0.###"), d.CantidadPendiente.ToString("0.###"), d.Observacion ?? "", d.FechaPrometida.HasValue ? d.FechaPrometida.Value.ToString("dd/MM HH:mm") : "-",
                    d.Regresado ? "Completo" : e.Estatus == EstatusEnvio.Cancelado ? "Cancelada" : d.CantidadRegresada > 0 ? "Parcial" : "Fuera");
                DataGridViewRow row = _grid.Rows[i];
                // The detail object rides on the row so `Marcadas` can read its `Id` directly.
                row.Tag = d;
                row.Cells["estado"].ToolTipText = d.FechaRegreso.HasValue ? "Último regreso: " + d.FechaRegreso.Value.ToString("dd/MM/yyyy HH:mm") : "Sin entradas registradas";
                // A row can be ticked only while its line is not fully returned and the shipment
                // status is still open.
                bool editable = !d.Regresado && e.Estatus.Abierto();
                row.Cells["chk"].ReadOnly = !editable;
                if (!editable) row.DefaultCellStyle.ForeColor = Theme.TextoTenue;
                else row.Cells["estado"].Style.ForeColor = Color.FromArgb(230, 120, 0);
            }
            bool pendientes = e.Estatus.Abierto();
            _btnMarcadas.Enabled = pendientes; _btnTodo.Enabled = pendientes;
            // Cancelling is allowed only while the shipment is open and no line has any return
            // recorded.
            _btnCancelar.Enabled = pendientes && !e.Detalle.Any(d => d.CantidadRegresada > 0 || d.Regresado);
        }

        private void Recargar()
        {
            // If the fetch throws or returns null, the current copy is kept without a message and
            // is still repainted.
            try { _envio = _app.MaquilaSrv.Obtener(_envio.Id) ?? _envio; } catch { }
            Mostrar();
        }

        /// <summary>
        /// Returns the detail ids of ticked rows, or an empty list when nothing is ticked.
        /// </summary>
        private List<int> Marcadas()
        {
            List<int> ids = new List<int>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Cells["chk"].Value is bool b && b && row.Tag is EnvioMaquilaDetalle d)
                    ids.Add(d.Id);
            }
            return ids;
        }
        private void RegresarMarcadas()
        {
            List<int> ids = Marcadas();
            List<EnvioMaquilaDetalle> pendientes = _envio.Detalle.Where(d => d.CantidadPendiente > 0 && (ids.Count == 0 || ids.Contains(d.Id))).ToList();
            if (pendientes.Count == 0) { MessageBox.Show(this, "No hay cantidades pendientes."); return; }
            using (RegresoCantidadForm dlg = new RegresoCantidadForm(pendientes))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The quantities captured in the dialog go to the service in one call for this
                    // shipment.
                    _app.MaquilaSrv.RegistrarCantidades(_envio.Id, dlg.Resultado);
                    Cambio = true;
                    Recargar();
                    MessageBox.Show(this, "Entrada registrada. Las cantidades restantes siguen pendientes.", "Maquila");
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message + "\nActualice la relación antes de volver a capturar. En multicaja, servidor y terminales deben usar 1.5.3 o posterior.", "No se pudo registrar"); Recargar(); }
            }
        }

        /// <summary>Muestra cada entrada realizada con fecha, hora, cantidad y usuario.</summary>
        private void MostrarHistorial()
        {
            try
            {
                List<MovimientoRegresoMaquila> movimientos = _app.MaquilaSrv.HistorialRegresos(_envio.Id);
                using (AppFormHistorial frm = new AppFormHistorial())
                {
                    foreach (MovimientoRegresoMaquila m in movimientos)
                        frm.Grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm:ss"), m.Descripcion, m.Cantidad.ToString("0.###"), m.Unidad.Display(), m.Usuario);
                    foreach (EnvioMaquilaDetalle d in _envio.Detalle)
                    {
                        // This is the returned quantity not explained by recorded movements. For
                        // example, 10 returned minus movements totalling 6 leaves 4, listed as one
                        // undated row. Zero or negative differences are not shown.
                        decimal legado = d.CantidadRegresada - movimientos.Where(m => m.DetalleId == d.Id).Sum(m => m.Cantidad);
                        if (legado > 0) frm.Grid.Rows.Add("Sin historial detallado", d.Descripcion, legado.ToString("0.###"), d.Unidad.Display(), "Sin detalle de cada entrada");
                    }
                    frm.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Historial de entradas"); }
        }

        /// <summary>
        /// A plain list dialog; `Grid` is public so `MostrarHistorial` can fill it before showing
        /// it.
        /// </summary>
        private sealed class AppFormHistorial : AppForm
        {
            public readonly DataGridView Grid = new DataGridView { Dock = DockStyle.Fill };
            public AppFormHistorial()
            {
                Text = "Historial de entradas de maquila"; Size = new System.Drawing.Size(800, 450); StartPosition = FormStartPosition.CenterParent;
                Theme.EstilizarGrid(Grid);
                foreach (string c in new[] { "Fecha", "Prenda", "Cantidad", "Unidad", "Usuario" }) Grid.Columns.Add(c, c);
                Controls.Add(Grid);
            }
        }

        private void RegresarTodo()
        {
            if (MessageBox.Show(this, "¿Registrar el regreso de TODAS las prendas pendientes de la relación " + _envio.Folio + "?", "Regreso de maquila", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Runs only after confirmation, and passes null instead of an id list to
            // `MarcarRegreso`.
            Regresar(null);
        }

        private void Regresar(List<int> ids)
        {
            try
            {
                // `n` is the count returned by the service. The "complete" note reads `_envio`
                // after `Recargar`, so it reflects the refreshed status and must come after the
                // reload.
                int n = _app.MaquilaSrv.MarcarRegreso(_envio.Id, ids);
                Cambio = true;
                Recargar();
                MessageBox.Show(this, n + " prenda(s) marcadas como regresadas." + (_envio.Estatus == EstatusEnvio.Regresado ? "\nLa relación quedó completa." : ""), "Regreso de maquila");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo registrar"); Recargar(); }
        }

        private void Cancelar()
        {
            // The default button is No (`Button2`), so pressing Enter does not cancel the
            // shipment.
            if (MessageBox.Show(this, "¿Cancelar la relación " + _envio.Folio + "?\n\nLas prendas volverán a la lista \"Por enviar\".",
                "Cancelar relación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                // If there is no current user, the reason ends right after "Cancelada por", since
                // concatenating null adds nothing.
                _app.MaquilaSrv.Cancelar(_envio.Id, "Cancelada por " + _app.UsuarioActual?.Nombre);
                Cambio = true;
                Recargar();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo cancelar"); Recargar(); }
        }

        private void HojaCarta(object sender, EventArgs e)
        {
            // The menu is rebuilt on each click, replacing the previous one, and the business
            // settings are read once when it opens.
            _menuCarta?.Dispose();
            ContextMenuStrip menu = _menuCarta = new ContextMenuStrip();
            ConfiguracionNegocio neg = _app.ConfiguracionSrv.ObtenerNegocio();
            // The handlers read the `_envio` field when clicked, so they use whatever copy the
            // last `Recargar` left.
            menu.Items.Add("Imprimir hoja carta...", null, (s, a) => RelacionCartaPrinter.Imprimir(this, _envio, neg));
            menu.Items.Add("Guardar como PDF...", null, (s, a) => RelacionCartaPrinter.ExportarPdf(this, _envio, neg));
            // The menu opens at the mouse position rather than under the button.
            menu.Show(Cursor.Position);
        }
    }
}
