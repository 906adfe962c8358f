/*
 * Two windows for day-to-day operation, plus the dialog one of them opens. ProcesosForm lists open
 * laundry orders with their stage, any garments out at maquila and the balance due, and lets the
 * user move an order to its next stage, mark it finished, view its status history or resend its
 * ticket. ProductosForm lists the product and service catalog and opens ProductoEditForm to create
 * or edit an item. It also opens the category manager. Each form rebuilds its grid from the
 * services in AppServices after any change and keeps the loaded model object in each row's Tag for
 * the action buttons to read back.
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
    /// <summary>Bandeja de procesos: filtrar y avanzar órdenes por etapa.</summary>
    public class ProcesosForm : AppForm
    {
        /// <summary>
        /// Shared service container; every read and write in this form goes through it.
        /// </summary>
        private readonly AppServices _app;
        private DataGridView _grid;
        /// <summary>
        /// Item 0 means no stage filter; items 1 to 6 hold the Display() text of the six stages
        /// added in ConstruirUI, in that order.
        /// </summary>
        private ComboBox _cboFiltro;
        private TextBox _txtBuscar;

        public ProcesosForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Procesos de lavandería";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(960, 620);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5F);

            Panel header = Theme.Header("Tablero de procesos");
            Controls.Add(header);

            Panel barra = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new Padding(10) };
            barra.Controls.Add(Theme.Etiqueta("Estatus:", true, 9.5F).Pos(10, 16));
            _cboFiltro = new ComboBox { Location = new Point(80, 12), Width = 180, DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.Fuente(10F) };
            _cboFiltro.Items.Add("Todos (en proceso)");
            foreach (EstatusOrden e in new[] { EstatusOrden.Recibido, EstatusOrden.EnProceso, EstatusOrden.Maquila,
                EstatusOrden.Lavado, EstatusOrden.Planchado, EstatusOrden.Terminada })
                _cboFiltro.Items.Add(e.Display());
            _cboFiltro.SelectedIndex = 0;
            _cboFiltro.SelectedIndexChanged += (s, e) => Cargar();
            barra.Controls.Add(_cboFiltro);

            barra.Controls.Add(Theme.Etiqueta("Buscar / escanear folio:", true, 9.5F).Pos(290, 16));
            _txtBuscar = Theme.TextBox(200);
            _txtBuscar.Location = new Point(440, 12);
            // Every keystroke reloads the grid, so the search acts as a live filter on folio or
            // other searchable text.
            _txtBuscar.TextChanged += (s, e) => Cargar();
            _txtBuscar.KeyDown += (s, e) => {
                // Enter comes from typing or from a scanner that ends with Return; the key press
                // is suppressed so it is not handled any further.
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                // Strips surrounding spaces and asterisks, then spaces again, so a folio read as "
                // *A12* " is searched as "A12".
                _txtBuscar.Text = _txtBuscar.Text.Trim().Trim('*').Trim();
                Cargar();
                // Putting focus on the first result lets the user act on it with the bottom
                // buttons right after a scan.
                if (_grid.Rows.Count >= 1) { _grid.CurrentCell = _grid.Rows[0].Cells[0]; _grid.Focus(); }
            };
            barra.Controls.Add(_txtBuscar);
            Controls.Add(barra);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("folio", "Folio");
            _grid.Columns.Add("cliente", "Cliente");
            _grid.Columns.Add("entrega", "F. Entrega");
            _grid.Columns.Add("estatus", "Estatus");
            _grid.Columns.Add("maquila", "Maquila");
            _grid.Columns.Add("saldo", "Saldo");
            _grid.Columns["saldo"].FillWeight = 60;
            Panel pg = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            pg.Controls.Add(_grid);
            Controls.Add(pg);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70,
                BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10), WrapContents = false };
            bar.Controls.Add(Btn("Avanzar etapa", Theme.Verde, Theme.VerdeHover, (s, e) => Avanzar()));
            bar.Controls.Add(Btn("Marcar listo", Theme.Primario, Theme.PrimarioOsc, (s, e) => CambiarA(EstatusOrden.Terminada)));
            bar.Controls.Add(Btn("Historial", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => VerHistorial()));
            bar.Controls.Add(Btn("Ticket", EnviarTicketForm.VerdeWhatsApp, EnviarTicketForm.VerdeWhatsAppHover, (s, e) => Ticket()));
            bar.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(bar);

            // Docking runs from the back of the z-order, so these two calls make the header dock
            // first at the top and the filter bar just below it. The grid panel, docked Fill and
            // now frontmost, takes whatever space is left.
            barra.SendToBack();
            header.SendToBack();
        }

        /// <summary>
        /// Builds one bottom-bar button with its base and hover colours and wires its click
        /// handler.
        /// </summary>
        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            FlatActionButton btn = new FlatActionButton { Text = t, Size = new Size(140, 48), Margin = new Padding(6, 0, 6, 0) };
            btn.SetColores(b, h);
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Clears and refills the grid from the current filter and search text. It is called on
        /// construction, on filter or search changes, and after each status change, so the row
        /// selection resets every time.
        /// </summary>
        private void Cargar()
        {
            _grid.Rows.Clear();
            EstatusOrden? filtro = null;
            if (_cboFiltro.SelectedIndex > 0)
            {
                string disp = _cboFiltro.SelectedItem.ToString();
                filtro = Enum.GetValues(typeof(EstatusOrden)).Cast<EstatusOrden>()
                    .FirstOrDefault(e => e.Display() == disp);
            }
            // Delivered and cancelled orders are dropped here, so they never appear even if the
            // query returns them.
            IEnumerable<Orden> ordenes = _app.Ordenes.Listar(filtro, false, null, null, _txtBuscar.Text, 300)
                .Where(o => o.Estatus != EstatusOrden.Entregado && o.Estatus != EstatusOrden.Cancelado);
            // Maps an order Id to a summary of its garments away at maquila.
            Dictionary<int, string> fuera = new Dictionary<int, string>();
            try
            {
                // Example: three garments of order 12 spread over shipments E1 and E2 give
                // fuera[12] = "3 en E1, E2".
                foreach (var g in _app.MaquilaSrv.PrendasFueraTodas().GroupBy(p => p.OrdenId))
                    fuera[g.Key] = g.Count() + " en " + string.Join(", ", g.Select(p => p.EnvioFolio).Distinct());
            }
            catch { }
            foreach (Orden o in ordenes)
            {
                // When the order has no garments out, mq stays null; the cell is left blank and
                // keeps its default colour.
                string mq; fuera.TryGetValue(o.Id, out mq);
                int i = _grid.Rows.Add(o.Folio, o.ClienteNombre, o.FechaEstimadaEntrega?.ToString("dd/MM HH:mm") ?? "-",
                    o.Estatus.Display(), mq ?? "", o.Saldo.ToString("$0.00"));
                // The Orden object is stored on the row so Seleccion can return it without a
                // lookup.
                _grid.Rows[i].Tag = o;
                if (mq != null) _grid.Rows[i].Cells["maquila"].Style.ForeColor = Color.FromArgb(230, 120, 0);
            }
        }

        /// <summary>
        /// Returns null when no row is current or its Tag is not an Orden. Every action below
        /// checks for that.
        /// </summary>
        private Orden Seleccion() { return _grid.CurrentRow?.Tag as Orden; }

        /// <summary>
        /// Moves the selected order to the stage returned by Siguiente(). A null result is treated
        /// as the order having no further stage.
        /// </summary>
        private void Avanzar()
        {
            Orden o = Seleccion();
            if (o == null) { MessageBox.Show("Seleccione una orden."); return; }
            EstatusOrden? sig = o.Estatus.Siguiente();
            if (sig == null) { MessageBox.Show("La orden ya está lista para entregar."); return; }
            CambiarA(sig.Value);
        }

        /// <summary>
        /// The service call does the change; only on success is the grid reloaded. Its exception
        /// message is shown otherwise, and the grid is left as it was.
        /// </summary>
        private void CambiarA(EstatusOrden nuevo)
        {
            Orden o = Seleccion();
            if (o == null) { MessageBox.Show("Seleccione una orden."); return; }
            try { _app.OrdenSrv.CambiarEstatus(o, nuevo); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void Ticket()
        {
            Orden o = Seleccion();
            if (o == null) { MessageBox.Show("Seleccione una orden."); return; }
            EnviarTicketForm.Reimprimir(this, _app, o);
        }

        private void VerHistorial()
        {
            Orden o = Seleccion();
            if (o == null) { MessageBox.Show("Seleccione una orden."); return; }
            var hist = _app.Ordenes.Historial(o.Id);
            // One line per history entry: date, previous status (an em dash when there is none),
            // arrow, new status, and the user in parentheses.
            string txt = string.Join(Environment.NewLine, hist.Select(h => h.Fecha.ToString("dd/MM/yyyy HH:mm") + "  " +
                (h.EstatusAnterior?.Display() ?? "—") + " → " + h.EstatusNuevo.Display() + "  (" + h.UsuarioNombre + ")"));
            // An empty history joins to an empty string, which shows the "Sin historial." text
            // instead.
            MessageBox.Show(string.IsNullOrEmpty(txt) ? "Sin historial." : txt, "Historial de la orden " + o.Folio);
        }
    }

    /// <summary>Catálogo de productos/servicios (CRUD).</summary>
    public class ProductosForm : AppForm
    {
        private readonly AppServices _app;
        private DataGridView _grid;

        public ProductosForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        /// <summary>
        /// Builds the header, the grid with a double-click editor and the bottom button bar.
        /// Sending the header to the back makes it dock before the bottom bar and the Fill grid
        /// panel.
        /// </summary>
        private void ConstruirUI()
        {
            Text = "Productos y servicios";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(840, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5F);

            Panel header = Theme.Header("Productos y servicios");
            Controls.Add(header);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("nombre", "Nombre");
            _grid.Columns.Add("categoria", "Categoría");
            _grid.Columns.Add("precio", "Precio");
            _grid.Columns.Add("unidad", "Unidad");
            _grid.Columns.Add("inv", "Inventariable");
            // RowIndex is -1 for a header double-click, which is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(Seleccion()); };
            Panel pg = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            pg.Controls.Add(_grid);
            Controls.Add(pg);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64,
                BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10), WrapContents = false };
            bar.Controls.Add(Btn("Nuevo", Theme.Verde, Theme.VerdeHover, (s, e) => Editar(null)));
            // Unlike double-click, the Editar button does nothing when no row is selected, because
            // Editar(null) would open a blank new-item form.
            bar.Controls.Add(Btn("Editar", Theme.Primario, Theme.PrimarioOsc, (s, e) => { var p = Seleccion(); if (p != null) Editar(p); }));
            bar.Controls.Add(Btn("Categorías", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => GestionarCategorias()));
            bar.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(bar);

            header.SendToBack();
        }

        /// <summary>
        /// Same button factory as in ProcesosForm, with a smaller size for this bar.
        /// </summary>
        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            FlatActionButton btn = new FlatActionButton { Text = t, Size = new Size(130, 44), Margin = new Padding(6, 0, 6, 0) };
            btn.SetColores(b, h);
            btn.Click += onClick;
            return btn;
        }

        private void Cargar()
        {
            _grid.Rows.Clear();
            // Passes null to Servicios and lists every item returned, each with its Servicio
            // object kept in the row Tag.
            foreach (Servicio s in _app.CatalogoSrv.Servicios(null))
            {
                int i = _grid.Rows.Add(s.Nombre, s.CategoriaNombre, s.Precio.ToString("$0.00"),
                    UnidadServicio.Display(s.Unidad), s.EsInventariable ? "Sí" : "No");
                _grid.Rows[i].Tag = s;
            }
        }

        private Servicio Seleccion() { return _grid.CurrentRow?.Tag as Servicio; }

        /// <summary>
        /// For an existing item, the dialog gets the object returned by Obtener for that Id rather
        /// than the row's Tag. A null argument opens an empty form for a new item. The grid reloads
        /// only when the dialog returns OK.
        /// </summary>
        private void Editar(Servicio s)
        {
            Servicio sel = s == null ? null : _app.CatalogoSrv.Obtener(s.Id);
            using (ProductoEditForm f = new ProductoEditForm(_app, sel))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void GestionarCategorias()
        {
            using (CategoriasForm f = new CategoriasForm(_app)) f.ShowDialog(this);
            // Reloads unconditionally because category names shown in the grid may have changed
            // while the dialog was open.
            Cargar();   // por si se borró una categoría
        }
    }

    /// <summary>Alta/edición de un producto o servicio.</summary>
    public class ProductoEditForm : ModalForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// The item being edited; for a new item it is a fresh Servicio built in the constructor.
        /// Guardar writes the field values into it.
        /// </summary>
        private readonly Servicio _serv;
        private ComboBox _cboCategoria, _cboUnidad;
        private TextBox _nombre, _desc, _precio, _stockMin, _claveSat, _codBarras;
        private CheckBox _chkInventariable, _chkActivo;

        /// <summary>
        /// When inventariablePorDefecto is true, a new item starts as an inventoriable "pieza";
        /// otherwise it starts as a "servicio". The Save button runs Guardar, which closes the
        /// dialog only after a successful save.
        /// </summary>
        public ProductoEditForm(AppServices app, Servicio s, bool inventariablePorDefecto = false)
            : base(s == null ? "Nuevo producto/servicio" : "Editar producto/servicio", 480, 560)
        {
            _app = app;
            _serv = s ?? new Servicio
            {
                Unidad = inventariablePorDefecto ? "pieza" : "servicio",
                EsInventariable = inventariablePorDefecto,
                Activo = true
            };
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (_, __) => Guardar();
        }

        /// <summary>
        /// Lays the fields out top to bottom; y is the running vertical offset and each block adds
        /// its own height to it.
        /// </summary>
        private void ConstruirCuerpo()
        {
            int y = 6;
            Body.Controls.Add(Theme.Etiqueta("Categoría", true, 9.5F).Pos(16, y));

            _cboCategoria = new ComboBox { Location = new Point(16, y + 22), Width = 280,
                DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10F) };
            PoblarCategorias(_serv.CategoriaId);
            Body.Controls.Add(_cboCategoria);

            Button btnCat = new Button { Text = "+ Nueva", Location = new Point(304, y + 21), Size = new Size(96, 26),
                Font = Theme.Fuente(9F) };
            btnCat.Click += (s, e) => NuevaCategoria();
            Body.Controls.Add(btnCat);
            y += 56;

            _nombre = Campo("Nombre *", _serv.Nombre, ref y);
            _desc = Campo("Descripción", _serv.Descripcion, ref y);

            Body.Controls.Add(Theme.Etiqueta("Precio", true, 9.5F).Pos(16, y));
            _precio = Theme.TextBox(120);
            _precio.Location = new Point(16, y + 22);
            _precio.Text = _serv.Precio.ToString("0.00");
            _precio.TextAlign = HorizontalAlignment.Right;
            Body.Controls.Add(_precio);

            Body.Controls.Add(Theme.Etiqueta("Unidad", true, 9.5F).Pos(200, y));
            _cboUnidad = new ComboBox { Location = new Point(200, y + 22), Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10F) };
            _cboUnidad.Items.AddRange(new object[] { "servicio", "kg", "pieza" });
            _cboUnidad.SelectedItem = _serv.Unidad ?? "servicio";
            // If the stored unit is not one of the three listed, setting SelectedItem selects
            // nothing, so the first entry, "servicio", is used.
            if (_cboUnidad.SelectedIndex < 0) _cboUnidad.SelectedIndex = 0;
            Body.Controls.Add(_cboUnidad);
            y += 58;

            _chkInventariable = new CheckBox { Text = "Es inventariable (controla stock)", Location = new Point(16, y),
                AutoSize = true, Checked = _serv.EsInventariable, Font = Theme.Fuente(9.5F) };
            Body.Controls.Add(_chkInventariable);
            y += 28;

            Body.Controls.Add(Theme.Etiqueta("Stock mínimo", true, 9.5F).Pos(16, y));
            _stockMin = Theme.TextBox(100);
            _stockMin.Location = new Point(140, y - 2);
            _stockMin.Text = _serv.StockMinimo.ToString("0.###");
            _stockMin.TextAlign = HorizontalAlignment.Right;
            Body.Controls.Add(_stockMin);
            y += 34;

            // Datos fiscales opcionales --------------------------------------------------------
            Body.Controls.Add(Theme.Etiqueta("Clave SAT (opcional)", true, 9.5F).Pos(16, y));
            _claveSat = Theme.TextBox(150);
            _claveSat.Location = new Point(200, y - 2);
            _claveSat.Text = _serv.ClaveSat ?? "";
            Body.Controls.Add(_claveSat);
            y += 38;

            Body.Controls.Add(Theme.Etiqueta("Código de barras (para escáner)", true, 9.5F).Pos(16, y));
            _codBarras = Theme.TextBox(250);
            _codBarras.Location = new Point(16, y + 22);
            _codBarras.Text = _serv.CodigoBarras ?? "";
            Body.Controls.Add(_codBarras);
            y += 56;

            // A new item (Id 0) always starts checked; an existing one shows its stored Activo
            // value.
            _chkActivo = new CheckBox { Text = "Activo", Location = new Point(16, y), AutoSize = true, Checked = _serv.Id == 0 || _serv.Activo,
                Font = Theme.Fuente(9.5F) };
            Body.Controls.Add(_chkActivo);
        }

        /// <summary>
        /// Adds a label and a full-width text box at y, then advances y by 56 through the ref
        /// parameter for the next field.
        /// </summary>
        private TextBox Campo(string et, string val, ref int y)
        {
            Body.Controls.Add(Theme.Etiqueta(et, true, 9.5F).Pos(16, y));
            TextBox t = Theme.TextBox(410);
            t.Location = new Point(16, y + 22);
            t.Text = val ?? "";
            Body.Controls.Add(t);
            y += 56;
            return t;
        }

        /// <summary>
        /// Refills the category list and selects the entry whose Id matches. If none matches, the
        /// first entry is selected. If the list is empty nothing is selected, and Guardar will
        /// refuse to save.
        /// </summary>
        private void PoblarCategorias(int seleccionarId)
        {
            _cboCategoria.Items.Clear();
            foreach (Categoria c in _app.CatalogoSrv.Categorias(true))
            {
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
                if (c.Id == seleccionarId) _cboCategoria.SelectedIndex = _cboCategoria.Items.Count - 1;
            }
            if (_cboCategoria.SelectedIndex < 0 && _cboCategoria.Items.Count > 0) _cboCategoria.SelectedIndex = 0;
        }

        private void NuevaCategoria()
        {
            // The return happens inside the using block, so the dialog is disposed before leaving
            // when the user cancels.
            using (CategoriaEditForm f = new CategoriaEditForm(_app, null))
                if (f.ShowDialog(this) != DialogResult.OK) return;
            // La categoría recién creada tiene el Id mayor.
            var lista = _app.CatalogoSrv.Categorias(true);
            // Starts from the last Id in the list, then takes the largest; with categories 1, 9
            // and 4 the result is 9, which is then selected.
            int nuevoId = lista.Count > 0 ? lista[lista.Count - 1].Id : 0;
            foreach (Categoria c in lista) if (c.Id > nuevoId) nuevoId = c.Id;
            PoblarCategorias(nuevoId);
        }

        /// <summary>
        /// Validates in order: name, price, category, then barcode. It stops at the first failure
        /// with a message and leaves the form open.
        /// </summary>
        private void Guardar()
        {
            if (string.IsNullOrWhiteSpace(_nombre.Text)) { MessageBox.Show("Capture el nombre."); return; }
            decimal precio;
            // A "$" sign is removed before parsing, so "$12.50" becomes 12.50; text that does not
            // parse, or a negative value, is rejected.
            if (!decimal.TryParse(_precio.Text.Replace("$", "").Trim(), out precio) || precio < 0)
            { MessageBox.Show("Precio inválido."); return; }
            decimal stockMin;
            // The result is not checked; text that does not parse leaves stockMin at 0, and that
            // value is saved.
            decimal.TryParse(_stockMin.Text.Trim(), out stockMin);
            ItemCombo cat = _cboCategoria.SelectedItem as ItemCombo;
            if (cat == null) { MessageBox.Show("Seleccione una categoría."); return; }

            // Código de barras único (si se captura).
            string codBarras = _codBarras.Text.Trim();
            // The existence check is given the item's own Id (0 for a new item) along with the
            // code. An empty code skips the check.
            if (!string.IsNullOrEmpty(codBarras) && _app.CatalogoSrv.CodigoBarrasExiste(codBarras, _serv.Id))
            {
                // Looked up only to name the other item in the warning; if it comes back null, the
                // message omits the name.
                Servicio dup = _app.CatalogoSrv.PorCodigoBarras(codBarras);
                MessageBox.Show("Ese código de barras ya está asignado a otro producto" +
                    (dup != null ? ": " + dup.Nombre : "") + ".\nUse un código distinto.",
                    "Código duplicado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The values are written to _serv before the service call, so if saving throws,
                // the in-memory object already holds the edited values while the dialog stays
                // open.
                _serv.CategoriaId = cat.Id;
                _serv.Nombre = _nombre.Text.Trim();
                _serv.Descripcion = _desc.Text.Trim();
                _serv.Precio = precio;
                _serv.Unidad = _cboUnidad.SelectedItem?.ToString() ?? "servicio";
                _serv.EsInventariable = _chkInventariable.Checked;
                _serv.StockMinimo = stockMin;
                _serv.ClaveSat = _claveSat.Text.Trim();
                _serv.CodigoBarras = _codBarras.Text.Trim();
                _serv.Activo = _chkActivo.Checked;
                // Id 0 marks an item not yet stored, so it is created; any other Id updates the
                // existing record.
                if (_serv.Id == 0) _app.CatalogoSrv.Crear(_serv);
                else _app.CatalogoSrv.Actualizar(_serv);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
