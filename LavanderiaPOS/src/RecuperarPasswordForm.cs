/*
 * Lets a user who cannot sign in reset a password in two tabbed steps through
 * AppServices.RecuperacionSrv. Step one sends the typed user name to CrearSolicitud and shows the
 * returned request code so it can be copied to support. Step two sends a pasted authorization and
 * the new password to Restablecer. On opening, the form asks SolicitudActiva for a request that is
 * already pending and shows it. Every outcome is reported through one status label in the footer,
 * and a successful reset closes the form with DialogResult.OK.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Recuperación de contraseña para la sesión ROTA (el usuario no puede entrar).
    /// Aquí SOLO se arman y usan los dos códigos; el resto del sistema no se toca.
    /// </summary>
    public class RecuperarPasswordForm : AppForm
    {
        public const string Soporte = "5550100000";
        private readonly AppServices _app;
        private TextBox _txtUsuario, _txtSolicitud, _txtAutorizacion, _txtPass1, _txtPass2;
        private Label _lblEstado;
        private System.Windows.Forms.Button _btnCopiar;

        public RecuperarPasswordForm(AppServices app, string usuarioSugerido)
        {
            _app = app;
            // ConstruirUI creates every control, so it must run before any field such as
            // _txtUsuario is touched.
            ConstruirUI();
            // A null suggestion leaves the user box empty.
            _txtUsuario.Text = usuarioSugerido ?? "";
            // Si ya se generó una solicitud y sigue vigente, se muestra tal cual.
            try
            {
                // Any exception from SolicitudActiva is swallowed, so the form still opens with an
                // empty request box and Copy disabled.
                var activa = _app.RecuperacionSrv.SolicitudActiva();
                if (!string.IsNullOrWhiteSpace(activa))
                {
                    _txtSolicitud.Text = activa;
                    _btnCopiar.Enabled = true;
                    Estado("Tienes una solicitud pendiente. Puedes copiarla y continuar con soporte.", Theme.Secundario);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the header, the two tab pages and the footer, and keeps the inputs in fields that
        /// Generar, Copiar and Aplicar read.
        /// </summary>
        private void ConstruirUI()
        {
            Text = "Mi Lavandería — Recuperar mi acceso";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(740, 660);
            MinimumSize = new Size(580, 460);
            MaximizeBox = false; MinimizeBox = false;
            BackColor = UI.Controls.AccessStyle.Soft;
            Font = Theme.Fuente(9.5f);

            var root = UI.Controls.AccessStyle.Stack();
            root.BackColor = UI.Controls.AccessStyle.Soft;
            UI.Controls.AccessStyle.Add(root, UI.Controls.AccessStyle.Copy("Recuperar mi acceso", 23f, true));
            UI.Controls.AccessStyle.Add(root, UI.Controls.AccessStyle.Copy("Te acompañamos para volver a entrar. El cambio requiere una autorización válida de soporte.", 10f));

            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 10), AccessibleName = "Pasos para recuperar el acceso" };
            var paso1 = new TabPage("1. Solicitar ayuda") { AutoScroll = true, BackColor = Color.White };
            var paso2 = new TabPage("2. Ya tengo autorización") { AutoScroll = true, BackColor = Color.White };
            tabs.TabPages.Add(paso1);
            tabs.TabPages.Add(paso2);

            var solicitud = UI.Controls.AccessStyle.Stack();
            UI.Controls.AccessStyle.Add(solicitud, UI.Controls.AccessStyle.Copy("Primero, identifica tu cuenta", 16f, true));
            UI.Controls.AccessStyle.Add(solicitud, UI.Controls.AccessStyle.Copy("Genera un código y compártelo en el chat. Soporte debe verificar la solicitud antes de autorizar el cambio.", 10f));
            UI.Controls.AccessStyle.Add(solicitud, UI.Controls.AccessStyle.Copy("Usuario", 10f, true));
            _txtUsuario = Campo("Usuario para recuperar");
            UI.Controls.AccessStyle.Add(solicitud, _txtUsuario);
            var generate = UI.Controls.AccessStyle.Action("Generar código");
            generate.Click += (_, __) => Generar();
            UI.Controls.AccessStyle.Add(solicitud, generate);
            UI.Controls.AccessStyle.Add(solicitud, UI.Controls.AccessStyle.Copy("Tu código de solicitud", 10f, true));
            // The request box is read-only because its text only comes from the service.
            _txtSolicitud = Codigo("Código de solicitud", true);
            UI.Controls.AccessStyle.Add(solicitud, _txtSolicitud);
            _btnCopiar = UI.Controls.AccessStyle.Action("Copiar código");
            // Copy stays disabled until a request code has been shown.
            _btnCopiar.Enabled = false;
            _btnCopiar.Click += (_, __) => Copiar();
            UI.Controls.AccessStyle.Add(solicitud, _btnCopiar);
            var centro = new LinkLabel { Text = "Abrir centro de ayuda · No recuerdo mi usuario", AutoSize = true, LinkColor = UI.Controls.AccessStyle.Accent, Margin = new Padding(0, 10, 0, 12) };
            // The help center opens as a modal dialog and is disposed when it closes.
            centro.Click += (_, __) => { using (var frm = new CentroSoporteForm(_app)) frm.ShowDialog(this); };
            UI.Controls.AccessStyle.Add(solicitud, centro);
            paso1.Controls.Add(solicitud);

            var aplicar = UI.Controls.AccessStyle.Stack();
            UI.Controls.AccessStyle.Add(aplicar, UI.Controls.AccessStyle.Copy("Elige tu nueva contraseña", 16f, true));
            UI.Controls.AccessStyle.Add(aplicar, UI.Controls.AccessStyle.Copy("Pega la autorización que recibiste. El código de solicitud del paso 1 no sirve como autorización.", 10f));
            UI.Controls.AccessStyle.Add(aplicar, UI.Controls.AccessStyle.Copy("Autorización de soporte", 10f, true));
            // The authorization box is editable so the code from support can be pasted in.
            _txtAutorizacion = Codigo("Autorización de soporte", false);
            UI.Controls.AccessStyle.Add(aplicar, _txtAutorizacion);
            UI.Controls.AccessStyle.Add(aplicar, UI.Controls.AccessStyle.Copy("Nueva contraseña", 10f, true));
            _txtPass1 = Campo("Nueva contraseña"); _txtPass1.UseSystemPasswordChar = true;
            UI.Controls.AccessStyle.Add(aplicar, _txtPass1);
            UI.Controls.AccessStyle.Add(aplicar, UI.Controls.AccessStyle.Copy("Confirmar contraseña", 10f, true));
            _txtPass2 = Campo("Confirmar contraseña"); _txtPass2.UseSystemPasswordChar = true;
            UI.Controls.AccessStyle.Add(aplicar, _txtPass2);
            var show = new CheckBox { Text = "Mostrar contraseñas", AutoSize = true, ForeColor = UI.Controls.AccessStyle.Muted, Margin = new Padding(0, 4, 0, 8) };
            // One checkbox unmasks or masks both password boxes together.
            show.CheckedChanged += (_, __) => { _txtPass1.UseSystemPasswordChar = !show.Checked; _txtPass2.UseSystemPasswordChar = !show.Checked; };
            UI.Controls.AccessStyle.Add(aplicar, show);
            var apply = UI.Controls.AccessStyle.Action("Guardar nueva contraseña");
            apply.Click += (_, __) => Aplicar();
            UI.Controls.AccessStyle.Add(aplicar, apply);
            paso2.Controls.Add(aplicar);

            tabs.SelectedIndexChanged += (_, __) =>
            {
                // Enter runs the visible step's action: generate on tab 0 and apply on tab 1.
                // Focus then moves to that step's first input.
                AcceptButton = tabs.SelectedIndex == 0 ? (IButtonControl)generate : apply;
                if (tabs.SelectedIndex == 0) _txtUsuario.Focus(); else _txtAutorizacion.Focus();
            };

            _lblEstado = new Label
            {
                Dock = DockStyle.Fill,
                Font = Theme.Fuente(10f),
                AccessibleName = "Estado de recuperación",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 0, 16, 0)
            };

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(24, 12, 24, 12) };
            // The label is added before the button, so the button's Right docking is laid out
            // first and the label fills the remaining width.
            var btnVolver = new Button { Text = "Volver", Dock = DockStyle.Right, Width = 90,
                DialogResult = DialogResult.Cancel };
            // Volver is also the CancelButton, so Esc or a click closes the form with
            // DialogResult.Cancel.
            btnVolver.Click += (_, __) => Close();
            pie.Controls.Add(_lblEstado);
            pie.Controls.Add(btnVolver);

            // The tabs are added first, so their Fill docking is laid out last and takes the space
            // left by the footer and the header.
            Controls.Add(tabs);
            Controls.Add(pie);
            Controls.Add(root);
            // The form opens on tab 0, so generate starts as the accept button;
            // SelectedIndexChanged keeps this matched afterwards.
            AcceptButton = generate;
            CancelButton = btnVolver;
        }

        /// <summary>
        /// Single-line input with the style shared by the user and password boxes.
        /// </summary>
        private static TextBox Campo(string name)
        {
            return new TextBox
            {
                AccessibleName = name,
                Dock = DockStyle.Top,
                Font = Theme.Fuente(12f),
                BackColor = Color.FromArgb(250, 250, 253),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Multi-line monospaced box, 62 px high with a vertical scroll bar, for codes too long for
        /// one line.
        /// </summary>
        private static TextBox Codigo(string name, bool readOnly)
        {
            return new TextBox
            {
                AccessibleName = name,
                Dock = DockStyle.Top,
                Multiline = true,
                ReadOnly = readOnly,
                Height = 62,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10f),
                BackColor = Color.FromArgb(250, 250, 253),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// The same label serves every action, and its color signals the outcome: green for
        /// success, red for errors.
        /// </summary>
        private void Estado(string texto, Color color)
        {
            _lblEstado.Text = texto;
            _lblEstado.ForeColor = color;
        }

        /// <summary>
        /// On failure the old code is cleared and Copy is disabled, so a stale code can't be
        /// copied. The exception's message is then shown in red.
        /// </summary>
        private void Generar()
        {
            try
            {
                _txtSolicitud.Text = _app.RecuperacionSrv.CrearSolicitud(_txtUsuario.Text);
                _btnCopiar.Enabled = true;
                Estado("Código listo. Cópialo y compártelo con soporte. Tiene vigencia de 7 días.", Theme.Verde);
            }
            catch (Exception ex)
            {
                _txtSolicitud.Clear();
                _btnCopiar.Enabled = false;
                Estado(ex.Message, Theme.Rojo);
            }
        }

        private void Copiar()
        {
            // Clipboard.SetText rejects an empty string, so an empty box returns early without a
            // message.
            if (_txtSolicitud.TextLength == 0) return;
            try
            {
                Clipboard.SetText(_txtSolicitud.Text);
                Estado("Código copiado. Pégalo en el chat de soporte.", Theme.Verde);
            }
            catch
            {
                // The clipboard can fail while another process holds it, so the user is told to
                // copy by hand.
                Estado("No se pudo copiar. Selecciónelo y use Ctrl+C.", Theme.Rojo);
            }
        }

        private void Aplicar()
        {
            // This check runs before any service call. Two empty boxes count as matching, and any
            // further rule is left to Restablecer.
            if (_txtPass1.Text != _txtPass2.Text)
            {
                Estado("Las dos contraseñas no son iguales.", Theme.Rojo);
                _txtPass2.Focus();
                return;
            }
            try
            {
                // Restablecer returns the Usuario whose password changed, and that user's name
                // goes in the confirmation.
                Usuario u = _app.RecuperacionSrv.Restablecer(_txtAutorizacion.Text, _txtPass1.Text);
                MessageBox.Show(this,
                    "Listo. La contraseña de '" + u.NombreUsuario + "' quedó cambiada.\n\n" +
                    "Ya puede iniciar sesión con su contraseña nueva.",
                    "Contraseña cambiada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // OK lets the caller tell a completed reset from the Cancel result that Volver
                // gives.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected authorization, keeps the form open with the
                // typed values so the user can correct and retry.
                Estado(ex.Message, Theme.Rojo);
            }
        }
    }
}
