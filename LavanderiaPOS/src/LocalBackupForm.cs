/*
 * A window for local database backups. It edits the backup folder and the daily automatic backup
 * flag, creates a backup on demand and restores one from a .db file. Cargar copies the backup
 * service's configuration into the controls and the last-backup label. It runs at startup and
 * again after saving or backing up, so the label stays current. Restaurar checks the
 * config.cambiar permission, asks for confirmation, lets the user pick a file and, once the
 * restore succeeds, calls Program.SalirDesdeDialogo.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Respaldo y restauración local sin necesidad de conexión ni de escribir rutas técnicas.</summary>
    public class LocalBackupForm : AppForm
    {
        private readonly AppServices _app;
        private Label _lblUltimo;
        private TextBox _txtCarpeta;
        private CheckBox _chkAuto;

        public LocalBackupForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Respaldos y seguridad";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 380);
            BackColor = Theme.Blanco;
            Font = Theme.Fuente(9.5f);

            var header = Theme.Header("Respaldos de base de datos");
            Controls.Add(header);

            // Empty until Cargar fills it with the last-backup time or a no-backup message.
            _lblUltimo = new Label { Location = new Point(20, 64), AutoSize = true, Font = Theme.Fuente(9.5f), ForeColor = Theme.TextoTenue };
            Controls.Add(Theme.Etiqueta("Carpeta de respaldo (puede ser una memoria USB)", true, 9.5f).Pos(20, 96));
            _txtCarpeta = Theme.TextBox(380);
            _txtCarpeta.Location = new Point(20, 120);
            var btnExam = new Button { Text = "Examinar", Location = new Point(410, 119), Size = new Size(120, 28) };
            // Browsing only fills the text box; nothing is persisted until Guardar is pressed.
            btnExam.Click += (s, e) =>
            {
                using var d = new FolderBrowserDialog();
                if (d.ShowDialog() == DialogResult.OK) _txtCarpeta.Text = d.SelectedPath;
            };
            Controls.Add(_txtCarpeta);
            Controls.Add(btnExam);

            _chkAuto = new CheckBox
            {
                Text = "Respaldo automático diario (al iniciar sesión)",
                Location = new Point(20, 158),
                AutoSize = true,
                Font = Theme.Fuente(9.5f)
            };
            Controls.Add(_chkAuto);

            var btnGuardarCfg = new Controls.FlatActionButton { Text = "Guardar", Size = new Size(150, 44), Location = new Point(20, 200) };
            btnGuardarCfg.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            btnGuardarCfg.Click += (s, e) => GuardarConfig();

            var btnRespaldar = new Controls.FlatActionButton { Text = "Respaldar ahora", Size = new Size(190, 50), Location = new Point(20, 262) };
            btnRespaldar.SetColores(Theme.Verde, Theme.VerdeHover);
            btnRespaldar.Click += (s, e) => RespaldarAhora();

            var btnRestaurar = new Controls.FlatActionButton { Text = "Restaurar", Size = new Size(150, 50), Location = new Point(222, 262) };
            btnRestaurar.SetColores(Theme.Rojo, Theme.RojoHover);
            btnRestaurar.Click += (s, e) => Restaurar();

            var btnCerrar = new Controls.FlatActionButton { Text = "Cerrar", Size = new Size(120, 50), Location = new Point(420, 262) };
            btnCerrar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            btnCerrar.Click += (s, e) => Close();

            Controls.Add(_lblUltimo);
            Controls.Add(btnGuardarCfg);
            Controls.Add(btnRespaldar);
            Controls.Add(btnRestaurar);
            Controls.Add(btnCerrar);

            header.SendToBack();
        }

        private void Cargar()
        {
            var cfg = _app.BackupSrv.Configuracion();
            // A null folder is shown as empty text. RespaldarAhora turns blank text back into
            // null.
            _txtCarpeta.Text = cfg.Carpeta ?? "";
            _chkAuto.Checked = cfg.AutoDiario;
            // No value means no backup has been recorded. Otherwise the timestamp is shown as
            // dd/MM/yyyy HH:mm.
            _lblUltimo.Text = cfg.UltimoRespaldo.HasValue
                ? "Último respaldo: " + cfg.UltimoRespaldo.Value.ToString("dd/MM/yyyy HH:mm")
                : "Aún no se ha realizado ningún respaldo.";
        }

        private void GuardarConfig()
        {
            // Saves the trimmed folder text as typed, including an empty string. The form does no
            // folder validation here.
            _app.BackupSrv.GuardarConfiguracion(_txtCarpeta.Text.Trim(), _chkAuto.Checked);
            MessageBox.Show("Configuración guardada.");
            // Reloads so the controls show what the service now holds.
            Cargar();
        }

        private void RespaldarAhora()
        {
            try
            {
                // Uses the folder currently typed, even if it was never saved with Guardar. Blank
                // text is passed as null, not as an empty string.
                string carpeta = string.IsNullOrWhiteSpace(_txtCarpeta.Text) ? null : _txtCarpeta.Text.Trim();
                // The returned string is the created backup file, shown to the user in the message
                // below.
                string archivo = _app.BackupSrv.Respaldar(carpeta);
                MessageBox.Show("Respaldo creado:\n" + archivo, "Respaldo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads to refresh the last-backup label after a successful backup.
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo respaldar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Restaurar()
        {
            // The permission check comes first. If it throws, its message is shown and the restore
            // stops before any prompt or file dialog.
            try { _app.Sesion.ExigirPermiso("config.cambiar"); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }

            var aviso = MessageBox.Show(
                "ADVERTENCIA: restaurar reemplazará TODOS los datos actuales por los del respaldo.\n" +
                "Esta acción no se puede deshacer. ¿Desea continuar?",
                "Confirmar restauración", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Only an explicit Yes continues; No or closing the box leaves the data untouched.
            if (aviso != DialogResult.Yes) return;

            using var ofd = new OpenFileDialog { Filter = "Respaldo (*.db)|*.db" };
            // Cancelling the file picker returns with nothing changed.
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                _app.BackupSrv.Restaurar(ofd.FileName);
                MessageBox.Show("Base restaurada. Conservamos una copia previa; el programa se cerrará para volver a iniciar sesión.",
                    "Restauración completa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reached only when Restaurar returns without throwing. A failure shows an error
                // and leaves this form open.
                Program.SalirDesdeDialogo();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo restaurar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
