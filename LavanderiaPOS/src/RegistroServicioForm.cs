/*
 * Runs the order-intake screen of the point of sale, with client and delivery details at the top,
 * a tile catalog in the middle and the running bill on the right. The catalog first shows
 * categories; clicking one swaps the tiles for that category's services. Clicking a service opens
 * AgregarServicioForm, and its result goes into the shared _detalle list. A barcode scan takes the
 * same path, or adds one unit directly. RefrescarDetalle rebuilds the grid and total from _detalle
 * after every change, and each row's Tag points back to its line. Finalizar packs everything into
 * an Orden for CobroForm, and this form closes with OK only when that dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    public class RegistroServicioForm : AppForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// Stays null until SeleccionarCliente confirms a client, and Finalizar refuses to continue
        /// while it is null.
        /// </summary>
        private Cliente _cliente;
        private TextBox _txtCliente;
        private DateTimePicker _fecha;
        private CheckBox _chkDomicilio;
        private TextBox _txtObs;
        private FlowLayoutPanel _catalogo;
        private Label _lblCatalogo;
        private Label _lblCantidadCatalogo;
        private Button _btnSubirCatalogo;
        private Button _btnBajarCatalogo;
        /// <summary>
        /// Ensures at most one deferred refresh of the catalog arrows is queued at a time;
        /// ProgramarNavegacionCatalogo sets it and the queued action clears it.
        /// </summary>
        private bool _actualizacionCatalogoPendiente;
        private Button _btnVolver;
        private TextBox _txtScan;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Bill lines in display order; the same instances are stored in the grid rows' Tag, so
        /// Resaltar and QuitarSeleccion locate a line by identity rather than by value.
        /// </summary>
        private readonly List<OrdenDetalle> _detalle = new List<OrdenDetalle>();

        /// <summary>
        /// The controls must exist before MostrarCategorias writes to the tile panel, labels and
        /// back button; focusing the scan box on Shown lets a barcode reader type without a click.
        /// </summary>
        public RegistroServicioForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            MostrarCategorias();
            Shown += delegate { if (_txtScan.CanFocus) _txtScan.Focus(); };
        }

        private void ConstruirUI()
        {
            Text = "Recibir — Registrar servicios";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1120, 720);
            MinimumSize = new Size(900, 600);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            // ── Encabezado teal con nombre de la acción ─────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Primario };
            header.Controls.Add(new Label
            {
                Text = "   Recibir — Registrar servicios o productos",
                Dock = DockStyle.Fill, ForeColor = Color.White, Font = Theme.Fuente(14, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
            });

            // ── Encabezado de venta: cliente, fecha y observaciones ─────────
            var top = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.White, Padding = new Padding(16, 10, 16, 10) };
            var lblC = Theme.Etiqueta("Cliente", true, 9.5f); lblC.Location = new Point(16, 8);
            // Read-only, so the client can only change through the search dialog, which also keeps
            // _cliente in step with the text.
            _txtCliente = Theme.TextBox(300); _txtCliente.Location = new Point(16, 32); _txtCliente.ReadOnly = true; _txtCliente.Text = "(sin cliente)";
            var btnCli = new FlatActionButton { Text = "Buscar / Nuevo", Size = new Size(140, 30), Location = new Point(324, 31) };
            btnCli.SetColores(Theme.Primario, Theme.PrimarioOsc); btnCli.Click += delegate { SeleccionarCliente(); };

            var lblF = Theme.Etiqueta("Fecha de entrega", true, 9.5f); lblF.Location = new Point(500, 8);
            _fecha = new DateTimePicker { Location = new Point(500, 32), Width = 210, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Font = Theme.Fuente(10f) };
            // Defaults to the same time of day one day ahead, e.g. received at 10:30 means
            // delivery tomorrow at 10:30.
            _fecha.Value = DateTime.Now.AddDays(1);
            _chkDomicilio = new CheckBox { Text = "Entrega a domicilio", Location = new Point(500, 66), AutoSize = true, Font = Theme.Fuente(9.5f) };

            var lblO = Theme.Etiqueta("Observaciones", true, 9.5f); lblO.Location = new Point(730, 8);
            _txtObs = new TextBox { Location = new Point(730, 32), Width = 330, Font = Theme.Fuente(9.5f), BorderStyle = BorderStyle.FixedSingle };

            var lblScan = Theme.Etiqueta("Escanear producto:", true, 9.5f); lblScan.Location = new Point(16, 74);
            _txtScan = new TextBox { Location = new Point(150, 70), Width = 220, Font = Theme.Fuente(11f), BorderStyle = BorderStyle.FixedSingle };
            // SuppressKeyPress keeps the Enter from being processed further by the text box once
            // the scan has been handled.
            _txtScan.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; EscanearProducto(); } };

            top.Controls.AddRange(new Control[] { lblC, _txtCliente, btnCli, lblF, _fecha, _chkDomicilio, lblO, _txtObs, lblScan, _txtScan });

            // ── Panel de cuenta (derecha) ───────────────────────────────────
            var derecha = new Panel { Dock = DockStyle.Right, Width = 400, BackColor = Theme.Fondo, Padding = new Padding(10) };
            var lblCuenta = new Label { Text = "CUENTA", Dock = DockStyle.Top, Height = 30, ForeColor = Theme.PrimarioOsc, Font = Theme.Fuente(12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("desc", "Descripción");
            _grid.Columns.Add("cant", "Cant");
            _grid.Columns.Add("importe", "Importe");
            _grid.Columns["cant"].FillWeight = 28;
            _grid.Columns["importe"].FillWeight = 42;

            var pTotal = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            _lblTotal = new Label { Text = "TOTAL  $0.00", Dock = DockStyle.Fill, Font = Theme.Fuente(20, FontStyle.Bold), ForeColor = Theme.Verde, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 14, 0) };
            pTotal.Controls.Add(_lblTotal);

            var pBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            var btnFin = new FlatActionButton { Text = "Finalizar venta", Size = new Size(170, 48) };
            btnFin.SetColores(Theme.Verde, Theme.VerdeHover); btnFin.Click += delegate { Finalizar(); };
            var btnDel = new FlatActionButton { Text = "Quitar", Size = new Size(96, 48) };
            btnDel.SetColores(Theme.Rojo, Theme.RojoHover); btnDel.Click += delegate { QuitarSeleccion(); };
            var btnSalir = new FlatActionButton { Text = "Salir", Size = new Size(84, 48) };
            btnSalir.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139)); btnSalir.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            pBtns.Controls.Add(btnFin); pBtns.Controls.Add(btnDel); pBtns.Controls.Add(btnSalir);

            // Docking is resolved from the last added control backwards: the CUENTA label takes
            // the top, pBtns the bottom, pTotal sits just above pBtns, and the grid, added first,
            // fills what remains.
            derecha.Controls.Add(_grid);
            derecha.Controls.Add(pTotal);
            derecha.Controls.Add(pBtns);
            derecha.Controls.Add(lblCuenta);

            // ── Catálogo (centro) ───────────────────────────────────────────
            var centro = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Fondo, Padding = new Padding(14, 10, 8, 10) };
            var barraCat = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.Fondo };
            // Hidden in the category view and shown in a service view, where it returns to the
            // categories.
            _btnVolver = new FlatActionButton { Text = "‹ Categorías", Size = new Size(130, 32), Location = new Point(0, 2), Visible = false };
            ((FlatActionButton)_btnVolver).SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            _btnVolver.Click += delegate { MostrarCategorias(); };
            _lblCatalogo = new Label { Text = "Selecciona una categoría", Location = new Point(140, 6), AutoSize = true, Font = Theme.Fuente(13, FontStyle.Bold), ForeColor = Theme.PrimarioOsc };
            barraCat.Controls.Add(_btnVolver);
            barraCat.Controls.Add(_lblCatalogo);

            var barraInferior = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Theme.Fondo };
            _lblCantidadCatalogo = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = Theme.Fuente(9f), ForeColor = Theme.Texto, AccessibleName = "Cantidad de elementos del catálogo" };
            var pagination = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 176, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
            _btnSubirCatalogo = new Button { Text = "↑ Subir", Size = new Size(80, 30), Margin = new Padding(4, 0, 4, 0), Font = Theme.Fuente(9f), UseVisualStyleBackColor = true, AccessibleName = "Subir una página del catálogo", Enabled = false };
            _btnBajarCatalogo = new Button { Text = "↓ Bajar", Size = new Size(80, 30), Margin = new Padding(4, 0, 4, 0), Font = Theme.Fuente(9f), UseVisualStyleBackColor = true, AccessibleName = "Bajar una página del catálogo", Enabled = false };
            _btnSubirCatalogo.Click += delegate { DesplazarCatalogo(-1); };
            _btnBajarCatalogo.Click += delegate { DesplazarCatalogo(1); };
            pagination.Controls.Add(_btnSubirCatalogo);
            pagination.Controls.Add(_btnBajarCatalogo);
            barraInferior.Controls.Add(_lblCantidadCatalogo);
            barraInferior.Controls.Add(pagination);

            _catalogo = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Fondo };
            // The scroll range can change on scrolling, layout, resize, wheel and handle creation,
            // so each of these re-evaluates whether the up and down buttons can be used.
            _catalogo.Scroll += delegate { ProgramarNavegacionCatalogo(); };
            _catalogo.Layout += delegate { ProgramarNavegacionCatalogo(); };
            _catalogo.SizeChanged += delegate { ProgramarNavegacionCatalogo(); };
            _catalogo.MouseWheel += delegate { ProgramarNavegacionCatalogo(); };
            _catalogo.HandleCreated += delegate { ProgramarNavegacionCatalogo(); };
            centro.Controls.Add(_catalogo);
            centro.Controls.Add(barraInferior);
            centro.Controls.Add(barraCat);

            // Orden: Fill primero, luego los laterales, encabezados al final.
            Controls.Add(centro);
            Controls.Add(derecha);
            Controls.Add(top);
            Controls.Add(header);
        }

        // ── Catálogo en mosaicos ────────────────────────────────────────────
        private void MostrarCategorias()
        {
            var cats = _app.CatalogoSrv.Categorias(true);
            _btnVolver.Visible = false;
            _lblCatalogo.Text = "Selecciona una categoría";
            _catalogo.SuspendLayout();
            // The scroll is reset before the rebuild and again after ResumeLayout, because laying
            // out the new tiles can move it.
            _catalogo.AutoScrollPosition = Point.Empty;
            while (_catalogo.Controls.Count > 0) _catalogo.Controls[0].Dispose();
            foreach (var c in cats)
            {
                // An empty or unreadable category colour falls back to Theme.Primario; the
                // resulting colour is also handed down to that category's service tiles.
                var color = ParseColor(c.Color);
                var t = new CatalogTile { Relleno = true, Color = color, Titulo = c.Nombre };
                var cat = c;
                t.Click += delegate { MostrarServicios(cat.Id, cat.Nombre, color); };
                _catalogo.Controls.Add(t);
            }
            // Singular or plural label, e.g. 1 gives "1 categoría" and 3 give "3 categorías".
            _lblCantidadCatalogo.Text = cats.Count + (cats.Count == 1 ? " categoría" : " categorías");
            _catalogo.ResumeLayout(true);
            _catalogo.AutoScrollPosition = Point.Empty;
            // Sets the arrows right away; the deferred check from the Layout event runs later with
            // the final scroll range.
            ActualizarNavegacionCatalogo();
        }

        private void MostrarServicios(int categoriaId, string categoriaNombre, Color color)
        {
            var servs = _app.CatalogoSrv.Servicios(categoriaId);
            _btnVolver.Visible = true;
            _lblCatalogo.Text = categoriaNombre;
            _catalogo.SuspendLayout();
            _catalogo.AutoScrollPosition = Point.Empty;
            while (_catalogo.Controls.Count > 0) _catalogo.Controls[0].Dispose();
            foreach (var s in servs)
            {
                // With a dot as the decimal separator, a price of 35.5 shows as "$35.50".
                var t = new CatalogTile { Relleno = false, Color = color, Titulo = s.Nombre, Precio = s.Precio.ToString("$0.00") };
                var serv = s;
                t.Click += delegate { AgregarServicio(serv); };
                _catalogo.Controls.Add(t);
            }
            // The placeholder appears only when the category has no services, while the counter
            // below still reads "0 conceptos".
            if (_catalogo.Controls.Count == 0)
                _catalogo.Controls.Add(new Label { Text = "Esta categoría no tiene productos.", AutoSize = true, ForeColor = Theme.TextoTenue, Margin = new Padding(8) });
            _lblCantidadCatalogo.Text = servs.Count + (servs.Count == 1 ? " concepto" : " conceptos");
            _catalogo.ResumeLayout(true);
            _catalogo.AutoScrollPosition = Point.Empty;
            ActualizarNavegacionCatalogo();
        }

        /// <summary>
        /// Returns the largest reachable scroll offset, Maximum minus LargeChange plus one; e.g.
        /// Maximum 999 and LargeChange 400 give 600. Without a vertical bar it returns 0, which
        /// disables both arrows.
        /// </summary>
        private int LimiteDesplazamientoCatalogo()
        {
            if (!_catalogo.VerticalScroll.Visible) return 0;
            return Math.Max(0, _catalogo.VerticalScroll.Maximum - _catalogo.VerticalScroll.LargeChange + 1);
        }

        private void DesplazarCatalogo(int direccion)
        {
            // AutoScrollPosition reads back negative offsets but is set with positive ones, so
            // both the Y here and the X on the setter line are negated.
            int posicion = -_catalogo.AutoScrollPosition.Y;
            // One page per click is the visible height; the minimum of 1 keeps the step from being
            // zero when the panel has no height.
            int paso = Math.Max(1, _catalogo.ClientSize.Height);
            // Clamped to the range from 0 to the limit; e.g. at 300 with a 400-pixel page and a
            // limit of 600, going down lands on 600 rather than 700.
            int nueva = Math.Max(0, Math.Min(LimiteDesplazamientoCatalogo(), posicion + direccion * paso));
            _catalogo.AutoScrollPosition = new Point(-_catalogo.AutoScrollPosition.X, nueva);
            ActualizarNavegacionCatalogo();
        }

        private void ActualizarNavegacionCatalogo()
        {
            int posicion = -_catalogo.AutoScrollPosition.Y;
            _btnSubirCatalogo.Enabled = posicion > 0;
            _btnBajarCatalogo.Enabled = posicion < LimiteDesplazamientoCatalogo();
        }

        /// <summary>
        /// Updates now and once more after pending messages are handled, since scroll values read
        /// inside layout or scroll events may not be final. Nothing is queued before the handle
        /// exists, because BeginInvoke needs one, and the flag merges bursts of events into a
        /// single queued call.
        /// </summary>
        private void ProgramarNavegacionCatalogo()
        {
            ActualizarNavegacionCatalogo();
            if (!_catalogo.IsHandleCreated || _actualizacionCatalogoPendiente) return;
            _actualizacionCatalogoPendiente = true;
            _catalogo.BeginInvoke(new Action(() =>
            {
                _actualizacionCatalogoPendiente = false;
                // The panel may have been disposed, for instance by closing the form, between
                // queuing and running.
                if (!_catalogo.IsDisposed) ActualizarNavegacionCatalogo();
            }));
        }

        private void AgregarServicio(Servicio s)
        {
            // A line whose weight was confirmed on the scale is passed with acumular false, so it
            // always becomes its own row.
            using (var frm = new AgregarServicioForm(s, null))
                if (frm.ShowDialog(this) == DialogResult.OK && frm.Resultado != null)
                    AgregarDetalle(frm.Resultado, acumular: !frm.TienePesajeConfirmado);
        }

        private void AgregarDetalle(OrdenDetalle d, bool acumular = true)
        {
            // Una línea con el mismo servicio, precio, color y observación
            // suma su cantidad sobre la línea existente.
            // Las líneas pesadas con báscula conservan registros independientes.
            var igual = acumular ? _detalle.FirstOrDefault(x =>
                x.ServicioId == d.ServicioId
                && x.ServicioId.HasValue
                && x.PrecioUnitario == d.PrecioUnitario
                && string.Equals((x.Color ?? "").Trim(), (d.Color ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((x.Observacion ?? "").Trim(), (d.Observacion ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) : null;
            // The match requires a non-null ServicioId, so lines without a service never merge;
            // colour and observation match ignoring case and surrounding spaces, with null treated
            // as empty.
            if (igual != null)
            {
                igual.Cantidad += d.Cantidad;
                // The amount is recomputed from the merged quantity, not summed; e.g. 2 plus 1.5
                // at 30.00 gives 3.5 × 30 = 105.00.
                igual.Importe = Math.Round(igual.Cantidad * igual.PrecioUnitario, 2);
            }
            else _detalle.Add(d);
            // The grid must be rebuilt first, because Resaltar searches the new rows; it
            // highlights the merged line when there was one, otherwise the appended line.
            RefrescarDetalle();
            Resaltar(igual ?? d);
        }

        /// <summary>
        /// Confirma visualmente la línea tocada, también cuando el duplicado
        /// se fusionó en silencio. Evita que el cajero dude si la acción ocurrió.
        /// </summary>
        private void Resaltar(OrdenDetalle d)
        {
            // Compares Tag by reference; if no row holds the line, the selection is left
            // untouched.
            foreach (DataGridViewRow row in _grid.Rows)
                if (row.Tag == d)
                {
                    _grid.ClearSelection();
                    row.Selected = true;
                    // Scrolls the bill so the highlighted line is the first one visible.
                    _grid.FirstDisplayedScrollingRowIndex = row.Index;
                    return;
                }
        }

        /// <summary>
        /// Búsqueda por código de barras: atajo para agregar un servicio o un
        /// producto terminado a la cuenta. El código lo leyó una pistola, que
        /// en la práctica escribe el número y pulsa Enter.
        /// </summary>
        private void EscanearProducto()
        {
            // Trims spaces, then surrounding asterisks, then spaces again, so " *123* " becomes
            // "123".
            var codigo = (_txtScan.Text ?? "").Trim().Trim('*').Trim();
            // The box is emptied before the lookup, so the next scan starts clean whether or not
            // this one succeeds.
            _txtScan.Clear();
            if (codigo.Length == 0) return;

            var s = _app.CatalogoSrv.PorCodigoBarras(codigo);
            if (s == null)
            {
                System.Media.SystemSounds.Exclamation.Play();
                MessageBox.Show("No se encontró un producto con el código: " + codigo
                    + "\n\nAsígnele un código de barras en Productos y servicios.",
                    "Producto no encontrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtScan.Focus();
                return;
            }

            // Products sold by the kilogram go through the dialog only when the scale
            // configuration is enabled; otherwise they are added as one unit like any other
            // product.
            if (s.Unidad == "kg" && BasculaConfigStore.Cargar(null).Habilitada)
            {
                AgregarServicio(s);
                _txtScan.Focus();
                return;
            }

            // This line is merged with acumular left at true, so scanning the same product twice
            // raises its quantity to 2 instead of adding a row, as long as colour and observation
            // are also equal.
            AgregarDetalle(new OrdenDetalle
            {
                ServicioId = s.Id,
                Descripcion = s.Nombre,
                Cantidad = 1,
                Unidad = s.Unidad,
                PrecioUnitario = s.Precio,
                Importe = s.Precio,
            });
            _txtScan.Focus();
        }

        private void RefrescarDetalle()
        {
            // The full rebuild drops the current selection, which is why AgregarDetalle calls
            // Resaltar afterwards.
            _grid.Rows.Clear();
            foreach (var d in _detalle)
            {
                // Concepto + comentario: el comentario del cliente es lo que
                // más sirve en mostrador para explicar un cobro anómalo.
                int idx = _grid.Rows.Add(DescripcionCompleta(d), d.Cantidad.ToString("0.###"), d.Importe.ToString("$0.00"));
                _grid.Rows[idx].Tag = d;
            }
            // The total is the plain sum of the line amounts, so it always matches the rows shown.
            _lblTotal.Text = "TOTAL  " + _detalle.Sum(d => d.Importe).ToString("$0.00");
        }

        private void QuitarSeleccion()
        {
            // Acts on the grid's current row; with no current row, or a row without a line in Tag,
            // nothing is removed.
            var d = _grid.CurrentRow?.Tag as OrdenDetalle;
            if (d == null) return;
            _detalle.Remove(d);
            RefrescarDetalle();
        }

        private void SeleccionarCliente()
        {
            using (var frm = new ClientesForm(_app, modoSeleccion: true))
                if (frm.ShowDialog(this) == DialogResult.OK && frm.Seleccionado != null)
                {
                    _cliente = frm.Seleccionado;
                    // Shows the phone after a bullet only when it is not empty, e.g. "Ana  •
                    // 5551234" or just "Ana".
                    _txtCliente.Text = _cliente.Nombre + (string.IsNullOrEmpty(_cliente.Telefono) ? "" : "  •  " + _cliente.Telefono);
                }
        }

        private void Finalizar()
        {
            // The client is checked before the lines, so an order with neither reports the missing
            // client first.
            if (_cliente == null) { MessageBox.Show("Seleccione un cliente."); return; }
            if (_detalle.Count == 0) { MessageBox.Show("Agregue al menos un servicio o producto."); return; }
            var o = new Orden
            {
                ClienteId = _cliente.Id, ClienteNombre = _cliente.Nombre, ClienteTelefono = _cliente.Telefono,
                FechaEstimadaEntrega = _fecha.Value, RequiereDomicilio = _chkDomicilio.Checked,
                Observaciones = _txtObs.Text.Trim(),
            };
            // The same line instances shown in the grid go into the order, so CobroForm sees
            // exactly what the bill displays.
            o.Detalle.AddRange(_detalle);
            using (var frm = new CobroForm(_app, o))
                if (frm.ShowDialog(this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); }
        }

        private static Color ParseColor(string hex)
        {
            // Accepts whatever ColorTranslator.FromHtml understands, such as "#RRGGBB" or a named
            // colour; null, empty or unparseable text falls back to Theme.Primario.
            try { if (!string.IsNullOrEmpty(hex)) return ColorTranslator.FromHtml(hex); }
            catch { }
            return Theme.Primario;
        }

        /// <summary>"Descripción · color (comentario)" para las columnas de venta.</summary>
        public static string DescripcionCompleta(OrdenDetalle d)
        {
            // Each part is trimmed and blank parts are skipped; e.g. "Edredón" with colour " azul
            // " and observation "mancha" gives "Edredón · azul (mancha)".
            string s = d.Descripcion ?? "";
            if (!string.IsNullOrWhiteSpace(d.Color)) s += " · " + d.Color.Trim();
            if (!string.IsNullOrWhiteSpace(d.Observacion)) s += " (" + d.Observacion.Trim() + ")";
            return s;
        }
    }
}
