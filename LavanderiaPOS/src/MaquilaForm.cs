/*
 * Builds a two-tab window for sending customer garments to another branch and tracking those
 * shipments. The first tab lists pending items from the maquila service, filtered by text, an
 * optional all-categories switch and a type combo, and shows row checkmarks plus a running
 * consolidated summary. "Generar relación" turns the checked order-detail ids into a shipment
 * through the service. The second tab lists shipments, opens them in a detail dialog and exports
 * them to CSV. Both grids keep their model object in each row's Tag. Selection lookups, opening
 * and export read back from there rather than from the cell text.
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
    /// <summary>Tintorería / maquila: envío y recepción de prendas a otra sucursal.</summary>
    public class MaquilaForm : AppForm
    {
        /// <summary>
        /// Source of MaquilaSrv, which every load, create and export call in this form goes
        /// through; it is also passed on to the destination and shipment dialogs.
        /// </summary>
        readonly AppServices _app;
        TabControl _tabs;
        DataGridView _gridPend;
        TextBox _txtBuscar, _txtObs;
        Label _lblSel;
        ComboBox _cboDestino;
        DataGridView _gridEnv;
        CheckBox _chkAbiertas;
        Label _lblCons;
        ComboBox _cboTipo;
        CheckBox _chkTodas;
        /// <summary>
        /// Set while the code itself changes _chkTodas or _cboTipo, so their change handlers skip
        /// CargarPendientes and do not reload again in the middle of a reload.
        /// </summary>
        bool _cargando;

        public MaquilaForm(AppServices app)
        {
            _app = app;
            // The UI must exist first because all three loaders write into the grids and combos it
            // creates; CargarPendientes also reads _chkTodas, _cboTipo and _txtBuscar.
            ConstruirUI();
            CargarDestinos();
            CargarPendientes();
            CargarEnvios();
        }

        void ConstruirUI()
        {
            Text = "Tintorería / Maquila";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1100, 660);
            MinimumSize = new Size(900, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var top = Theme.Header("Tintorería / Maquila: envíos a otra sucursal");
            _tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.Fuente(10.5f), Padding = new Point(18, 8) };
            var pEnviar = new TabPage("Por enviar") { BackColor = Theme.Fondo, UseVisualStyleBackColor = false };
            var pEnvios = new TabPage("Relaciones enviadas") { BackColor = Theme.Fondo, UseVisualStyleBackColor = false };
            ConstruirPorEnviar(pEnviar);
            ConstruirEnvios(pEnvios);
            _tabs.TabPages.Add(pEnviar);
            _tabs.TabPages.Add(pEnvios);

            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10), BackColor = Theme.Fondo };
            pad.Controls.Add(_tabs);
            Controls.Add(pad);
            Controls.Add(top);
            // WinForms docks controls from the back of the z-order forward, so bringing the Fill
            // panel to the front makes it dock last and take only the space the header leaves.
            pad.BringToFront();
        }

        // ---------- Pestaña 1: por enviar ----------
        void ConstruirPorEnviar(TabPage page)
        {
            var filtros = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White, Padding = new Padding(10) };
            filtros.Controls.Add(Theme.Etiqueta("Buscar (folio, cliente o prenda):", true, 9.5f).Pos(12, 18));
            _txtBuscar = Theme.TextBox(220);
            _txtBuscar.Location = new Point(232, 13);
            // Each keystroke triggers a full reload and service query; this handler does not check
            // _cargando.
            _txtBuscar.TextChanged += (s, e) => CargarPendientes();
            filtros.Controls.Add(_txtBuscar);
            var bTodas = new Button { Text = "Marcar todas", Location = new Point(470, 12), Size = new Size(110, 30), Font = Theme.Fuente(9f) };
            bTodas.Click += (s, e) => Marcar(true);
            var bNinguna = new Button { Text = "Desmarcar", Location = new Point(586, 12), Size = new Size(100, 30), Font = Theme.Fuente(9f) };
            bNinguna.Click += (s, e) => Marcar(false);
            filtros.Controls.Add(bTodas); filtros.Controls.Add(bNinguna);
            _lblSel = new Label { Location = new Point(710, 18), AutoSize = true, Font = Theme.Fuente(10f, FontStyle.Bold), ForeColor = Theme.PrimarioOsc, Text = "0 conceptos seleccionados" };
            filtros.Controls.Add(_lblSel);
            _chkTodas = new CheckBox { Text = "Mostrar todas las categorías (edredones, lavado, productos…)", Location = new Point(12, 58), AutoSize = true, Font = Theme.Fuente(9.5f) };
            _chkTodas.CheckedChanged += (s, e) => { if (!_cargando) CargarPendientes(); };
            filtros.Controls.Add(_chkTodas);
            filtros.Controls.Add(Theme.Etiqueta("Tipo:", true, 9.5f).Pos(470, 60));
            _cboTipo = new ComboBox { Location = new Point(515, 56), Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(9.5f) };
            _cboTipo.Items.Add("(todos)");
            _cboTipo.SelectedIndex = 0;
            _cboTipo.SelectedIndexChanged += (s, e) => { if (!_cargando) CargarPendientes(); };
            filtros.Controls.Add(_cboTipo);
            _lblCons = new Label { Location = new Point(720, 60), AutoSize = true, Font = Theme.Fuente(9f), ForeColor = Theme.TextoTenue, Text = "" };
            filtros.Controls.Add(_lblCons);

            _gridPend = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_gridPend);
            // The grid is made editable only so the checkbox column can be toggled; the loop below
            // locks every other column.
            _gridPend.ReadOnly = false;
            _gridPend.Columns.Add(new DataGridViewCheckBoxColumn { Name = "chk", HeaderText = "", Width = 36, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            _gridPend.Columns.Add("folio", "Orden");
            _gridPend.Columns.Add("cliente", "Cliente");
            _gridPend.Columns.Add("categoria", "Tipo");
            _gridPend.Columns.Add("prenda", "Prenda");
            _gridPend.Columns.Add("color", "Color");
            _gridPend.Columns.Add("cant", "Cant.");
            _gridPend.Columns.Add("obs", "Observación");
            _gridPend.Columns.Add("recibida", "Recibida");
            _gridPend.Columns.Add("prometida", "Prometida");
            foreach (DataGridViewColumn c in _gridPend.Columns) if (c.Name != "chk") c.ReadOnly = true;
            _gridPend.Columns["folio"].FillWeight = 55f;
            _gridPend.Columns["cant"].FillWeight = 40f;
            _gridPend.Columns["recibida"].FillWeight = 60f;
            _gridPend.Columns["prometida"].FillWeight = 70f;
            _gridPend.Columns["categoria"].FillWeight = 75f;
            _gridPend.Columns["prenda"].FillWeight = 120f;
            _gridPend.Columns["color"].FillWeight = 60f;
            _gridPend.Columns["obs"].FillWeight = 95f;
            // Commits a checkbox edit as soon as it is clicked, so CellValueChanged, and with it
            // the counters, fires right away instead of when the cell loses focus.
            _gridPend.CurrentCellDirtyStateChanged += (s, e) => { if (_gridPend.IsCurrentCellDirty) _gridPend.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _gridPend.CellValueChanged += (s, e) => ActualizarSeleccion();
            _gridPend.CellClick += (s, e) =>
            {
                // columna de selección: un clic en cualquier parte conmuta la marca
                if (e.RowIndex >= 0 && e.ColumnIndex != _gridPend.Columns["chk"].Index)
                {
                    // A null value (never set) counts as unchecked, so the first click on another
                    // cell marks the row; clicks in the chk column itself are left to the checkbox
                    // cell's own editing.
                    var celda = _gridPend.Rows[e.RowIndex].Cells["chk"];
                    celda.Value = !(celda.Value is bool b && b);
                    _gridPend.EndEdit();
                    ActualizarSeleccion();
                }
            };

            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8), BackColor = Theme.Fondo };
            centro.Controls.Add(_gridPend);

            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 118, BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10) };
            abajo.Controls.Add(Theme.Etiqueta("Destino:", true, 9.5f).Pos(12, 16));
            _cboDestino = new ComboBox { Location = new Point(80, 12), Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10f) };
            abajo.Controls.Add(_cboDestino);
            var bDestinos = new Button { Text = "Destinos...", Location = new Point(350, 11), Size = new Size(100, 30), Font = Theme.Fuente(9f) };
            // Destinations are reloaded only when the dialog reports a change; CargarDestinos
            // keeps the current choice by Id.
            bDestinos.Click += (s, e) => { using (var f = new DestinosMaquilaForm(_app)) { f.ShowDialog(this); if (f.Cambio) CargarDestinos(); } };
            abajo.Controls.Add(bDestinos);
            abajo.Controls.Add(Theme.Etiqueta("Observaciones:", true, 9.5f).Pos(470, 16));
            _txtObs = Theme.TextBox(420);
            _txtObs.Location = new Point(585, 12);
            abajo.Controls.Add(_txtObs);
            var botones = new FlowLayoutPanel { Location = new Point(6, 58), Height = 52, Width = 1080, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, WrapContents = false, BackColor = Color.Transparent };
            botones.Controls.Add(Btn("Generar relación", Theme.Verde, Theme.VerdeHover, (s, e) => Generar(), 190));
            botones.Controls.Add(Btn("Actualizar", Theme.Primario, Theme.PrimarioOsc, (s, e) => { CargarPendientes(); CargarEnvios(); }, 140));
            botones.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close(), 140));
            abajo.Controls.Add(botones);

            page.Controls.Add(centro);
            page.Controls.Add(abajo);
            page.Controls.Add(filtros);
            // Same docking order trick as the form: the filled centre panel goes to the front so
            // the top and bottom panels keep their heights.
            centro.BringToFront();
        }

        // ---------- Pestaña 2: relaciones enviadas ----------
        void ConstruirEnvios(TabPage page)
        {
            var filtros = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White, Padding = new Padding(10) };
            // Starts checked, so the first load shows only shipments that still have items out.
            _chkAbiertas = new CheckBox { Text = "Solo relaciones abiertas (con prendas fuera)", Location = new Point(12, 16), AutoSize = true, Checked = true, Font = Theme.Fuente(9.5f) };
            _chkAbiertas.CheckedChanged += (s, e) => CargarEnvios();
            filtros.Controls.Add(_chkAbiertas);
            var bAct = new Button { Text = "Actualizar", Location = new Point(360, 12), Size = new Size(100, 30), Font = Theme.Fuente(9f) };
            bAct.Click += (s, e) => CargarEnvios();
            filtros.Controls.Add(bAct);
            filtros.Controls.Add(new Label { Text = "Doble clic en una relación para abrirla: regresos, reimpresión, WhatsApp y hoja carta.", Location = new Point(480, 18), AutoSize = true, Font = Theme.Fuente(9f), ForeColor = Theme.TextoTenue });

            _gridEnv = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_gridEnv);
            _gridEnv.Columns.Add("folio", "Relación");
            _gridEnv.Columns.Add("fecha", "Fecha");
            _gridEnv.Columns.Add("destino", "Destino");
            _gridEnv.Columns.Add("renglones", "Conceptos");
            _gridEnv.Columns.Add("regresadas", "Completos");
            _gridEnv.Columns.Add("estatus", "Estatus");
            _gridEnv.Columns.Add("usuario", "Envió");
            _gridEnv.Columns["folio"].FillWeight = 60f;
            _gridEnv.Columns["renglones"].FillWeight = 50f;
            _gridEnv.Columns["regresadas"].FillWeight = 60f;
            // Header clicks give RowIndex -1 and are ignored.
            _gridEnv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) AbrirEnvio(); };

            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8), BackColor = Theme.Fondo };
            centro.Controls.Add(_gridEnv);
            var abajo = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10), WrapContents = false };
            abajo.Controls.Add(Btn("Abrir relación", Theme.Primario, Theme.PrimarioOsc, (s, e) => AbrirEnvio(), 170));
            abajo.Controls.Add(Btn("Exportar CSV", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => ExportarCsv(), 140));
            abajo.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close(), 140));
            page.Controls.Add(centro);
            page.Controls.Add(abajo);
            page.Controls.Add(filtros);
            centro.BringToFront();
        }

        /// <summary>
        /// Shared factory for the large coloured action buttons in both bottom bars; ancho sets the
        /// width, and the height is fixed at 46.
        /// </summary>
        FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick, int ancho = 140)
        {
            var x = new FlatActionButton { Text = t, Size = new Size(ancho, 46), Margin = new Padding(6, 0, 6, 0) };
            x.SetColores(b, h);
            x.Click += onClick;
            return x;
        }

        // ---------- lógica ----------
        void CargarDestinos()
        {
            // Remembers the chosen destination by Id, since the list is rebuilt with new objects
            // and reference equality would not find it again.
            var seleccionado = (_cboDestino.SelectedItem as DestinoMaquila)?.Id;
            _cboDestino.Items.Clear();
            // Index 0 is a plain string; the `as DestinoMaquila` casts elsewhere turn it into
            // null, which means no destination. DisplayMember applies only to the DestinoMaquila
            // items.
            _cboDestino.Items.Add("(sin destino)");
            _cboDestino.DisplayMember = "Nombre";
            // If the service fails, the combo keeps the placeholder plus whatever items were added
            // before the exception.
            try { foreach (var d in _app.MaquilaSrv.Destinos()) _cboDestino.Items.Add(d); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Destinos"); }
            _cboDestino.SelectedIndex = 0;
            if (seleccionado.HasValue)
                for (int i = 1; i < _cboDestino.Items.Count; i++)
                    if (_cboDestino.Items[i] is DestinoMaquila dm && dm.Id == seleccionado) { _cboDestino.SelectedIndex = i; break; }
            // If nothing was restored and exactly one destination exists (two items counting the
            // placeholder), that destination is preselected.
            if (_cboDestino.SelectedIndex == 0 && _cboDestino.Items.Count == 2) _cboDestino.SelectedIndex = 1;
        }

        void CargarPendientes()
        {
            // Captures checked ids before the grid is cleared, so marks survive a reload for items
            // that are still pending.
            var previo = new HashSet<int>(Seleccionados());
            _gridPend.Rows.Clear();
            List<PrendaPorEnviar> lista;
            try
            {
                if (_chkTodas.Checked)
                {
                    // The two-argument call asks for every category; if it throws, the code falls
                    // back to the one-argument call, which returns only categories flagged for
                    // maquila.
                    try { lista = _app.MaquilaSrv.PorEnviar(_txtBuscar.Text, true); }
                    catch (Exception)
                    {
                        // El servidor remoto todavía es el anterior y solo conoce el filtro por indicador.
                        MessageBox.Show(this, "El servidor multicaja tiene una versión anterior y solo muestra las categorías marcadas como maquila.\n"
                            + "Actualice el servidor para poder enviar edredones, lavado o productos.", "Por enviar",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Unchecks the box under the _cargando guard; otherwise its handler would
                        // start a nested reload from inside this one.
                        _cargando = true; _chkTodas.Checked = false; _cargando = false;
                        // If this retry also throws, the outer catch shows the message and
                        // returns, leaving the grid empty.
                        lista = _app.MaquilaSrv.PorEnviar(_txtBuscar.Text);
                    }
                }
                else lista = _app.MaquilaSrv.PorEnviar(_txtBuscar.Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Por enviar"); return; }

            // filtro por tipo (sobre la lista ya consultada) y combo de tipos presentes
            _cargando = true;
            // Keeps the chosen type as text so it can be found again after the combo is rebuilt
            // from this result.
            var tipoSel = _cboTipo.SelectedItem as string ?? "(todos)";
            _cboTipo.Items.Clear();
            _cboTipo.Items.Add("(todos)");
            foreach (string t in lista.Select(p => p.Categoria ?? "").Where(t => t.Length > 0).Distinct().OrderBy(t => t))
                _cboTipo.Items.Add(t);
            // IndexOf gives -1 when the previous type is no longer present, and Math.Max turns
            // that into 0. For example, "Edredones" chosen but absent from the new list gives -1,
            // then 0, so no type filter is applied.
            _cboTipo.SelectedIndex = Math.Max(0, _cboTipo.Items.IndexOf(tipoSel));
            _cargando = false;
            // The filter runs after _cargando is cleared but on the local list, so it does not
            // trigger another reload.
            if (_cboTipo.SelectedIndex > 0) lista = lista.Where(p => (p.Categoria ?? "") == tipoSel).ToList();

            foreach (var p in lista)
            {
                // Quantity uses "0.###", so 3 shows as "3" and 2.5 as "2.5", followed by the
                // unit's display text; a missing promise date shows "-".
                int i = _gridPend.Rows.Add(
                    previo.Contains(p.OrdenDetalleId), p.OrdenFolio, p.ClienteNombre, p.Categoria, p.Descripcion,
                    p.Color ?? "", p.Cantidad.ToString("0.###") + " " + UnidadServicio.Display(p.Unidad), p.Observacion ?? "",
                    p.FechaRecepcion.ToString("dd/MM"), p.FechaPrometida == null ? "-" : p.FechaPrometida.Value.ToString("dd/MM HH:mm"));
                var row = _gridPend.Rows[i];
                row.Tag = p;
                // Items whose promised day is today or earlier get the delay background colour;
                // the time of day is ignored.
                if (p.FechaPrometida.HasValue && p.FechaPrometida.Value.Date <= DateTime.Today)
                    row.DefaultCellStyle.BackColor = Theme.FilaRetraso;
                // Items from categories not flagged for maquila, which appear only in
                // all-categories mode, have their type shown in the primary colour.
                if (!p.CategoriaMaquila) row.Cells["categoria"].Style.ForeColor = Theme.Primario;
            }
            // Called once after filling so the counters reflect the restored marks;
            // CellValueChanged also fires during Rows.Add.
            ActualizarSeleccion();
        }

        /// <summary>
        /// Returns the order-detail ids of checked rows; this is the list sent to CrearEnvio and
        /// restored after reloads.
        /// </summary>
        List<int> Seleccionados()
        {
            var ids = new List<int>();
            foreach (DataGridViewRow r in _gridPend.Rows)
                if (r.Cells["chk"].Value is bool b && b && r.Tag is PrendaPorEnviar p) ids.Add(p.OrdenDetalleId);
            return ids;
        }

        void Marcar(bool valor)
        {
            foreach (DataGridViewRow r in _gridPend.Rows) r.Cells["chk"].Value = valor;
            // Commits any checkbox still being edited so its value matches the one just set.
            _gridPend.EndEdit();
            ActualizarSeleccion();
        }

        void ActualizarSeleccion()
        {
            var lista = PrendasMarcadas();
            int n = lista.Count;
            // Counts distinct orders among checked items; for example, three items from orders 10,
            // 10 and 12 show "3 concepto(s) de 2 orden(es)".
            int ordenes = lista.Select(p => p.OrdenId).Distinct().Count();
            _lblSel.Text = n == 0 ? "0 conceptos seleccionados" : n + " concepto(s) de " + ordenes + " orden(es)";
            // The summary groups checked items by category and unit through ConsolidadoMaquila and
            // joins the parts with " · "; it is empty when nothing is checked.
            _lblCons.Text = n == 0 ? "" : ConsolidadoMaquila.Resumen(ConsolidadoMaquila.Calcular(lista, p => p.Categoria, p => p.Unidad, p => p.Cantidad), " · ");
        }

        void Generar()
        {
            var ids = Seleccionados();
            if (ids.Count == 0) { MessageBox.Show(this, "Marque las prendas que van en la relación."); return; }
            // Null when "(sin destino)" is chosen, so CrearEnvio receives a null destination Id.
            var destino = _cboDestino.SelectedItem as DestinoMaquila;
            var cons = ConsolidadoMaquila.Calcular(PrendasMarcadas(), p => p.Categoria, p => p.Unidad, p => p.Cantidad);
            if (MessageBox.Show(this,
                "Se generará una relación con " + _lblSel.Text + (destino != null ? " para " + destino.Nombre : " (sin destino)") + ":\n\n" +
                string.Join("\n", cons.Select(c => "   • " + c.Texto)) + "\n\n¿Continuar?",
                "Generar relación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            EnvioMaquila env;
            // The ids are read before the confirmation dialog is shown.
            try { env = _app.MaquilaSrv.CrearEnvio(destino?.Id, _txtObs.Text.Trim(), ids); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "No se pudo generar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Reloads after a failure because the pending list on the server may differ from
                // the one shown.
                CargarPendientes(); return;
            }
            _txtObs.Text = "";
            // Reloads before the detail dialog so the sent items leave the pending grid and the
            // new shipment appears behind the dialog.
            CargarPendientes();
            CargarEnvios();
            using (var f = new EnvioDetalleForm(_app, env, true)) f.ShowDialog(this);
            // Reloads again after the dialog closes, since actions inside it can change both
            // lists.
            CargarPendientes();
            CargarEnvios();
        }

        void CargarEnvios()
        {
            _gridEnv.Rows.Clear();
            List<EnvioMaquila> lista;
            // Reads at most 300 shipments; only open ones while _chkAbiertas is checked.
            try { lista = _app.MaquilaSrv.Envios(_chkAbiertas.Checked, null, null, 300); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Relaciones"); return; }
            foreach (var e in lista)
            {
                int i = _gridEnv.Rows.Add(e.Folio, e.FechaEnvio.ToString("dd/MM/yyyy HH:mm"), e.DestinoNombre ?? "-",
                    e.Renglones, e.RenglonesRegresados, e.Estatus.Display(), e.UsuarioNombre ?? "");
                var row = _gridEnv.Rows[i];
                row.Tag = e;
                // Enviado turns the status green, Parcial orange, and Regresado dims the whole
                // row; any other status keeps the default style.
                switch (e.Estatus)
                {
                    case EstatusEnvio.Enviado: row.Cells["estatus"].Style.ForeColor = Theme.Verde; break;
                    case EstatusEnvio.Parcial: row.Cells["estatus"].Style.ForeColor = Color.FromArgb(230, 120, 0); break;
                    case EstatusEnvio.Regresado: row.DefaultCellStyle.ForeColor = Theme.TextoTenue; break;
                }
            }
        }

        void AbrirEnvio()
        {
            // Works from the current row's Tag, so both the double-click and the button open the
            // row that has focus.
            var env = _gridEnv.CurrentRow?.Tag as EnvioMaquila;
            if (env == null) { MessageBox.Show(this, "Seleccione una relación."); return; }
            EnvioMaquila completo;
            // Loads the full shipment with its detail; if the service returns null, the summary
            // row object is used instead.
            try { completo = _app.MaquilaSrv.Obtener(env.Id) ?? env; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); return; }
            using (var f = new EnvioDetalleForm(_app, completo, false))
            {
                f.ShowDialog(this);
                // Both grids are reloaded only when the dialog reports a change.
                if (f.Cambio) { CargarEnvios(); CargarPendientes(); }
            }
        }

        void ExportarCsv()
        {
            // Exports exactly the shipments now listed, so the open-only filter and the 300 limit
            // both carry over.
            var lista = _gridEnv.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as EnvioMaquila).Where(x => x != null).ToList();
            if (lista.Count == 0) { MessageBox.Show(this, "No hay relaciones en la lista."); return; }
            using (var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Relaciones_maquila.csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // se agrega una fila por unidad a partir del detalle de cada relación.
                var rep = new ReporteResultado { Titulo = "Relaciones de maquila", Columnas = new List<ColumnaReporte>
                {
                    new ColumnaReporte("Relación", "folio"), new ColumnaReporte("Fecha", "fecha", ColTipo.FechaHora),
                    new ColumnaReporte("Destino", "destino"), new ColumnaReporte("Prendas", "renglones", ColTipo.Entero),
                    new ColumnaReporte("Unidad", "unidad"), new ColumnaReporte("Cantidad", "piezas", ColTipo.Decimal2),
                    new ColumnaReporte("Regresadas", "regresadas", ColTipo.Decimal2), new ColumnaReporte("Estatus", "estatus"),
                    new ColumnaReporte("Envió", "usuario"), new ColumnaReporte("Regreso", "regreso", ColTipo.FechaHora),
                    new ColumnaReporte("Observaciones", "obs") } };
                try
                {
                    foreach (var e in lista)
                    {
                        // One service call per shipment. Any failure stops the whole export before
                        // the file is written.
                        var det = _app.MaquilaSrv.Obtener(e.Id);
                        // One CSV row per unit in each shipment, holding its count of detail lines
                        // and summed sent and returned quantities. For example, three lines in
                        // pieces (2, 1, 4) and one in kilos (5.5) give two rows: 3 lines totalling
                        // 7, and 1 line totalling 5.5.
                        foreach (var g in det.Detalle.GroupBy(d => d.Unidad))
                            rep.Filas.Add(new object[] { e.Folio, e.FechaEnvio, e.DestinoNombre ?? "", g.Count(), UnidadServicio.Display(g.Key),
                                g.Sum(d => d.Cantidad), g.Sum(d => d.CantidadRegresada), e.Estatus.Display(), e.UsuarioNombre ?? "", e.FechaRegreso, e.Observaciones ?? "" });
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, "No se pudo consultar el detalle: " + ex.Message); return; }
                try
                {
                    // Writing is a separate step with its own error message, so a file error is
                    // reported apart from a query error.
                    ReporteExporter.ToCsv(rep, sfd.FileName);
                    MessageBox.Show(this, "Exportado a:\n" + sfd.FileName);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            }
        }

        /// <summary>
        /// Same checked-row test as Seleccionados but returns the model objects, which the summary
        /// and the confirmation text need for category, unit, quantity and order.
        /// </summary>
        List<PrendaPorEnviar> PrendasMarcadas()
        {
            var lista = new List<PrendaPorEnviar>();
            foreach (DataGridViewRow r in _gridPend.Rows)
                if (r.Cells["chk"].Value is bool b && b && r.Tag is PrendaPorEnviar p) lista.Add(p);
            return lista;
        }
    }
}
