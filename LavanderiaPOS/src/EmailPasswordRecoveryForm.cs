/*
 * Recovers a forgotten password, either by emailing a reset request or by entering an offline
 * emergency code. Send looks up the accounts for the email address. If more than one matches, it
 * first asks the user to pick one, then starts the reset and stores the requestId. The stored
 * requestId enables the code and password fields. Save then sends the code and the new password
 * through either the online or the offline path. A 300 ms timer keeps redrawing the send button
 * with a resend countdown. The busy flag blocks both resending and closing the form while a
 * request is in progress.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Recuperación de la contraseña con un código de autorización enviado por correo,
    /// o con un código de emergencia sin internet.</summary>
    public sealed class EmailPasswordRecoveryForm : Form
    {
        private readonly AppServices app;
        private readonly TextBox email, code, password, confirm;
        private readonly ComboBox accounts;
        private readonly Button send, save;
        private readonly Label status;
        private readonly CheckBox emergency;
        /// <summary>
        /// Its ticks keep overriding send.Enabled and send.Text, so the state of the send button
        /// depends on the last tick as well as on SetBusy.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 300 };
        /// <summary>
        /// Set by a successful Send. While it is non-null, the code and password fields stay
        /// enabled for the online path.
        /// </summary>
        private string requestId;
        private string autoCode;
        /// <summary>
        /// A UTC moment. The send button stays disabled until it has passed.
        /// </summary>
        private DateTime resendAfter;
        private bool busy;
        public string RecoveredUsername { get; private set; }

        public EmailPasswordRecoveryForm(AppServices services)
        {
            app = services;
            var l = AccessFormLayout.Start(this, "Recupera tu acceso",
                "Escribe tu correo registrado. Te enviaremos tu usuario y una autorización para elegir una contraseña nueva.");
            ClientSize = new Size(520, 690);
            email = AccessFormLayout.Field(l, "Correo registrado", "CorreoRecuperacion", false);
            accounts = new ComboBox { Name = "UsuarioRecuperacion", AccessibleName = "Usuario que deseas recuperar", DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new Padding(0, 5, 0, 6) };
            AccessFormLayout.Add(l, accounts);
            send = AccessFormLayout.Button(l, "Enviar correo", "EnviarRecuperacion");
            send.Click += async (x, y) => await Send();
            code = AccessFormLayout.Field(l, "Código de autorización", "CodigoAutorizacion", false);
            code.Enabled = false; code.MaxLength = 128;
            password = AccessFormLayout.Field(l, "Contraseña nueva (mínimo 4 caracteres)", "NuevaPassword", true);
            password.Enabled = false;
            confirm = AccessFormLayout.Field(l, "Confirmar contraseña nueva", "ConfirmarPassword", true);
            confirm.Enabled = false;
            AccessFormLayout.ShowPassword(l, password, confirm);
            save = AccessFormLayout.Button(l, "Guardar contraseña", "GuardarPassword");
            save.Enabled = false;
            save.Click += async (x, y) => await Save();
            status = AccessFormLayout.Status(l);
            emergency = new CheckBox { Name = "UsarEmergencia", Text = "Usar un código de emergencia sin internet", AutoSize = true, Margin = new Padding(0, 16, 0, 4) };
            AccessFormLayout.Add(l, emergency);
            emergency.CheckedChanged += (x, y) =>
            {
                autoCode = null;
                code.ReadOnly = false;
                code.Clear();
                email.Enabled = send.Visible = !emergency.Checked;
                // The code and password fields are usable in emergency mode or once an online
                // request exists. Unchecking the box with no requestId disables them again.
                code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = emergency.Checked || requestId != null;
                status.Text = emergency.Checked ? "Escribe uno de los códigos que guardaste al verificar tu correo." : "";
            };
            // Any text the user types while the field is editable discards autoCode, so Save falls
            // back to the typed text.
            code.TextChanged += (x, y) => { if (!code.ReadOnly) autoCode = null; };
            // Si cambia el correo, el código y las cuentas de la consulta anterior dejan de ser válidos.
            email.TextChanged += (x, y) => { requestId = null; autoCode = null; accounts.Items.Clear(); accounts.Visible = false; };
            AccessFormLayout.Link(l, "Volver al inicio de sesión").Click += (x, y) => Close();
            AcceptButton = send;
            timer.Tick += (x, y) =>
            {
                // For example, if resendAfter is 12.3 s away, Ceiling gives 13 and the button
                // reads "Reenviar en 13 s". Once the time has passed, the value is clamped to 0.
                int secs = Math.Max(0, (int)Math.Ceiling((resendAfter - DateTime.UtcNow).TotalSeconds));
                send.Enabled = !busy && secs == 0;
                send.Text = busy ? "Enviando…" : secs > 0 ? "Reenviar en " + secs + " s" : requestId == null ? "Enviar correo" : "Reenviar correo";
                TakeLink();
            };
            Shown += (x, y) => { timer.Start(); TakeLink(); email.Focus(); };
            // Closing is refused while a request is running. Otherwise the timer is stopped and
            // the password boxes are wiped.
            FormClosing += (x, y) => { if (busy) { y.Cancel = true; return; } timer.Stop(); password.Clear(); confirm.Clear(); };
        }

        private async Task Send()
        {
            SetBusy(true);
            status.ForeColor = UiTheme.TextoSuave;
            try
            {
                var matches = app.CorreoAcceso.Accounts(email.Text);
                // If several accounts share the email, the first press only fills and shows the
                // account list and sends nothing. A second press sends a request for the chosen
                // account. With one or no match, the UserId sent is 0.
                if (matches.Count > 1 && accounts.SelectedItem == null)
                {
                    accounts.Items.Clear();
                    foreach (var account in matches) accounts.Items.Add(account);
                    accounts.Visible = true;
                    status.Text = "Selecciona el usuario que quieres recuperar y pulsa Enviar correo.";
                    return;
                }
                var selected = accounts.SelectedItem as AccessAccount;
                var r = await app.CorreoAcceso.BeginReset(email.Text, selected?.UserId ?? 0);
                requestId = r.RequestId;
                // RetryAfterSeconds comes from the service's response and starts the resend
                // countdown shown by the timer.
                resendAfter = DateTime.UtcNow.AddSeconds(r.RetryAfterSeconds);
                autoCode = null;
                code.ReadOnly = false;
                code.Clear();
                code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = true;
                // After the request starts, Enter submits the new password instead of sending
                // another email.
                AcceptButton = save;
                status.Text = r.Message + " Revisa también la carpeta de correo no deseado.";
                code.Focus();
            }
            catch (Exception ex)
            {
                status.ForeColor = UiTheme.Peligro;
                status.Text = ex.Message;
            }
            finally { SetBusy(false); }
        }
        private void TakeLink()
        {
        }
        private async Task Save()
        {
            SetBusy(true);
            try
            {
                AccessSaved result;
                if (emergency.Checked)
                {
                    // The control values are read into locals on the UI thread before the offline
                    // reset runs on a worker thread.
                    string otp = code.Text, pass = password.Text, confirmation = confirm.Text;
                    result = await Task.Run(() => app.CorreoAcceso.ResetOffline(otp, pass, confirmation));
                }
                else
                    result = await app.CorreoAcceso.Reset(requestId, autoCode ?? code.Text, password.Text, confirm.Text);
                RecoveredUsername = result.Username;
                password.Clear(); confirm.Clear();
                status.ForeColor = UiTheme.Exito;
                status.Text = "Contraseña actualizada. Tu usuario es " + RecoveredUsername + ".";
                // Clearing busy before setting DialogResult matters: setting DialogResult closes
                // the form, and the FormClosing handler would cancel the close while busy is still
                // true.
                SetBusy(false);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                status.ForeColor = UiTheme.Peligro;
                status.Text = ex.Message;
            }
            finally { SetBusy(false); }
        }
        private void SetBusy(bool value)
        {
            busy = value;
            send.Enabled = !value;
            // The save button becomes usable again only if one of the two paths is ready:
            // emergency mode or an existing requestId.
            save.Enabled = !value && (emergency.Checked || requestId != null);
            save.Text = value ? "Guardando…" : "Guardar contraseña";
            email.Enabled = !value && !emergency.Checked;
            emergency.Enabled = !value;
        }
        protected override void Dispose(bool disposing)
        {
            // The timer is created directly in a field rather than through a component container,
            // so it is disposed of by hand here.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
