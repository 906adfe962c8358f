/*
 * Lists supply purchases between two dates, and lets the user add a purchase line by line and save
 * it through the services in `_app`. `ComprasForm` fills its grid from `CompraSrv.Listar`, using a
 * date range built from two pickers. It opens three dialogs: new purchase, shared reception and
 * linked registers. `CompraEditForm` keeps the pending lines in `_detalle`, which is the only
 * source for its grid and total, and hands them to `CompraSrv.Registrar`. The list reloads after a
 * saved purchase (dialog result OK) or after a reception that reports `CompraConfirmada`.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services;
using RecepcionRed = LavanderiaPOS.Services.RecepcionRed;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    public class ComprasForm : AppForm
    {
        private readonly AppServices _app;
        private DateTimePicker _desde;
        private DateTimePicker _hasta;
        private DataGridView _grid;

        /// <summary>
        /// `ConstruirUI` must run before `Cargar`, because `Cargar` reads `_grid` and both pickers,
        /// which are created there.
        /// </summary>
        public ComprasForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Compras de insumos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(820, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var header = Theme.Header("Compras de insumos");
            Controls.Add(header);

            var pnlFiltro = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new Padding(10) };
            pnlFiltro.Controls.Add(Theme.Etiqueta("Del:").Pos(10, 16));
            // Defaults to the first day of the current month: on the 17th, `AddDays(1 - 17)` goes
            // back 16 days to the 1st.
            _desde = new DateTimePicker { Location = new Point(50, 12), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(1 - DateTime.Today.Day), Font = Theme.Fuente(10) };
            pnlFiltro.Controls.Add(_desde);
            pnlFiltro.Controls.Add(Theme.Etiqueta("al:").Pos(200, 16));
            _hasta = new DateTimePicker { Location = new Point(230, 12), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Font = Theme.Fuente(10) };
            pnlFiltro.Controls.Add(_hasta);
            var bFiltrar = new FlatActionButton { Text = "Filtrar", Size = new Size(100, 28), Location = new Point(390, 11) };
            bFiltrar.SetColores(Theme.Primario, Theme.PrimarioOsc);
            bFiltrar.Click += (s, e) => Cargar();
            pnlFiltro.Controls.Add(bFiltrar);
            Controls.Add(pnlFiltro);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("fecha", "Fecha");
            _grid.Columns.Add("proveedor", "Proveedor");
            _grid.Columns.Add("total", "Total");
            _grid.Columns.Add("metodo", "Método");

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            body.Controls.Add(_grid);
            Controls.Add(body);

            // With right-to-left flow, the first button added sits at the right edge, so the order
            // below puts "Nueva compra" rightmost and "Cerrar" leftmost.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.FromArgb(236, 239, 241),
                Padding = new Padding(10)
            };
            var bNueva = new FlatActionButton { Text = "Nueva compra", Size = new Size(160, 44) };
            bNueva.SetColores(Theme.Verde, Theme.VerdeHover);
            bNueva.Click += (s, e) => Nueva();
            var bClose = new FlatActionButton { Text = "Cerrar", Size = new Size(110, 44) };
            bClose.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            bClose.Click += (s, e) => Close();
            // Recepción compartida
            var bRecepcion = new FlatActionButton { Text = "Recepción compartida", Size = new Size(175, 44) };
            bRecepcion.SetColores(Theme.Primario, Theme.PrimarioOsc);
            bRecepcion.Click += RecepcionCompartida_Click;

            // Conectar cajas principal↔sucursal
            var bConectar = new FlatActionButton { Text = "Cajas vinculadas", Size = new Size(150, 44) };
            bConectar.SetColores(Theme.Primario, Theme.PrimarioOsc);
            bConectar.Click += (s, e) =>
            {
                // The `using` block disposes the linking dialog once it closes; nothing on this
                // form is reloaded afterwards.
                using (var f = new ConexionRecepcionForm(_app)) f.ShowDialog(this);
            };
            bar.Controls.Add(bNueva); bar.Controls.Add(bRecepcion); bar.Controls.Add(bConectar); bar.Controls.Add(bClose);
            Controls.Add(bar);

            // Docking is laid out from the back of the z-order forward. Sending the filter panel
            // and then the header to the back makes the header take the top edge first, puts the
            // filter panel under it, and leaves the remaining space to the fill body.
            pnlFiltro.SendToBack();
            header.SendToBack();
        }

        /// <summary>
        /// Rebuilds the grid from scratch on each call, so repeated filtering never duplicates
        /// rows.
        /// </summary>
        private void Cargar()
        {
            _grid.Rows.Clear();
            var desde = _desde.Value.Date;
            // Extends the end date to the last second of that day so its purchases are included: a
            // picker at 31/03 gives 31/03 23:59:59, while the start stays at 00:00.
            var hasta = _hasta.Value.Date.AddDays(1).AddSeconds(-1);
            // A null supplier name shows as "-". The custom format puts a literal dollar sign
            // before two decimals, so 1234.5 prints as "$1234.50".
            foreach (var c in _app.CompraSrv.Listar(desde, hasta))
                _grid.Rows.Add(c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                               c.ProveedorNombre ?? "-",
                               c.Total.ToString("$0.00"),
                               c.MetodoPago.Display());
        }

        private void Nueva()
        {
            // Without an open cash register the user must confirm with Yes; any other answer
            // cancels before the dialog opens.
            if (!_app.HayCajaAbierta)
            {
                if (MessageBox.Show("No hay caja abierta; la compra no afectará el corte. ¿Continuar?",
                        "Aviso", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // Reloads only when the edit dialog returns OK, which `Guardar` sets after a
            // successful save.
            using (var f = new CompraEditForm(_app))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        // Abre la recepción compartida.
        private void RecepcionCompartida_Click(object sender, EventArgs e)
        {
            // Any exception from building the backend or running the dialog is shown as a message
            // box titled with the feature name, and the form stays open.
            try
            {
                // Backend: red (cliente) o local/Principal (sesión propia).
                Func<RecepcionRed.Request, RecepcionRed.Response> backend =
                    _app.Factory != null ? new RecepcionRed.RecepcionCompartidaService(_app).Local : null;
                using (var f = new RecepcionCompartidaForm(backend, null, _app.Equipo))
                {
                    // La recepción sólo se cierra con «Cerrar» (Cancel), también después de confirmar la factura.
                    f.ShowDialog(this);
                    // The dialog result is ignored; the list reloads only when the form reports
                    // that a purchase was confirmed.
                    if (f.CompraConfirmada) Cargar();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Recepción compartida"); }
        }
    }

    public class CompraEditForm : ModalForm
    {
        private readonly AppServices _app;
        private ComboBox _cboProveedor, _cboProducto, _cboMetodo;
        private TextBox _txtCantidad, _txtCosto;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Pending purchase lines. The grid rows and the total label are rebuilt from this list,
        /// and `Guardar` copies it into the new purchase.
        /// </summary>
        private readonly System.Collections.Generic.List<LavanderiaPOS.Core.Models.CompraDetalle> _detalle
            = new System.Collections.Generic.List<LavanderiaPOS.Core.Models.CompraDetalle>();

        public CompraEditForm(AppServices app) : base("Nueva compra", 640, 560)
        {
            _app = app;
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar compra";
            // `DialogResult` is set to OK only inside `Guardar` after `Registrar` succeeds, and
            // the caller relies on it to reload.
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private void ConstruirCuerpo()
        {
            // Proveedor
            Body.Controls.Add(Theme.Etiqueta("Proveedor").Pos(12, 6));
            _cboProveedor = new ComboBox { Location = new Point(12, 28), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            // Id 0 is a placeholder meaning no supplier; `Guardar` turns it into a null supplier
            // id.
            _cboProveedor.Items.Add(new ItemCombo(0, "(Sin proveedor)"));
            foreach (var p in _app.ProveedorSrv.Listar(true)) _cboProveedor.Items.Add(new ItemCombo(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
            Body.Controls.Add(_cboProveedor);

            // Método de pago
            Body.Controls.Add(Theme.Etiqueta("Método").Pos(320, 6));
            _cboMetodo = new ComboBox { Location = new Point(320, 28), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            // Index 0 is cash and index 1 is card, and `Guardar` maps by index, so changing the
            // order would change the saved payment method.
            _cboMetodo.Items.AddRange(new object[] { "Efectivo", "Tarjeta" });
            _cboMetodo.SelectedIndex = 0;
            Body.Controls.Add(_cboMetodo);

            // Partida: producto + cantidad + costo
            Body.Controls.Add(Theme.Etiqueta("Producto").Pos(12, 66));
            _cboProducto = new ComboBox { Location = new Point(12, 88), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            foreach (var s in _app.InventarioSrv.Inventariables())
                _cboProducto.Items.Add(new ItemCombo(s.Id, s.Nombre));
            // With no inventory products, nothing is selected, and `Agregar` reports that instead
            // of adding a line.
            if (_cboProducto.Items.Count > 0) _cboProducto.SelectedIndex = 0;
            Body.Controls.Add(_cboProducto);

            Body.Controls.Add(Theme.Etiqueta("Cant.").Pos(300, 66));
            _txtCantidad = Theme.TextBox(70); _txtCantidad.Location = new Point(300, 88); _txtCantidad.Text = "1"; _txtCantidad.TextAlign = HorizontalAlignment.Right;
            Body.Controls.Add(_txtCantidad);
            Body.Controls.Add(Theme.Etiqueta("Costo").Pos(380, 66));
            _txtCosto = Theme.TextBox(80); _txtCosto.Location = new Point(380, 88); _txtCosto.Text = "0.00"; _txtCosto.TextAlign = HorizontalAlignment.Right;
            Body.Controls.Add(_txtCosto);

            var bAdd = new FlatActionButton { Text = "Agregar", Size = new Size(110, 26), Location = new Point(470, 88) };
            bAdd.SetColores(Theme.Primario, Theme.PrimarioOsc);
            bAdd.Click += (s, e) => Agregar();
            Body.Controls.Add(bAdd);

            // Grid de partidas
            _grid = new DataGridView { Location = new Point(12, 128), Size = new Size(580, 220) };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("producto", "Producto");
            _grid.Columns.Add("cant", "Cant");
            _grid.Columns.Add("costo", "Costo");
            _grid.Columns.Add("importe", "Importe");
            Body.Controls.Add(_grid);

            var bQuitar = new FlatActionButton { Text = "Quitar partida", Size = new Size(140, 30), Location = new Point(12, 356) };
            bQuitar.SetColores(Theme.Rojo, Theme.RojoHover);
            bQuitar.Click += (s, e) => Quitar();
            Body.Controls.Add(bQuitar);

            _lblTotal = new Label { Text = "TOTAL  $0.00", Location = new Point(360, 356), AutoSize = true, Font = Theme.Fuente(15, FontStyle.Bold), ForeColor = Theme.Verde };
            Body.Controls.Add(_lblTotal);
        }

        private void Agregar()
        {
            // The pattern fails when nothing is selected. The quantity must be above zero, but a
            // cost of zero is accepted. Both values are parsed with the current culture, and a
            // leading "$" is stripped from the cost.
            if (!(_cboProducto.SelectedItem is ItemCombo p)) { MessageBox.Show("No hay productos inventariables. Cree uno y márquelo como inventariable."); return; }
            if (!decimal.TryParse(_txtCantidad.Text.Trim(), out var cant) || cant <= 0) { MessageBox.Show("Cantidad inválida."); return; }
            if (!decimal.TryParse(_txtCosto.Text.Replace("$", "").Trim(), out var costo) || costo < 0) { MessageBox.Show("Costo inválido."); return; }
            // Each click adds a separate line, even for a product that is already listed.
            _detalle.Add(new LavanderiaPOS.Core.Models.CompraDetalle
            {
                ServicioId = p.Id,
                Descripcion = p.Texto,
                Cantidad = cant,
                CostoUnitario = costo,
                Importe = Math.Round(cant * costo, 2)
            });
            Refrescar();
        }

        private void Quitar()
        {
            // Each row's `Tag` holds the same object that is stored in `_detalle`, so removing it
            // drops that line. With no current row, nothing happens.
            if (_grid.CurrentRow?.Tag is LavanderiaPOS.Core.Models.CompraDetalle d)
            {
                _detalle.Remove(d);
                Refrescar();
            }
        }

        /// <summary>
        /// Redraws every line and recomputes the total as the sum of the already-rounded line
        /// amounts, keeping grid and label in step with `_detalle`.
        /// </summary>
        private void Refrescar()
        {
            _grid.Rows.Clear();
            foreach (var d in _detalle)
            {
                // Quantities show up to three decimals without trailing zeros: 1.5 prints as "1.5"
                // and 2 as "2".
                int i = _grid.Rows.Add(d.Descripcion, d.Cantidad.ToString("0.###"), d.CostoUnitario.ToString("$0.00"), d.Importe.ToString("$0.00"));
                _grid.Rows[i].Tag = d;
            }
            _lblTotal.Text = "TOTAL  " + _detalle.Sum(d => d.Importe).ToString("$0.00");
        }

        private void Guardar()
        {
            // Saving with no lines is refused before any service call.
            if (_detalle.Count == 0) { MessageBox.Show("Agregue al menos una partida."); return; }
            try
            {
                // The supplier id is null when nothing is selected, and placeholder id 0 is also
                // turned into null.
                int? prov = (_cboProveedor.SelectedItem as ItemCombo)?.Id;
                if (prov == 0) prov = null;
                var compra = new LavanderiaPOS.Core.Models.Compra
                {
                    ProveedorId = prov,
                    MetodoPago = _cboMetodo.SelectedIndex == 1 ? MetodoPago.Tarjeta : MetodoPago.Efectivo
                };
                // The same line objects in `_detalle` are added to the purchase.
                compra.Detalle.AddRange(_detalle);
                // If `Registrar` throws, only the message is shown, and the dialog stays open with
                // its lines intact, so the user can retry.
                _app.CompraSrv.Registrar(compra);
                MessageBox.Show("Compra registrada. El inventario se actualizó.", "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
