/*
 * Lists user accounts in a grid and lets them be created, edited, deactivated or reactivated
 * through the session service, with UsuarioEditForm as the add/edit dialog. UsuariosForm builds
 * its layout and then requires the "usuarios.crear" permission before loading anything. Without
 * that permission it shows the message and closes as soon as it appears. Each grid row carries its
 * Usuario in Tag, and Seleccion reads the current row's Tag, so the buttons and the status
 * button's label all follow the highlighted row. Every successful change reloads the whole list
 * through Cargar.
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
    /// <summary>Gestión de usuarios y roles.</summary>
    public class UsuariosForm : AppForm
    {
        private readonly AppServices _app;
        private DataGridView _grid;
        private FlatActionButton _btnEstado;

        public UsuariosForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            // Close is deferred to the Shown event so the caller's Show or ShowDialog still runs.
            // The refused form is never filled with users.
            try { _app.Sesion.ExigirPermiso("usuarios.crear"); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Shown += (s, e) => Close();
                return;
            }
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Usuarios y permisos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var header = Theme.Header("Usuarios y permisos");
            Controls.Add(header);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("nombre", "Nombre");
            _grid.Columns.Add("usuario", "Usuario");
            _grid.Columns.Add("rol", "Rol");
            _grid.Columns.Add("activo", "Estado");
            _grid.Columns.Add("aviso", "Aviso");
            _grid.SelectionChanged += (s, e) => ActualizarAccionEstado();
            // Clicks on the column header report a RowIndex of -1 and are ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(Seleccion()); };
            var pGrid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            pGrid.Controls.Add(_grid);
            Controls.Add(pGrid);

            var pBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10), WrapContents = false };
            pBtns.Controls.Add(Btn("Nuevo", Theme.Verde, Theme.VerdeHover, (s, e) => Editar(null)));
            pBtns.Controls.Add(Btn("Editar", Theme.Primario, Theme.PrimarioOsc, (s, e) => { var u = Seleccion(); if (u != null) Editar(u); }));
            // This button is kept in a field because its text switches between Desactivar and
            // Reactivar to match the selected row.
            _btnEstado = Btn("Desactivar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => CambiarEstado());
            pBtns.Controls.Add(_btnEstado);
            pBtns.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(pBtns);
            // Moving the header to the back of the z-order makes it dock first, so it claims the
            // top edge before the grid panel and the bottom strip.
            header.SendToBack();
        }

        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            var x = new FlatActionButton { Text = t, Size = new Size(130, 44), Margin = new Padding(6, 0, 6, 0) };
            x.SetColores(b, h);
            x.Click += onClick;
            return x;
        }

        private void Cargar()
        {
            _grid.Rows.Clear();
            List<Usuario> usuarios = _app.Sesion.ListarUsuarios();
            // Names are grouped by their NombreUsuario.Clave key rather than by raw text. Every
            // account in a group of two or more gets the rename warning. For example, three
            // accounts sharing a key are all flagged.
            List<string> duplicados = usuarios
                .GroupBy(u => NombreUsuario.Clave(u.NombreUsuario))
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            foreach (var u in usuarios)
            {
                int fila = _grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre,
                    u.Activo ? "Activa" : "Desactivada",
                    duplicados.Contains(NombreUsuario.Clave(u.NombreUsuario)) ? "Nombre duplicado: renombrar" : "");
                // Storing the Usuario in Tag lets Seleccion return it without another lookup.
                _grid.Rows[fila].Tag = u;
                if (!u.Activo) _grid.Rows[fila].DefaultCellStyle.ForeColor = Theme.TextoTenue;
            }
            // The button is refreshed after the reload because the current row may now be a
            // different user, or none.
            ActualizarAccionEstado();
        }

        private void ActualizarAccionEstado()
        {
            // This guards SelectionChanged calls that can arrive before ConstruirUI has created
            // _btnEstado.
            if (_btnEstado == null) return;
            Usuario u = Seleccion();
            _btnEstado.Enabled = u != null;
            // With no selection the button is disabled and reads Desactivar.
            _btnEstado.Text = u != null && !u.Activo ? "Reactivar" : "Desactivar";
        }

        private void CambiarEstado()
        {
            Usuario u = Seleccion(); if (u == null) return;
            string action = u.Activo ? "desactivar" : "reactivar";
            string consequence = u.Activo
                ? "La cuenta no podrá iniciar sesión."
                : "La cuenta podrá iniciar sesión con su contraseña actual.";
            if (MessageBox.Show(this, "¿Desea " + action + " la cuenta '" + u.NombreUsuario + "'?\n\n" + consequence,
                "Estado de la cuenta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The new state is the opposite of the value loaded into the row. On success the
                // grid reloads. On failure the service's message is shown and the grid stays as it
                // was.
                _app.Sesion.CambiarEstadoUsuario(u.Id, !u.Activo);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo cambiar el estado"); }
        }

        private Usuario Seleccion()
        {
            // Returns null when there is no current row or when its Tag is not a Usuario.
            return _grid.CurrentRow?.Tag as Usuario;
        }

        private void Editar(Usuario u)
        {
            using (var form = new UsuarioEditForm(_app, u))
            {
                // Only an OK result reloads the list. Cancelling leaves the grid untouched.
                if (form.ShowDialog(this) == DialogResult.OK) Cargar();
            }
        }
    }

    /// <summary>Alta/edición de un usuario.</summary>
    public class UsuarioEditForm : ModalForm
    {
        private readonly AppServices _app;
        private readonly Usuario _usuario;
        private readonly bool _esNuevo;
        private TextBox _nombre, _usr, _pass;
        private ComboBox _cboRol;
        private CheckBox _chkActivo;

        /// <summary>
        /// A null u means a new account. The title, password label, checkbox availability and the
        /// branch taken in Guardar all follow _esNuevo.
        /// </summary>
        public UsuarioEditForm(AppServices app, Usuario u) : base(u == null ? "Nuevo usuario" : "Editar usuario", 440, 420)
        {
            _app = app;
            // The form edits a copy of the listed user, so a failed or cancelled save leaves the
            // Usuario held by the grid row unchanged.
            _usuario = u == null ? null : new Usuario { Id = u.Id, Nombre = u.Nombre, NombreUsuario = u.NombreUsuario, RolId = u.RolId, Activo = u.Activo, FechaCreacion = u.FechaCreacion };
            _esNuevo = u == null;
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private void ConstruirCuerpo()
        {
            int y = 8;
            _nombre = Campo("Nombre completo *", _usuario?.Nombre, ref y);
            _usr = Campo("Usuario *", _usuario?.NombreUsuario, ref y);
            // The existing password is never loaded, so the box always starts empty.
            _pass = Campo(_esNuevo ? "Contraseña *" : "Contraseña (en blanco = no cambiar)", "", ref y);
            _pass.UseSystemPasswordChar = true;

            // Rol
            Body.Controls.Add(Theme.Etiqueta("Rol", true).Pos(16, y));
            _cboRol = new ComboBox { Location = new Point(16, y + 22), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            foreach (var r in _app.Sesion.ListarRoles())
            {
                _cboRol.Items.Add(new ItemCombo(r.Id, r.Nombre));
                // The role matching RolId is selected while the list fills. A new user, or a RolId
                // that is not listed, falls back to the first role below. An empty role list
                // leaves nothing selected, and Guardar rejects that.
                if (_usuario != null && r.Id == _usuario.RolId) _cboRol.SelectedIndex = _cboRol.Items.Count - 1;
            }
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0) _cboRol.SelectedIndex = 0;
            Body.Controls.Add(_cboRol); y += 58;

            // For an existing account the checkbox is disabled and only shows the loaded state.
            _chkActivo = new CheckBox
            {
                Text = "Cuenta activa (permite iniciar sesión)",
                Enabled = _esNuevo,
                Location = new Point(16, y),
                AutoSize = true,
                Checked = _usuario?.Activo ?? true,
                Font = Theme.Fuente(9.5f)
            };
            Body.Controls.Add(_chkActivo);
            if (!_esNuevo)
            {
                Body.Controls.Add(new Label
                {
                    Text = "Use Desactivar o Reactivar en la lista de usuarios.",
                    Location = new Point(16, y + 28),
                    Size = new Size(395, 32),
                    ForeColor = Theme.TextoTenue
                });
            }
        }

        /// <summary>
        /// Adds a label and a 390-wide box at y, then moves y down by 56. The ref parameter lets
        /// each call continue where the previous field ended.
        /// </summary>
        private TextBox Campo(string et, string val, ref int y)
        {
            Body.Controls.Add(Theme.Etiqueta(et, true).Pos(16, y));
            var tb = Theme.TextBox(390);
            tb.Location = new Point(16, y + 22);
            tb.Text = val ?? "";
            Body.Controls.Add(tb);
            y += 56;
            return tb;
        }

        private void Guardar()
        {
            // A whitespace-only name or user counts as empty. The password is checked afterwards,
            // and only for new accounts.
            if (string.IsNullOrWhiteSpace(_nombre.Text) || string.IsNullOrWhiteSpace(_usr.Text))
            { MessageBox.Show("Capture nombre y usuario."); return; }
            var rol = _cboRol.SelectedItem as ItemCombo;
            if (rol == null) { MessageBox.Show("Seleccione un rol."); return; }
            try
            {
                if (_esNuevo)
                {
                    // The minimum length is checked on the raw text, so spaces count, and the
                    // password is passed untrimmed.
                    if (_pass.Text.Length < 4) { MessageBox.Show("La contraseña debe tener al menos 4 caracteres."); return; }
                    _app.Sesion.CrearUsuario(_nombre.Text.Trim(), _usr.Text.Trim(), _pass.Text, rol.Id, _chkActivo.Checked);
                }
                else
                {
                    _usuario.Nombre = _nombre.Text.Trim();
                    _usuario.NombreUsuario = _usr.Text.Trim();
                    _usuario.RolId = rol.Id;
                    // The checkbox is disabled when editing, so this writes back the value that
                    // was loaded.
                    _usuario.Activo = _chkActivo.Checked;
                    // An empty password box sends null rather than an empty string.
                    _app.Sesion.ActualizarUsuario(_usuario, string.IsNullOrEmpty(_pass.Text) ? null : _pass.Text);
                }
                // OK is set only after the service call succeeds. An exception shows its message
                // and keeps the dialog open for correction.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
