/*
 * Shows a customer list whose grid is refilled from ClienteSrv.Buscar, passing the search box text
 * and a limit of 50, with each row showing that customer's balance. It also opens an edit dialog
 * for new or existing customers. ClientesForm stores each Cliente in its grid row's Tag, so
 * double-click, Seleccionar and Editar all read the customer back from the current row. In
 * selection mode the chosen customer is exposed through Seleccionado with an OK dialog result;
 * otherwise the main action opens the editor. ClienteEditForm copies its text boxes into its
 * customer on Guardar and calls Crear or Actualizar depending on whether Id is 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    public class ClientesForm : AppForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// When true, the window changes its title, gains a Seleccionar button, and makes
        /// double-click return the customer instead of editing it.
        /// </summary>
        private readonly bool _modoSeleccion;
        private DataGridView _grid;
        private TextBox _txtBuscar;

        /// <summary>
        /// Set only by AccionPrincipal in selection mode, so it stays null when the window is left
        /// through Cerrar; callers should check for an OK dialog result first.
        /// </summary>
        public Cliente Seleccionado { get; private set; }

        public ClientesForm(AppServices app, bool modoSeleccion = false)
        {
            _app = app;
            _modoSeleccion = modoSeleccion;
            ConstruirUI();
            // Cargar must run after ConstruirUI because it reads _txtBuscar and fills _grid, which
            // are both created there.
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = _modoSeleccion ? "Seleccionar cliente" : "Clientes";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var header = Theme.Header(_modoSeleccion ? "Seleccionar cliente" : "Clientes");
            Controls.Add(header);

            var barra = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new Padding(12) };
            barra.Controls.Add(Theme.Etiqueta("Buscar (nombre o teléfono):", true).Pos(12, 16));
            _txtBuscar = Theme.TextBox(280);
            _txtBuscar.Location = new Point(220, 12);
            // Every keystroke reloads the grid, which costs one Buscar call plus one Saldo call
            // for each customer returned.
            _txtBuscar.TextChanged += (s, e) => Cargar();
            barra.Controls.Add(_txtBuscar);
            Controls.Add(barra);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("nombre", "Nombre");
            _grid.Columns.Add("telefono", "Teléfono");
            _grid.Columns.Add("direccion", "Dirección");
            _grid.Columns.Add("saldo", "Saldo");
            _grid.Columns["saldo"].FillWeight = 40;
            // RowIndex is -1 when the header is double-clicked, so that case does nothing.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) AccionPrincipal(); };
            var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            wrap.Controls.Add(_grid);
            Controls.Add(wrap);

            var pie = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.FromArgb(236, 239, 241),
                Padding = new Padding(10),
                WrapContents = false
            };
            if (_modoSeleccion)
                pie.Controls.Add(Btn("Seleccionar", Theme.Verde, Theme.VerdeHover, (s, e) => AccionPrincipal()));
            pie.Controls.Add(Btn("Nuevo", Theme.Verde, Theme.VerdeHover, (s, e) => Editar(null)));
            pie.Controls.Add(Btn("Editar", Theme.Primario, Theme.PrimarioOsc, (s, e) => { var c = Seleccion(); if (c != null) Editar(c); }));
            pie.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(pie);
            // Docked controls are laid out from the back of the z-order. Sending barra and then
            // header to the back docks header at the very top with barra just below it, and the
            // fill panel takes the remaining space.
            barra.SendToBack();
            header.SendToBack();
        }

        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            var btn = new FlatActionButton { Text = t, Size = new Size(130, 44), Margin = new Padding(6, 0, 6, 0) };
            btn.SetColores(b, h);
            btn.Click += onClick;
            return btn;
        }

        private void Cargar()
        {
            // Clearing the rows also drops their Tag references, so the current row resets on
            // every reload.
            _grid.Rows.Clear();
            foreach (var c in _app.ClienteSrv.Buscar(_txtBuscar.Text, 50))
            {
                // The custom format prints the balance with two decimals behind a dollar sign, so
                // 12.5 becomes $12.50.
                int i = _grid.Rows.Add(c.Nombre, c.Telefono, c.Direccion, _app.ClienteSrv.Saldo(c.Id).ToString("$0.00"));
                _grid.Rows[i].Tag = c;
            }
        }

        private Cliente Seleccion()
        {
            // Returns null when there is no current row or its Tag holds no Cliente; every caller
            // checks for this.
            return _grid.CurrentRow?.Tag as Cliente;
        }

        private void AccionPrincipal()
        {
            var c = Seleccion();
            if (c == null) return;
            if (_modoSeleccion)
            {
                Seleccionado = c;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                Editar(c);
            }
        }

        private void Editar(Cliente c)
        {
            // A null customer (Nuevo) opens the dialog as a new one. The grid reloads only on OK.
            // The editor gets the stored customer, so a failed save leaves the row's object as it was.
            using (var f = new ClienteEditForm(_app, c == null ? null : _app.ClienteSrv.Obtener(c.Id)))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
    }

    public class ClienteEditForm : ModalForm
    {
        private readonly AppServices _app;
        private readonly Cliente _cliente;
        private TextBox _nombre, _tel, _correo, _dir, _obs;

        public ClienteEditForm(AppServices app, Cliente c)
            : base(c == null ? "Nuevo cliente" : "Editar cliente", 460, 440)
        {
            _app = app;
            // A null argument gives a fresh Cliente, which Guardar creates rather than updates
            // while its Id is 0.
            _cliente = c ?? new Cliente();
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private void ConstruirCuerpo()
        {
            // Each Campo puts its label at y and the text box 22 pixels lower, then advances y by
            // 64, so the five fields start at 8, 72, 136, 200 and 264.
            int y = 8;
            _nombre = Campo("Nombre *", _cliente.Nombre, ref y);
            _tel = Campo("Teléfono", _cliente.Telefono, ref y);
            _correo = Campo("Correo", _cliente.Correo, ref y);
            _dir = Campo("Dirección", _cliente.Direccion, ref y);
            _obs = Campo("Observaciones", _cliente.Observaciones, ref y);
        }

        private TextBox Campo(string et, string val, ref int y)
        {
            Body.Controls.Add(Theme.Etiqueta(et, true).Pos(16, y));
            var t = Theme.TextBox(390);
            t.Location = new Point(16, y + 22);
            // Null properties are shown as empty boxes.
            t.Text = val ?? "";
            Body.Controls.Add(t);
            y += 64;
            return t;
        }

        private void Guardar()
        {
            try
            {
                // The edited values are written into _cliente before the service call, so if that
                // call throws, the object keeps them and the open dialog can simply retry.
                _cliente.Nombre = _nombre.Text.Trim();
                _cliente.Telefono = _tel.Text.Trim();
                _cliente.Correo = _correo.Text.Trim();
                _cliente.Direccion = _dir.Text.Trim();
                _cliente.Observaciones = _obs.Text.Trim();
                // An Id of 0 marks a customer that has not been stored yet.
                if (_cliente.Id == 0) _app.ClienteSrv.Crear(_cliente);
                else _app.ClienteSrv.Actualizar(_cliente);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the message is shown and DialogResult is never set to OK here, so the
                // list does not reload.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
