/*
 * A window where several terminals capture the same supplier invoice together: it opens a
 * reception by supplier and folio, or from the pending list, and records scans, added products,
 * line edits and removals. It sends confirmation of the purchase through a single request
 * function, or through the optional terminal, which can hold a pending record for later recovery.
 * After every write, the form rereads the reception and redraws the grid. A timer polls the same
 * reception and redraws only when the server revision is newer. Three flags coordinate polling
 * with modal dialogs and closing. `CompraConfirmada` lets the caller know whether a purchase was
 * confirmed while the window was open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services.RecepcionRed;
using LavanderiaPOS.UI.Controls;
using LavanderiaPOS.UI.Transfers;

namespace LavanderiaPOS.UI.Forms
{
    internal sealed class RecepcionCompartidaForm : Form
    {
        /// <summary>
        /// Every read goes through this function. Writes also use it when no terminal is supplied.
        /// </summary>
        private readonly Func<Request, Response> _enviar;
        /// <summary>
        /// Optional. When present, writes go through it and it may keep a pending record that
        /// `Recuperar` replays. When null, the recover button stays hidden.
        /// </summary>
        private readonly RecepcionTerminal _terminal;
        /// <summary>
        /// Read once at construction. It gates the new-product button together with the reception
        /// being open.
        /// </summary>
        private readonly bool _puedeDarAlta;
        private readonly ComboBox _proveedores = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 182, AccessibleName = "Proveedor de la factura" };
        private readonly ComboBox _pendientes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, AccessibleName = "Recepciones pendientes" };
        private readonly TextBox _folio = new TextBox { Width = 126, MaxLength = 100, AccessibleName = "Folio de factura" };
        private readonly TextBox _codigo = new TextBox { Width = 235, MaxLength = 100, Name = "CodigoRecepcion", AccessibleName = "Código para escanear" };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, MultiSelect = false };
        private readonly Label _estado = new Label { AutoSize = true, AccessibleName = "Estado de la factura" };
        private readonly Label _mensaje = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(815, 0), AccessibleName = "Resultado de captura" };
        private readonly ComboBox _pago = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 104, AccessibleName = "Forma de pago" };
        private readonly Button _escanear;
        private readonly Button _buscar;
        private readonly Button _alta;
        private readonly Button _editar;
        private readonly Button _quitar;
        private readonly Button _confirmar;
        private readonly Button _recuperar;
        /// <summary>
        /// Poll interval for changes made at other terminals. It is started on `Shown` and disposed
        /// on `FormClosed`.
        /// </summary>
        private readonly Timer _reloj = new Timer { Interval = 1750 };
        /// <summary>
        /// The last reception shown. It is null until one is opened, and every write action reads
        /// its `Id` and `Revision`.
        /// </summary>
        private RecepcionCompartida _recepcion;
        /// <summary>
        /// `_consultando` blocks overlapping polls, `_dialogo` pauses polling while a modal dialog
        /// is open, and `_cerrando` stops a poll that finishes after closing from touching
        /// controls.
        /// </summary>
        private bool _consultando, _cerrando, _dialogo;

        /// <summary>
        /// Becomes true when this form confirms, recovers a confirmation, or sees the shown
        /// reception turn confirmed. Nothing sets it back to false.
        /// </summary>
        internal bool CompraConfirmada { get; private set; }

        internal RecepcionCompartidaForm(Func<Request, Response> enviar, RecepcionTerminal terminal = null, string sucursal = null)
        {
            _enviar = enviar;
            _terminal = terminal;
            // These requests run outside `Proteger`, so a failing response propagates out of the
            // constructor.
            _puedeDarAlta = Leer("reception-capabilities").ReceptionProductAllowed;
            Text = string.IsNullOrWhiteSpace(sucursal) ? "Recepción compartida" : "Recepción compartida · " + sucursal;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(980, 540);
            MinimumSize = new System.Drawing.Size(820, 480);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var source = Fila();
            var open = Fila();
            open.WrapContents = false;
            open.Controls.AddRange(new Control[] { Etiqueta("Proveedor"), _proveedores, Etiqueta("Folio de factura"), _folio, Boton("Abrir recepción", Abrir) });
            var pending = Fila();
            pending.WrapContents = false;
            pending.Controls.AddRange(new Control[] { Etiqueta("Pendientes"), _pendientes });
            source.Controls.AddRange(new Control[] { open, pending });
            _proveedores.DisplayMember = "Nombre";
            // Its own binding context binds the list now, so placing the combo in the form later
            // doesn't move it to the first supplier.
            _proveedores.BindingContext = new BindingContext();
            // The supplier list is fetched once, and the index is cleared afterwards so no
            // supplier is preselected. `Abrir` then refuses to run until the user picks one.
            _proveedores.DataSource = Leer("reception-suppliers").ReceptionSuppliers;
            _proveedores.SelectedIndex = -1;
            // The pending list is reloaded every time it drops down, so receptions opened at other
            // terminals appear without reopening the window.
            _pendientes.DropDown += (s, e) => Proteger(CargarPendientes);
            // The cast is valid because `CargarPendientes` only binds `PendienteItem` objects.
            _pendientes.SelectionChangeCommitted += (s, e) => Proteger(() => AbrirId(((PendienteItem)_pendientes.SelectedItem).Id));

            _escanear = Boton("Registrar escaneo", Escanear);
            _buscar = Boton("Buscar producto", BuscarProducto);
            _alta = Boton("+ Producto", NuevoProducto);
            _recuperar = Boton("Recuperar registro", Recuperar);
            var capture = Fila();
            capture.Controls.AddRange(new Control[] { Etiqueta("Código"), _codigo, _escanear, _buscar, _alta, _recuperar });
            // Enter scans only while the scan button is enabled, that is, while an unconfirmed
            // reception is open. Suppressing the key press keeps the Enter from reaching the text
            // box.
            _codigo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_escanear.Enabled) Proteger(Escanear); } };
            _folio.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Proteger(Abrir); } };

            Theme.EstilizarGrid(_grid);
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Producto", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cantidad recibida", Width = 150 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Costo unitario", Width = 125 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Importe", Width = 120 });
            _editar = Boton("Editar partida", Editar);
            _quitar = Boton("Quitar partida", Quitar);
            _confirmar = Boton("Confirmar factura", Confirmar, true);
            var bottom = Fila();
            // The Cancel result plus `CancelButton` let Esc close the window as well.
            var close = Boton("Cerrar", Close);
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            // The order of these items must match the `MetodoPago` array in `Confirmar`, which
            // maps the selected index by position.
            _pago.Items.AddRange(new object[] { "Crédito", "Efectivo", "Tarjeta" });
            _pago.SelectedIndex = 0;
            bottom.Controls.AddRange(new Control[] { _editar, _quitar, Etiqueta("Pago"), _pago, _confirmar, close });
            _grid.SelectionChanged += (s, e) => ActualizarBotones();
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && _editar.Enabled) Proteger(Editar); };

            var status = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.TopDown };
            _mensaje.ForeColor = Theme.TextoTenue;
            status.Controls.AddRange(new Control[] { _estado, _mensaje });
            root.Controls.Add(source, 0, 0);
            root.Controls.Add(capture, 0, 1);
            root.Controls.Add(_grid, 0, 2);
            root.Controls.Add(bottom, 0, 3);
            root.Controls.Add(status, 0, 4);
            ActualizarBotones();
            _estado.Text = "Abre una factura por proveedor y folio, o elige una recepción pendiente.";
            // Each tick awaits a poll. The `_consultando` flag, not the timer, prevents a new poll
            // from starting while one is still running.
            _reloj.Tick += async (s, e) => await ActualizarDeOtraCaja();
            // Setting `_cerrando` lets a poll that is still awaiting skip its UI updates once the
            // form is gone.
            FormClosed += (s, e) => { _cerrando = true; _reloj.Dispose(); };
            Shown += (s, e) => _reloj.Start();
        }

        /// <summary>
        /// Uses the current culture's currency format with two decimals, for example 12.5 becomes
        /// 12.50 with the local symbol.
        /// </summary>
        private static string Dinero(decimal valor) { return valor.ToString("C2"); }
        private static FlowLayoutPanel Fila() { return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true }; }
        private static Label Etiqueta(string texto) { return new Label { Text = texto, AutoSize = true, Margin = new Padding(3, 8, 3, 3) }; }
        /// <summary>
        /// Every button runs its action inside `Proteger`, so exceptions become a message in
        /// `_mensaje` and button states are recalculated afterwards.
        /// </summary>
        private Button Boton(string texto, Action accion, bool primario = false)
        {
            var boton = new Controls.FlatActionButton { Text = texto, Width = 145 };
            boton.SetColores(primario ? Theme.Verde : Theme.Primario, Theme.PrimarioOsc);
            boton.Height = 34;
            boton.Click += (s, e) => Proteger(accion);
            return boton;
        }

        /// <summary>
        /// Read-only request. No operation id is attached, unlike writes in `Registrar`.
        /// </summary>
        private Response Leer(string accion, RecepcionSolicitud datos = null)
        {
            return _enviar(new Request { Action = accion, Recepcion = datos });
        }

        /// <summary>
        /// With a terminal, the write is delegated to it. Without one, the null-conditional yields
        /// null and the request is sent directly with a fresh 32-hex-digit operation id. The result
        /// is a number the callers use as a purchase number or a row to select.
        /// </summary>
        private int Registrar(string accion, RecepcionSolicitud datos)
        {
            return _terminal?.Registrar(accion, datos)
                   ?? _enviar(new Request { Action = accion, Recepcion = datos, Operation = Guid.NewGuid().ToString("N") }).OperationResult;
        }

        /// <summary>
        /// A missing supplier raises an exception that `Proteger` shows as the message. The folio
        /// is sent exactly as typed.
        /// </summary>
        private void Abrir()
        {
            var proveedor = _proveedores.SelectedItem as Proveedor
                ?? throw new ArgumentException("Selecciona el proveedor de la factura.");
            var response = Leer("reception-open", new RecepcionSolicitud { ProveedorId = proveedor.Id, Folio = _folio.Text });
            // `Mostrar` replaces `_recepcion`, so from here on every capture action targets the
            // opened reception.
            Mostrar(response.Recepcion);
            _mensaje.Text = "";
            _codigo.Clear();
            // Focus moves to the code box only if the reception is still open, since a confirmed
            // one disables it.
            if (_codigo.Enabled) _codigo.Focus();
        }

        private void CargarPendientes()
        {
            var response = Leer("reception-pending");
            // No display member is set, so the combo shows each item's `ToString`: supplier ·
            // folio.
            _pendientes.DataSource = response.Recepciones.Select(
                r => new PendienteItem(r)).ToList();
            // Clearing the selection means picking the same entry again still raises
            // `SelectionChangeCommitted` and reopens it.
            _pendientes.SelectedIndex = -1;
        }

        private void AbrirId(int id)
        {
            var response = Leer("reception-get", new RecepcionSolicitud { Id = id });
            Mostrar(response.Recepcion);
            _mensaje.Text = "";
            _codigo.Clear();
            if (_codigo.Enabled) _codigo.Focus();
        }

        /// <summary>
        /// Wraps a pending reception for the combo, exposing only the id needed by `AbrirId` and a
        /// display text.
        /// </summary>
        private sealed class PendienteItem
        {
            private readonly RecepcionCompartida _valor;
            public PendienteItem(RecepcionCompartida valor) { _valor = valor; }
            public int Id { get { return _valor.Id; } }
            public override string ToString() { return _valor.Proveedor + " · " + _valor.Folio; }
        }

        /// <summary>
        /// Blank input after trimming does nothing. On success the box is cleared before the
        /// reread.
        /// </summary>
        private void Escanear()
        {
            var codigo = _codigo.Text.Trim();
            if (codigo.Length == 0) return;
            try
            {
                Registrar("reception-scan", new RecepcionSolicitud { Id = _recepcion.Id, Codigo = codigo });
                _codigo.Clear();
                _mensaje.Text = "Escaneo registrado.";
                Refrescar();
            }
            finally
            {
                // Runs on failure too: the rejected code stays selected so the next scan
                // overwrites it.
                if (_codigo.Enabled) { _codigo.Focus(); _codigo.SelectAll(); }
            }
        }

        /// <summary>
        /// A modal search dialog prefilled with the current code. Its own errors appear inside the
        /// dialog and never reach `Proteger`. Choosing a product closes it with OK and adds that
        /// product.
        /// </summary>
        private void BuscarProducto()
        {
            using (var buscar = new Form())
            {
                TransferUi.Setup(buscar, "Buscar producto para recepción", 700, 460);
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                buscar.Controls.Add(layout);
                var texto = new TextBox { Text = _codigo.Text.Trim(), MaxLength = 100, Width = 310, AccessibleName = "Nombre, código o SKU" };
                var resultado = TransferUi.Grid("ProductosRecepcion");
                TransferUi.Column(resultado, "Nombre", "Producto", 240);
                TransferUi.Column(resultado, "CodigoBarras", "Código", 100);
                var info = TransferUi.Copy("", 10, false);
                var buttons = Fila();
                var consulta = Boton("Buscar", () =>
                {
                    try
                    {
                        // The typed text goes in the `Codigo` field, whether it is a name, code or
                        // SKU.
                        var productos = Leer("reception-products", new RecepcionSolicitud { Codigo = texto.Text }).Products;
                        resultado.DataSource = productos;
                        // Exactly 50 results triggers the refine hint. For example, 3 results
                        // clear the hint, and 0 shows "Sin coincidencias.".
                        info.Text = productos.Count == 0 ? "Sin coincidencias." : productos.Count == 50 ? "Hay 50 resultados. Afina la búsqueda si falta el producto." : "";
                    }
                    catch (Exception err) { info.Text = err.Message; }
                });
                // OK is set only when the current row holds a `Servicio`. Setting `DialogResult`
                // on the modal form closes it.
                var elegir = Boton("Agregar a recepción", () => { if (resultado.CurrentRow?.DataBoundItem is Servicio) { buscar.DialogResult = DialogResult.OK; } });
                resultado.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) elegir.PerformClick(); };
                buttons.Controls.AddRange(new Control[] { Etiqueta("Nombre, código o SKU"), texto, consulta });
                layout.Controls.Add(buttons, 0, 0);
                layout.Controls.Add(resultado, 0, 1);
                var acciones = Fila();
                acciones.Controls.AddRange(new Control[] { elegir, info });
                layout.Controls.Add(acciones, 0, 2);
                // Enter in the dialog runs the search rather than choosing a product.
                buscar.AcceptButton = consulta;
                // Searches immediately with the prefilled text, then puts the cursor back in the
                // search box.
                buscar.Shown += (s, e) => { consulta.PerformClick(); texto.Focus(); texto.SelectAll(); };
                // `Agregar` ignores a null product, so an OK without a row adds nothing.
                if (AbrirDialogo(buscar) == DialogResult.OK) Agregar(resultado.CurrentRow?.DataBoundItem as Servicio);
            }
        }

        private void NuevoProducto()
        {
            // Categories are requested before the dialog opens. If that request fails, no dialog
            // appears.
            using (var alta = new AltaRecepcionForm(_codigo.Text.Trim(), Leer("reception-categories").Categories))
            {
                if (AbrirDialogo(alta) != DialogResult.OK) return;
                // The returned number is passed to `Refrescar` as the `ServicioId` to select, so
                // the new product's line becomes current.
                var id = Registrar("reception-product-new", new RecepcionSolicitud { Id = _recepcion.Id, Alta = alta.Producto });
                _codigo.Clear();
                _mensaje.Text = "Producto creado en la recepción. Escanéalo o captura la cantidad recibida.";
                Refrescar(id);
            }
        }

        /// <summary>
        /// Adds the product as a line. The reread then selects it by its id.
        /// </summary>
        private void Agregar(Servicio producto)
        {
            if (producto == null) return;
            Registrar("reception-add", new RecepcionSolicitud { Id = _recepcion.Id, ServicioId = producto.Id });
            _codigo.Clear();
            _mensaje.Text = "Producto en la recepción. Escanea las piezas o edita la cantidad de la partida.";
            Refrescar(producto.Id);
        }

        /// <summary>
        /// The partida comes from the row `Tag` set in `Mostrar`. It is null when no row is
        /// current.
        /// </summary>
        private PartidaRecepcion Seleccion { get { return _grid.CurrentRow?.Tag as PartidaRecepcion; } }

        private void Editar()
        {
            var linea = Seleccion;
            if (linea == null) return;
            // The id and revision are taken before the dialogs open. Polling is paused meanwhile,
            // so they match what the user saw when starting the edit.
            var request = new RecepcionSolicitud { Id = _recepcion.Id, Revision = _recepcion.Revision, ServicioId = linea.ServicioId };
            _dialogo = true;
            try
            {
                // Any unit other than "kg" is labelled as pieces in the prompt.
                var unidad = linea.Unidad == "kg" ? "kg" : "piezas";
                var cantidad = NumeroRecepcionForm.Pedir(this, "Cantidad recibida", "Cantidad en " + unidad, linea.Cantidad);
                // Cancelling either prompt returns before anything is sent. The `finally` still
                // clears `_dialogo`.
                if (!cantidad.HasValue) return;
                var costo = NumeroRecepcionForm.Pedir(this, "Costo de la partida", "Costo unitario según la factura", linea.CostoUnitario);
                if (!costo.HasValue) return;
                request.Cantidad = cantidad.Value;
                request.CostoUnitario = costo.Value;
            }
            finally { _dialogo = false; }
            Registrar("reception-line", request);
            _mensaje.Text = "Partida actualizada.";
            Refrescar(linea.ServicioId);
        }

        private void Quitar()
        {
            var linea = Seleccion;
            if (linea == null) return;
            // Removes the selected line, sending the revision currently shown. The reread
            // afterwards selects no particular row.
            Registrar("reception-remove", new RecepcionSolicitud { Id = _recepcion.Id, Revision = _recepcion.Revision, ServicioId = linea.ServicioId });
            _mensaje.Text = "Partida retirada de la recepción.";
            Refrescar();
        }

        private void Confirmar()
        {
            var request = new RecepcionSolicitud
            {
                Id = _recepcion.Id,
                Revision = _recepcion.Revision,
                Pago = new[] { MetodoPago.Credito, MetodoPago.Efectivo, MetodoPago.Tarjeta }[_pago.SelectedIndex]
            };
            // The total in the prompt is summed locally from the shown lines, the same way
            // `Mostrar` totals them.
            var total = _recepcion.Partidas.Sum(l => l.Importe);
            // "No" is the default button, so Enter alone does not confirm.
            if (MessageBox.Show(this, "¿Confirmar la factura " + _recepcion.Folio + " por " + Dinero(total) + "? Se registrará la compra y se sumarán las cantidades al inventario.",
                "Confirmar factura", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var compra = Registrar("reception-confirm", request);
            // Set before the reread, so the flag stays true even if that refresh then fails.
            CompraConfirmada = true;
            _mensaje.Text = "Compra #" + compra + " registrada. Inventario actualizado.";
            Refrescar();
        }

        /// <summary>
        /// Replays the terminal's saved request. The button is visible only while such a request
        /// exists, which requires a terminal.
        /// </summary>
        private void Recuperar()
        {
            var request = _terminal.Pendiente;
            if (request?.Recepcion == null) return;
            var resultado = _terminal.Recuperar();
            // A recovered confirmation counts as confirmed for the caller. A recovered scan clears
            // the code that was left in the box.
            if (request.Action == "reception-confirm")
                CompraConfirmada = true;
            if (request.Action == "reception-scan")
                _codigo.Clear();
            _mensaje.Text = request.Action == "reception-confirm"
                ? "Compra #" + resultado + " confirmada. Inventario actualizado."
                : "Se recuperó el registro guardado.";
            // Refreshes only when the recovered request belongs to the reception on screen.
            if (_recepcion?.Id == request.Recepcion.Id)
                Refrescar();
        }

        /// <summary>
        /// Marks a modal as open so the timer poll does nothing until it closes, even if
        /// `ShowDialog` throws.
        /// </summary>
        private DialogResult AbrirDialogo(Form form)
        {
            _dialogo = true;
            try { return form.ShowDialog(this); }
            finally { _dialogo = false; }
        }

        /// <summary>
        /// Rereads the shown reception from the server. It requires `_recepcion` to be set. Without
        /// an explicit id, `Mostrar` keeps the current row selected.
        /// </summary>
        private void Refrescar(int? seleccionar = null)
        {
            var actual = Leer("reception-get", new RecepcionSolicitud { Id = _recepcion.Id }).Recepcion;
            Mostrar(actual, seleccionar);
        }

        /// <summary>
        /// Skips the poll when one is already running, a dialog is open, nothing is shown, or the
        /// purchase is confirmed. The read runs on the thread pool, and the code after `await`
        /// resumes on the UI thread.
        /// </summary>
        private async Task ActualizarDeOtraCaja()
        {
            var vista = _recepcion;
            if (_consultando || _dialogo || vista == null || vista.CompraId.HasValue) return;
            _consultando = true;
            try
            {
                var actual = await Task.Run(() => Leer("reception-get",
                    new RecepcionSolicitud { Id = vista.Id }).Recepcion);
                // Redraws only when the same reception is still shown and the server revision is
                // higher. For example, shown revision 4 and fetched 5 redraws, while fetched 4
                // leaves the screen alone.
                if (!_cerrando && !_dialogo && _recepcion?.Id == actual.Id && actual.Revision > _recepcion.Revision)
                    Mostrar(actual);
            }
            catch (Exception)
            {
                // Failures are reported but not rethrown, and the next tick retries.
                if (!_cerrando) _mensaje.Text = "No se pudo consultar la recepción. Se volverá a intentar.";
            }
            finally { _consultando = false; }
        }

        private void Mostrar(RecepcionCompartida actual, int? seleccionar = null)
        {
            // The explicit id wins. Otherwise the current row's product is reselected after the
            // grid is rebuilt.
            var seleccion = seleccionar ?? Seleccion?.ServicioId;
            // Detects a confirmation made elsewhere: the same reception that was unconfirmed now
            // has a purchase id. `|=` keeps any earlier true.
            var confirmacion = _recepcion?.Id == actual.Id && _recepcion.CompraId == null && actual.CompraId != null;
            CompraConfirmada |= confirmacion;
            _recepcion = actual;
            _grid.Rows.Clear();
            foreach (var linea in actual.Partidas)
            {
                // Zero shows "Por contar". For example, 2.5 in kg shows "2.5 kg", and 3 pieces
                // shows "3".
                var detalle = linea.Cantidad == 0 ? "Por contar" : linea.Cantidad.ToString("0.###") + (linea.Unidad == "kg" ? " kg" : "");
                // The "Inactivo" mark appears only on unavailable products while the reception is
                // still unconfirmed.
                var row = _grid.Rows.Add(linea.Nombre + (linea.Disponibilidad || actual.CompraId != null ? "" : " · Inactivo"), detalle, Dinero(linea.CostoUnitario), Dinero(linea.Importe));
                _grid.Rows[row].Tag = linea;
                if (linea.ServicioId == seleccion) _grid.CurrentCell = _grid.Rows[row].Cells[0];
            }
            var total = Dinero(actual.Partidas.Sum(l => l.Importe));
            var etapa = actual.CompraId == null ? "En captura" : "Confirmada · Compra #" + actual.CompraId;
            _estado.Text = actual.Proveedor + " · Factura " + actual.Folio + " · " + etapa + " · " + total;
            ActualizarBotones();
        }

        private void ActualizarBotones()
        {
            // Capture controls work only for an opened, unconfirmed reception.
            bool abierta = _recepcion != null && _recepcion.CompraId == null;
            _codigo.Enabled = _escanear.Enabled = _buscar.Enabled = _pago.Enabled = abierta;
            _alta.Enabled = abierta && _puedeDarAlta;
            _editar.Enabled = _quitar.Enabled = abierta && Seleccion != null;
            // Confirming needs at least one line, and every line counted above zero with an
            // available product. For example, a single line at zero quantity keeps it disabled.
            _confirmar.Enabled = abierta && _recepcion.Partidas.Count > 0 &&
                                 _recepcion.Partidas.All(l => l.Cantidad > 0 && l.Disponibilidad);
            // The button stays hidden unless the terminal holds a pending record tied to a
            // reception.
            _recuperar.Visible = _terminal?.Pendiente?.Recepcion != null;
        }

        /// <summary>
        /// Runs a UI action and turns any exception into the status message. When a pending record
        /// exists, it tells the user to recover it first. Buttons are always recalculated
        /// afterwards.
        /// </summary>
        private void Proteger(Action accion)
        {
            try { accion(); }
            catch (Exception error)
            {
                _mensaje.Text = error.Message;
                if (_terminal?.Pendiente?.Recepcion != null)
                {
                    _mensaje.Text += " Usa Recuperar registro antes de continuar.";
                }
            }
            finally { ActualizarBotones(); }
        }
    }
}
