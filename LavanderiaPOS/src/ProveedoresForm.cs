/*
 * Two WinForms dialogs for suppliers: a list that loads every supplier returned by the service
 * into a grid, and an editor for one supplier. Each grid row's Tag holds its Proveedor, and
 * double-click, Seleccionar and Editar all read it back from the current row. In selection mode
 * the list stores the chosen supplier in Seleccionado and closes with OK. Otherwise it opens the
 * editor on a freshly fetched copy and reloads the grid when the editor returns OK. The editor
 * copies trimmed text into the supplier, then creates or updates it depending on its Id.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Maestro de proveedores. Puede abrirse en modo selección.</summary>
    public class ProveedoresForm : AppForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// Decides whether the Seleccionar button exists and whether double-click selects or edits.
        /// </summary>
        private readonly bool _modoSeleccion;
        private DataGridView _grid;
        /// <summary>
        /// Set only in selection mode, just before closing with OK; callers read it after
        /// ShowDialog returns OK.
        /// </summary>
        public Proveedor Seleccionado { get; private set; }

        public ProveedoresForm(AppServices app, bool modoSeleccion = false)
        {
            _app = app; _modoSeleccion = modoSeleccion;
            ConstruirUI();
            // Must follow ConstruirUI, since Cargar fills the grid built there.
            Cargar();
        }

        private void ConstruirUI()
        {
            this.Text = "Proveedores";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 520);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente();

            var header = Theme.Header("Proveedores");
            Controls.Add(header);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("nombre", "Nombre");
            _grid.Columns.Add("telefono", "Teléfono");
            _grid.Columns.Add("contacto", "Contacto");
            // RowIndex is -1 for the column header row, so double-clicking a header does nothing.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) AccionPrincipal(); };

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            body.Controls.Add(_grid);
            Controls.Add(body);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 64,
                BackColor = Color.FromArgb(236, 239, 241),
                Padding = new Padding(10), WrapContents = false
            };

            if (_modoSeleccion)
                footer.Controls.Add(Btn("Seleccionar", Theme.Verde, Theme.VerdeHover, (s, e) => AccionPrincipal()));
            footer.Controls.Add(Btn("Nuevo", Theme.Verde, Theme.VerdeHover, (s, e) => Editar(null)));
            // With no current row, Seleccion returns null and there is nothing to edit.
            footer.Controls.Add(Btn("Editar", Theme.Primario, Theme.PrimarioOsc, (s, e) => { var p = Seleccion(); if (p != null) Editar(p); }));
            footer.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(footer);
            // Moving the header to the back makes it dock first, so it keeps the top edge and the
            // Fill body takes only the space left over.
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
            _grid.Rows.Clear();
            foreach (var p in _app.ProveedorSrv.Listar(true))
            {
                int idx = _grid.Rows.Add(p.Nombre, p.Telefono, p.Contacto);
                // Keeping the object on the row lets Seleccion recover the supplier without
                // matching rows by index or text.
                _grid.Rows[idx].Tag = p;
            }
        }

        /// <summary>
        /// Yields null when the grid is empty, has no current row, or the row's Tag is not a
        /// Proveedor.
        /// </summary>
        private Proveedor Seleccion() => _grid.CurrentRow?.Tag as Proveedor;

        private void AccionPrincipal()
        {
            var p = Seleccion(); if (p == null) return;
            if (_modoSeleccion) { Seleccionado = p; DialogResult = DialogResult.OK; Close(); }
            else Editar(p);
        }

        private void Editar(Proveedor p)
        {
            // The editor gets the stored supplier, so a failed save leaves the row's object as it was.
            using (var f = new ProveedorEditForm(_app, p == null ? null : _app.ProveedorSrv.Obtener(p.Id)))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
    }

    /// <summary>Alta / edición de proveedor.</summary>
    public class ProveedorEditForm : ModalForm
    {
        private readonly AppServices _app;
        private readonly Proveedor _prov;
        private TextBox _nombre, _tel, _contacto, _dir, _obs;

        public ProveedorEditForm(AppServices app, Proveedor p)
            : base(p == null ? "Nuevo proveedor" : "Editar proveedor", 460, 420)
        {
            // A new Proveedor gets no Id assignment here, so Guardar creates it when its Id is 0.
            _app = app; _prov = p ?? new Proveedor();
            int y = 8;
            _nombre = Campo("Nombre *", _prov.Nombre, ref y);
            _tel = Campo("Teléfono", _prov.Telefono, ref y);
            _contacto = Campo("Contacto", _prov.Contacto, ref y);
            _dir = Campo("Dirección", _prov.Direccion, ref y);
            _obs = Campo("Observaciones", _prov.Observaciones, ref y);
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private TextBox Campo(string et, string val, ref int y)
        {
            Body.Controls.Add(Theme.Etiqueta(et).Pos(16, y));
            // Null properties show as empty boxes.
            var t = Theme.TextBox(390); t.Location = new Point(16, y + 22); t.Text = val ?? "";
            Body.Controls.Add(t);
            // Each field takes 60 pixels, with the label at y and the box at y + 22. The five
            // fields therefore start at y = 8, 68, 128, 188 and 248.
            y += 60;
            return t;
        }

        private void Guardar()
        {
            try
            {
                // Values go into _prov before saving, so after a failure the object already holds
                // the edits and the next Guardar sends them again.
                _prov.Nombre = _nombre.Text.Trim();
                _prov.Telefono = _tel.Text.Trim();
                _prov.Contacto = _contacto.Text.Trim();
                _prov.Direccion = _dir.Text.Trim();
                _prov.Observaciones = _obs.Text.Trim();
                // An Id of 0 means the supplier has not been stored yet.
                if (_prov.Id == 0) _app.ProveedorSrv.Crear(_prov);
                else _app.ProveedorSrv.Actualizar(_prov);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
