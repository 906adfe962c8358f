/*
 * Builds the login dialog: a brand panel with the embedded logo and taglines on the left, and a
 * credential form on the right. Entrar passes the typed user and password to the session service.
 * A non-null user closes the dialog with OK; otherwise the error label explains the failure. The
 * recovery and support links open modal dialogs over this form, and the logo stream and image stay
 * open as fields until Dispose releases them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    public class LoginForm : AppForm
    {
        /// <summary>
        /// Shared services used for the login call and the recovery-mail check, and handed to every
        /// child dialog.
        /// </summary>
        private readonly LavanderiaPOS.Services.AppServices _app;
        private TextBox _txtUsuario;
        private TextBox _txtPassword;
        private Label _lblError;
        /// <summary>
        /// Kept open for the form's lifetime because GDI+ needs the source stream of an Image
        /// created with Image.FromStream for as long as the image is used.
        /// </summary>
        private System.IO.Stream _logoStream;
        private Image _logoImage;
        /// <summary>
        /// Accent colour shared by the login button, the links and the footer label.
        /// </summary>
        private readonly Color _lavanda = Color.FromArgb(88, 78, 145);

        public LoginForm(LavanderiaPOS.Services.AppServices app)
        {
            _app = app;
            // All controls, including the fields Entrar reads, are created here, so the form is
            // usable as soon as construction returns.
            ConstruirUI();
        }

        private void ConstruirUI()
        {
            Text = "Mi Lavandería — Iniciar sesión";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 610);
            BackColor = Color.White;
            Font = Theme.Fuente(9.5f);

            // Below the shell's 780x590 minimum, for example after DPI scaling, the scroller shows
            // scrollbars instead of squeezing the rows.
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            var shell = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(780, 590),
                ColumnCount = 2,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            // A 45/55 split; at the default 900 px width the brand column gets about 405 px and
            // the form about 495 px.
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            scroller.Controls.Add(shell);
            Controls.Add(scroller);

            var brand = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.FromArgb(242,241,249),
                Margin = Padding.Empty,
                Padding = new Padding(30, 30, 30, 24)
            };
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed logo band of 184, tagline of 84 and footer of 44, with the headline row taking
            // whatever height is left.
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 184));
            brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            // The resource name must match the embedded file exactly; if it is missing, the
            // constructor throws and no login form can be shown.
            _logoStream = typeof(LoginForm).Assembly.GetManifestResourceStream("LavanderiaPOS.MiLavanderia.png");
            if (_logoStream == null) throw new InvalidOperationException("No se encontró el logo incluido en la aplicación.");
            _logoImage = Image.FromStream(_logoStream);
            var logo = new IntegratedLogo {
                Name = "LogoMiLavanderia",
                Image = _logoImage, SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill, BackColor = brand.BackColor,
                Margin = Padding.Empty, AccessibleName = "Mi Lavandería",
                TabStop = false
            };
            brand.Controls.Add(logo, 0, 0);
            brand.Controls.Add(new Label { Text = "Todo listo para\ntu jornada.", Dock = DockStyle.Fill, Font = Theme.Fuente(25f, FontStyle.Bold), ForeColor = Color.FromArgb(29,33,49), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0,16,0,0) }, 0,1);
            brand.Controls.Add(new Label { Text = "Prendas, entregas y cuentas.\nTu negocio en un solo lugar.", Dock = DockStyle.Fill, Font = Theme.Fuente(11f), ForeColor = Color.FromArgb(79,82,105), Margin = Padding.Empty }, 0,2);
            brand.Controls.Add(new Label{Text="DALRAREL SISTEMAS",Dock=DockStyle.Fill,Font=Theme.Fuente(9f,FontStyle.Bold),ForeColor=_lavanda,TextAlign=ContentAlignment.BottomLeft,Margin=Padding.Empty},0,3);
            shell.Controls.Add(brand, 0, 0);

            var form = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 14,
                Padding = new Padding(40, 30, 40, 20), Margin = Padding.Empty,
                BackColor = Color.White
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // These 13 heights fill rows 0–12 in order: title, subtitle, label, user box, label,
            // password box, checkbox, Caps Lock notice, error, button, two links and exit. They
            // total 482 px, plus 50 of padding, so at the 590 px minimum the final percent row
            // keeps 58 px for the version.
            foreach (var h in new[] { 46, 42, 24, 46, 24, 42, 34, 22, 64, 46, 32, 32, 28 })
                form.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            form.Controls.Add(new Label { Text = "Bienvenido", Dock = DockStyle.Fill,
                Font = Theme.Fuente(24f, FontStyle.Bold), ForeColor = Color.FromArgb(29,33,49), Margin = Padding.Empty }, 0, 0);
            form.Controls.Add(new Label { Text = "Ingresa con tu cuenta para continuar.",
                Dock = DockStyle.Fill, Font = Theme.Fuente(10f), ForeColor = Theme.TextoTenue,
                Margin = Padding.Empty }, 0, 1);

            form.Controls.Add(Etiqueta("Usuario"), 0, 2);
            // Tab order runs 0–6: user, password, show checkbox, login button, recovery link, help
            // link, exit.
            _txtUsuario = Campo("Usuario"); _txtUsuario.TabIndex = 0;
            form.Controls.Add(_txtUsuario, 0, 3);
            form.Controls.Add(Etiqueta("Contraseña"), 0, 4);
            _txtPassword = Campo("Contraseña"); _txtPassword.TabIndex = 1; _txtPassword.UseSystemPasswordChar = true;
            form.Controls.Add(_txtPassword, 0, 5);
            var mostrar = new CheckBox
            {
                Name = "MostrarPassword", Text = "Mostrar contraseña", AutoSize = true,
                ForeColor = Color.FromArgb(79,82,105), Font = Theme.Fuente(9f),
                TabIndex = 2, Margin = new Padding(0,2,0,0)
            };
            // Checked shows plain text; unchecked restores the masking.
            mostrar.CheckedChanged += (s,e) => _txtPassword.UseSystemPasswordChar = !mostrar.Checked;
            form.Controls.Add(mostrar, 0, 6);
            var caps = new Label
            {
                Name = "AvisoMayusculas", Dock = DockStyle.Fill,
                Font = Theme.Fuente(9f), ForeColor = Color.FromArgb(132,76,10),
                Margin = Padding.Empty
            };
            // The check runs on key release in the password box, on entering it and on window
            // activation, so a Caps Lock change made elsewhere is shown on return.
            Action avisoMayusculas = () => caps.Text = Control.IsKeyLocked(Keys.CapsLock) ? "Bloq Mayús está activado" : "";
            _txtPassword.KeyUp += (s, e) => avisoMayusculas();
            _txtPassword.Enter += (s, e) => avisoMayusculas();
            Activated += (s, e) => avisoMayusculas();
            form.Controls.Add(caps, 0, 7);

            // Its row is 64 px tall so that wrapped messages, including exception text from
            // Entrar, fit.
            _lblError = new Label { Name="ErrorAcceso", ForeColor = Theme.Rojo, Dock = DockStyle.Fill,
                Font = Theme.Fuente(9f), TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0,0,0,4), AccessibleName = "Resultado del inicio de sesión" };
            form.Controls.Add(_lblError, 0, 8);

            var ingresar = new FlatActionButton { Name="Entrar", MostrarFoco=true, Text = "Iniciar sesión",
                Dock = DockStyle.Fill, Margin = new Padding(0,0,0,4), TabIndex = 3 };
            ingresar.SetColores(_lavanda, Color.FromArgb(70,60,124));
            ingresar.Click += (s,e)=>Entrar();
            form.Controls.Add(ingresar, 0, 9);

            var olvide = Enlace("Recuperar mi acceso · correo o ayuda", 4);
            // Yes opens mail recovery only when CorreoAcceso is set, and on OK copies the
            // recovered username into the user box. No opens assisted recovery with the trimmed
            // username. Cancel, or Yes without CorreoAcceso, only reaches the last step. Every
            // path clears the password and refocuses it.
            olvide.Click += (s,e) => {
                var r = MessageBox.Show(this,
                    "¿Verificaste un correo para recuperar este usuario?\n\n" +
                    "Sí: recuperar por correo o código de emergencia.\n" +
                    "No: conservar la recuperación con ayuda del proveedor.",
                    "Recuperar acceso", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Yes && _app.CorreoAcceso != null) {
                    using (var f=new EmailPasswordRecoveryForm(_app)) {
                        if (f.ShowDialog(this) == DialogResult.OK) _txtUsuario.Text = f.RecoveredUsername;
                    }
                } else if (r == DialogResult.No) {
                    using (var f=new RecuperarPasswordForm(_app,_txtUsuario.Text.Trim())) f.ShowDialog(this);
                }
                _txtPassword.Clear(); _txtPassword.Focus();
            };
            form.Controls.Add(olvide, 0, 10);

            var ayuda = Enlace("Necesito ayuda · Centro de soporte", 5);
            ayuda.Click += (s,e) => { using (var f=new CentroSoporteForm(_app)) f.ShowDialog(this); };
            form.Controls.Add(ayuda,0,11);

            // With DialogResult Cancel and the CancelButton setting below, Esc closes the dialog
            // with Cancel, the same as clicking.
            var salir = new Button { Name="Salir", Text = "Salir", AutoSize = true,
                Anchor = AnchorStyles.None, FlatStyle = FlatStyle.Flat, ForeColor = Theme.TextoTenue,
                Font = Theme.Fuente(9f), Margin = Padding.Empty, TabIndex = 6,
                DialogResult = DialogResult.Cancel };
            salir.FlatAppearance.BorderSize = 0;
            salir.Click += (s,e)=>Close();
            form.Controls.Add(salir, 0, 12);

            var version = typeof(LoginForm).Assembly.GetName().Version;
            form.Controls.Add(new Label{Text="Versión "+version.Major+"."+version.Minor+"."+version.Build,
                Dock=DockStyle.Fill,TextAlign=ContentAlignment.BottomCenter,
                Font=Theme.Fuente(8.5f),ForeColor=Theme.TextoTenue,Margin=Padding.Empty},0,13);
            shell.Controls.Add(form, 1, 0);

            // Pressing Enter in either text box clicks this button and runs Entrar.
            AcceptButton = ingresar;
            CancelButton = salir;
            // Focus is set on Shown because a control that is not yet visible cannot take focus.
            Shown += (s,e)=>_txtUsuario.Focus();
        }

        private Label Etiqueta(string texto) => new Label { Text = texto, Dock = DockStyle.Fill,
            Font = Theme.Fuente(10f, FontStyle.Bold), ForeColor = Color.FromArgb(29,33,49),
            Margin = Padding.Empty };
        /// <summary>
        /// The Name is "Usuario" only for that exact text; any other text gets "Password", while
        /// AccessibleName keeps the text as passed.
        /// </summary>
        private TextBox Campo(string nombre) => new TextBox { Name = nombre=="Usuario"?"Usuario":"Password",
            AccessibleName = nombre, Dock = DockStyle.Top, Font = Theme.Fuente(13f),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(250,250,253), ForeColor = Color.FromArgb(29,33,49),
            Margin = new Padding(0,0,0,10) };
        /// <summary>
        /// Anchor None with AutoSize centres the link in its table cell.
        /// </summary>
        private LinkLabel Enlace(string texto, int tab) => new LinkLabel { Text = texto,
            AutoSize = true, Anchor = AnchorStyles.None, LinkColor = _lavanda,
            ActiveLinkColor = Color.FromArgb(70,60,124),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Font = Theme.Fuente(9f), TabIndex = tab, Margin = new Padding(0,6,0,0) };

        /// <summary>
        /// The image is disposed before the stream it was read from.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { _logoImage?.Dispose(); _logoStream?.Dispose(); }
            base.Dispose(disposing);
        }
        private void Entrar()
        {
            // Cleared first so that a message from an earlier attempt does not stay on screen
            // after a retry.
            _lblError.Text = "";
            try
            {
                // The text is passed untrimmed, unlike the recovery path; a null result means the
                // credentials were rejected.
                var usuario = _app.Sesion.IniciarSesion(_txtUsuario.Text, _txtPassword.Text);
                if (usuario == null)
                {
                    _lblError.Text = "Usuario o contraseña incorrectos. Revise sus datos o use Recuperar contraseña.";
                    // The rejected password is selected so that typing replaces it at once.
                    _txtPassword.SelectAll(); _txtPassword.Focus();
                    return;
                }
                // The caller learns of a successful login through the OK result of ShowDialog.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The form stays open, and the exception's message text appears as the red error.
                _lblError.Text = ex.Message;
            }
        }
    }
}
