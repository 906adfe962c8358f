/*
 * Lets the user view, add and edit the destinations that laundry is sent to for outsourced
 * processing. The grid lists the destinations returned by Destinos(false), and each row's Tag
 * holds its DestinoMaquila. Clicking a row calls Editar, which copies that object into the edit
 * fields and remembers it in _actual. Nuevo calls Limpiar, which clears _actual so the next save
 * creates a new object. Guardar validates the fields, writes them into _actual or a new instance,
 * saves it through MaquilaSrv and then calls Cargar, which rebuilds the grid and returns the form
 * to new-destination mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Catálogo de sucursales / talleres a los que se envía la ropa en maquila.
    /// Cada uno puede tener su WhatsApp donde se le manda la relación de ropa.</summary>
    public class DestinosMaquilaForm : ModalForm
    {
        private readonly AppServices _app;
        private DataGridView _grid;
        private TextBox _nombre, _tel, _dir;
        private CheckBox _activo;
        private Label _lblModo;
        /// <summary>
        /// The destination being edited, or null when the fields describe a new one; Guardar writes
        /// into this same instance.
        /// </summary>
        private DestinoMaquila _actual;
        /// <summary>
        /// Becomes true after the first successful save and is never reset, so the caller can tell
        /// whether the catalog changed while the dialog was open.
        /// </summary>
        public bool Cambio { get; private set; }

        public DestinosMaquilaForm(AppServices app) : base("Destinos de maquila (sucursales / talleres)", 600, 560)
        {
            _app = app;
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
            BtnCancelar.Text = "Cerrar";
            Cargar();
        }

        private void ConstruirCuerpo()
        {
            int left = 16, top = 8;
            _grid = new DataGridView { Location = new Point(left, top), Size = new Size(568, 190) };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("nombre", "Nombre");
            _grid.Columns.Add("telefono", "Teléfono");
            _grid.Columns.Add("direccion", "Dirección");
            _grid.Columns.Add("activo", "Activo");
            _grid.Columns["telefono"].FillWeight = 60; _grid.Columns["activo"].FillWeight = 40;
            // A RowIndex below zero means the header was clicked. Only rows whose Tag holds a
            // DestinoMaquila are loaded for editing.
            _grid.CellClick += (s, e) => { if (e.RowIndex < 0) return; if (_grid.Rows[e.RowIndex].Tag is DestinoMaquila d) Editar(d); };
            Body.Controls.Add(_grid);
            // Moves below the 190-pixel grid and leaves a 10-pixel gap.
            top += 200;

            _lblModo = new Label { Location = new Point(left, top), AutoSize = true, Font = Theme.Fuente(9.5f, FontStyle.Bold), ForeColor = Theme.PrimarioOsc, Text = "Nuevo destino" };
            // Placed at left + 468 = 484 with a width of 100, so its right edge (584) lines up
            // with the grid's right edge (16 + 568).
            var bNew = new Button { Text = "Nuevo", Location = new Point(left + 468, top - 4), Size = new Size(100, 28), Font = Theme.Fuente(9f, FontStyle.Regular) };
            bNew.Click += (s, e) => { _grid.ClearSelection(); Limpiar(); };
            Body.Controls.Add(_lblModo); Body.Controls.Add(bNew);
            top += 30;

            Body.Controls.Add(Theme.Etiqueta("Nombre *", true, 9.5f).Pos(left, top));
            _nombre = Theme.TextBox(320); _nombre.Location = new Point(left, top + 22); Body.Controls.Add(_nombre);
            Body.Controls.Add(Theme.Etiqueta("Teléfono (WhatsApp)", true, 9.5f).Pos(left + 340, top));
            _tel = Theme.TextBox(228); _tel.Location = new Point(left + 340, top + 22); Body.Controls.Add(_tel);
            top += 58;
            Body.Controls.Add(Theme.Etiqueta("Dirección", true, 9.5f).Pos(left, top));
            _dir = Theme.TextBox(568); _dir.Location = new Point(left, top + 22); Body.Controls.Add(_dir);
            top += 58;
            _activo = new CheckBox { Text = "Activo (aparece en la lista de destinos)", Location = new Point(left, top), AutoSize = true, Checked = true, Font = Theme.Fuente(9.5f, FontStyle.Regular) };
            Body.Controls.Add(_activo);
        }

        private void Cargar()
        {
            _grid.Rows.Clear();
            foreach (var d in _app.MaquilaSrv.Destinos(false))
            {
                int i = _grid.Rows.Add(d.Nombre, d.Telefono, d.Direccion, d.Activo ? "Sí" : "No");
                _grid.Rows[i].Tag = d;
                // Inactive destinations stay in the list but are drawn in a dimmer text color.
                if (!d.Activo) _grid.Rows[i].DefaultCellStyle.ForeColor = Theme.TextoTenue;
            }
            // Reloading also clears the edit fields, so after a save the form is ready for a new
            // destination.
            _grid.ClearSelection(); Limpiar();
        }
        private void Editar(DestinoMaquila d) { _actual = d; _lblModo.Text = "Editando: " + d.Nombre; _nombre.Text = d.Nombre ?? ""; _tel.Text = d.Telefono ?? ""; _dir.Text = d.Direccion ?? ""; _activo.Checked = d.Activo; }
        private void Limpiar() { _actual = null; _lblModo.Text = "Nuevo destino"; _nombre.Text = ""; _tel.Text = ""; _dir.Text = ""; _activo.Checked = true; }
        private void Guardar()
        {
            if (string.IsNullOrWhiteSpace(_nombre.Text)) { MessageBox.Show(this, "Capture el nombre del destino."); _nombre.Focus(); return; }
            // The phone number is optional and is checked only when it is filled in, using the
            // WhatsApp area code from the ticket settings.
            if (!string.IsNullOrWhiteSpace(_tel.Text) && !WhatsAppLauncher.TelefonoValido(_tel.Text, _app.ConfiguracionSrv.ObtenerTicket().WhatsAppLada))
            { MessageBox.Show(this, "El teléfono debe tener 10 dígitos (o el número completo con país) para poder mandar la relación por WhatsApp."); _tel.Focus(); return; }
            try
            {
                var d = _actual ?? new DestinoMaquila();
                // Because d may be the object held in a grid row's Tag, that row's object changes
                // in memory here, before GuardarDestino runs.
                d.Nombre = _nombre.Text.Trim(); d.Telefono = _tel.Text.Trim(); d.Direccion = _dir.Text.Trim(); d.Activo = _activo.Checked;
                _app.MaquilaSrv.GuardarDestino(d);
                // Cambio is set and the grid is reloaded only when GuardarDestino returns without
                // an exception.
                Cambio = true; Cargar();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo guardar"); }
        }
    }
}
