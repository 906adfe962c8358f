/*
 * A WinForms dialog that takes the user through a shared cloud account and then links this
 * installation to a branch. The user picks an action, requests an email code to register, log in
 * or reset, confirms that code, and then picks or creates a branch and authorizes this computer.
 * Each screen is rebuilt by Reset, and the fields mode, operation, owner and emailValue carry
 * state from one screen to the next. The challenge id in operation must exist before confirmation,
 * and the verified owner token must exist before branches are listed or Link is called. Every
 * button handler runs through Run, which serializes the handlers through busy and turns their
 * exceptions into status text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using Dalrarel.Access.Backups;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// DialogResult.OK signals success to the caller; in accountOnly use, the caller reads
    /// VerifiedAccount afterwards.
    /// </summary>
    public sealed class CloudBackupForm : AppForm
    {
        /// <summary>
        /// Null only when accountOnly is true, which the constructor enforces; most members
        /// therefore reach services with null-conditional access.
        /// </summary>
        private readonly AppServices services;
        private readonly CloudBackupClient remote;
        /// <summary>
        /// accountOnly lets the dialog close as soon as an account is verified; existingLoginOnly
        /// skips the choice screen and turns register requests into login.
        /// </summary>
        private readonly bool accountOnly, existingLoginOnly;
        /// <summary>
        /// Permission checked by CanAuthorize before each server request and before branch
        /// authorization; it defaults to "config.cambiar".
        /// </summary>
        private readonly string authorizationPermission;
        /// <summary>
        /// Scrolling host whose single child, the current screen stack, is replaced by Reset on
        /// every screen change.
        /// </summary>
        private readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(244, 247, 250) };
        /// <summary>
        /// stack and message always point at the current screen's controls; Reset reassigns both
        /// together.
        /// </summary>
        private TableLayoutPanel stack;
        private Label message;
        /// <summary>
        /// operation holds the challenge id between requesting and confirming a code; mode is
        /// "register", "login" or "reset"; emailValue keeps the typed email across screens.
        /// </summary>
        private string operation, mode, emailValue;
        /// <summary>
        /// Verified account reply, whose Token authorizes the branch query and which is passed to
        /// Link.
        /// </summary>
        private CloudReply owner;
        public CloudReply VerifiedAccount { get; private set; }
        /// <summary>
        /// True while Run executes a handler; it blocks a second handler and blocks closing the
        /// form.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Recreated on each screen; confirmation stays null in login mode, so its users check for
        /// null.
        /// </summary>
        private TextBox email, password, confirmation, code;

        public CloudBackupForm(AppServices services, CloudBackupClient client = null, bool accountOnly = false,
            bool existingLoginOnly = false, string authorizationPermission = null, string initialMode = null)
        {
            // Without services there is no device state or permission check, so only the
            // account-only use is allowed.
            if (services == null && !accountOnly) throw new ArgumentNullException("services");
            this.services = services;
            this.accountOnly = accountOnly;
            this.existingLoginOnly = existingLoginOnly;
            this.authorizationPermission = authorizationPermission ?? "config.cambiar";
            // Builds the client from the cloud root address only when the caller did not supply a
            // client.
            remote = client ?? new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/");
            Text = "Cuenta y sucursales · Mi Lavandería"; Name = "CuentaRespaldosNube"; Font = Theme.Fuente(9.5f);
            ClientSize = new Size(690, 700); MinimumSize = new Size(550, 500); StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(body);
            // Prefills the email from the first non-blank source: the linked device state, then
            // the two stored config values, else empty.
            emailValue = new[] { services?.Nube?.State()?.Email, services?.OnlineConfig?.Get("nube.correo", ""),
                services?.OnlineConfig?.Get(EmailServicesSetupDraft.EmailKey, "") }
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            // A handler that finishes with DialogResult.OK calls Close while busy is still true,
            // so the OK case must be let through; any other close waits for the operation.
            FormClosing += (a, e) => { if (busy && DialogResult != DialogResult.OK) { e.Cancel = true; message.Text = "Estamos terminando la operación. Espera unos segundos antes de cerrar."; } };
            // A reset request wins over existingLoginOnly, and otherwise the choice screen is
            // shown.
            if (initialMode == "reset") ShowLogin("reset");
            else if (existingLoginOnly) ShowLogin("login");
            else ShowChoices();
            // With a remembered account, the code step is skipped: if the device is already linked
            // the dialog closes with OK on first show, otherwise it jumps to the branch screen.
            if (accountOnly && initialMode != "reset") {
                CloudReply cached = services?.CuentaNube?.Current();
                if (cached != null) Shown += async (a, e) => { if (services.Nube.State() != null) { VerifiedAccount = cached; DialogResult = DialogResult.OK; Close(); return; } await Run(async () => { owner = cached; VerifiedAccount = cached; emailValue = cached.Email; mode = "login"; ShowVerifiedAccount(); await ShowAccount(); }); };
            }
        }

        /// <summary>
        /// Builds the new screen completely before touching the old one, so a failure while
        /// building leaves the current screen and its message in place.
        /// </summary>
        private void Reset(string title, string description)
        {
            TableLayoutPanel next = AccessStyle.Stack(); next.Padding = new Padding(28);
            Label nextMessage;
            try { AccessStyle.Add(next, CreateLogo()); AccessStyle.Add(next, AccessStyle.Copy(title, 21f, true));
                  AccessStyle.Add(next, AccessStyle.Copy(description)); nextMessage = AccessStyle.Copy("");
                  nextMessage.Name = "EstadoRespaldosNube"; nextMessage.AccessibleName = "Estado de tu cuenta de respaldos";
                  AccessStyle.Add(next, nextMessage); }
            catch { next.Dispose(); throw; }

            // Snapshot taken before the new stack is added, so only the previous screen's controls
            // are removed and disposed.
            Control[] oldControls = body.Controls.Cast<Control>().ToArray();
            bool adopted = false;
            SuspendLayout(); body.SuspendLayout();
            try
            {
                body.Controls.Add(next);
                // After this point body owns next, so the catch must not dispose it.
                stack = next; message = nextMessage; adopted = true;
                // A click handler that calls Reset disposes its own button here but keeps running;
                // later steps rely only on the stack and message fields that were just reassigned.
                foreach (Control control in oldControls) { body.Controls.Remove(control); control.Dispose(); }
                body.AutoScrollPosition = Point.Empty;
            }
            catch { if (!adopted) next.Dispose(); throw; }
            finally { body.ResumeLayout(true); ResumeLayout(true); }
        }
        private void Copy(string text) { AccessStyle.Add(stack, AccessStyle.Copy(text)); }
        /// <summary>
        /// The bitmap is copied so the resource stream and the source image can be closed at once;
        /// the copy is disposed together with the picture box.
        /// </summary>
        internal static Control CreateLogo()
        {
            var picture = new IntegratedLogo { Width = 160, Height = 54, BackColor = Color.White };
            using (Stream stream = typeof(CloudBackupForm).Assembly.GetManifestResourceStream("LavanderiaPOS.MiLavanderia.png"))
                if (stream != null) using (Image image = Image.FromStream(stream)) picture.Image = new Bitmap(image);
            picture.Disposed += (s, e) => picture.Image?.Dispose();
            return picture;
        }
        private TextBox Field(string title, string name, bool secret = false)
        {
            AccessStyle.Add(stack, AccessStyle.Copy(title, 10f, true));
            // Passwords are limited to 128 characters and other fields to 254.
            var text = new TextBox { Name = name, AccessibleName = title, UseSystemPasswordChar = secret, MaxLength = secret ? 128 : 254,
                Dock = DockStyle.Top, Font = Theme.Fuente(12f), Margin = new Padding(0, 0, 0, 14) };
            AccessStyle.Add(stack, text); return text;
        }
        private Button Button(string title, string name, Func<Task> handler, bool primary = true)
        {
            var button = AccessStyle.Action(title); button.Name = name; button.Dock = DockStyle.Top; button.Width = 460;
            button.AutoSize = false; button.Height = 46;
            // Every click goes through Run, so double clicks or clicks on other buttons during a
            // request are ignored.
            button.Click += async (a, e) => await Run(handler);
            if (!primary) { button.SetColores(Color.FromArgb(232, 239, 245), Color.FromArgb(216, 228, 239)); button.ForeColor = Color.FromArgb(31, 64, 93); }
            AccessStyle.Add(stack, button); return button;
        }
        private void CloseButton(string text = "Cerrar y configurar después")
        {
            var close = AccessStyle.Action(text); close.Name = "CerrarCuentaNube"; close.Dock = DockStyle.Top;
            close.SetColores(Color.FromArgb(232, 239, 245), Color.FromArgb(216, 228, 239)); close.ForeColor = Color.FromArgb(31, 64, 93);
            // Also used as the Escape key action; ignored while an operation is running.
            close.Click += (a, e) => { if (!busy) Close(); }; AccessStyle.Add(stack, close); CancelButton = close;
        }
        /// <summary>
        /// Runs one handler at a time, shows progress, and leaves the final status or error in
        /// message; it returns at once if another handler is running.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            if (busy) return; busy = true; UseWaitCursor = true; SetEnabled(false);
            try { message.ForeColor = Theme.Primario; message.Text = "Procesando…"; await action(); }
            catch (Exception ex) { if (!IsDisposed && !Disposing) {
                    if (message == null || message.IsDisposed) {
                        message = AccessStyle.Copy("");
                        message.Name = "EstadoRespaldosNube";
                        message.AccessibleName = "Estado de tu cuenta de respaldos";
                        if (stack != null && !stack.IsDisposed) AccessStyle.Add(stack, message);
                        else { body.Controls.Add(message); message.BringToFront(); }
                    }
                    message.ForeColor = Theme.Rojo;
                    // Only these exception types show their own text, so handlers throw them for
                    // messages meant for the user; everything else gets a generic retry text.
                    message.Text = ex is InvalidOperationException || ex is ArgumentException || ex is InvalidDataException || ex is FileNotFoundException ?
                        ex.Message : "No se pudo completar la operación. Vuelve a intentar; tus copias locales se conservan.";
                } }
            finally { busy = false; UseWaitCursor = false; SetEnabled(true); }
        }
        /// <summary>
        /// Only direct children of the current stack are toggled; labels and nested controls are
        /// left alone.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            if (stack == null || stack.IsDisposed) return;
            foreach (Control control in stack.Controls)
                if (control is System.Windows.Forms.Button || control is TextBox || control is ComboBox || control is CheckBox) control.Enabled = enabled;
        }

        /// <summary>
        /// On refusal the handler returns without throwing, so Run leaves this cancellation text as
        /// the final status.
        /// </summary>
        private bool AuthorizeAccount(string action)
        {
            if (CanAuthorize()) return true;
            if (message != null) message.Text = "Autorización cancelada. No se solicitó ni cambió la cuenta.";
            return false;
        }
        /// <summary>
        /// A denied permission surfaces as UnauthorizedAccessException and becomes false; without
        /// services there is nothing to check and it returns true; other exceptions reach Run.
        /// </summary>
        private bool CanAuthorize()
        {
            try { services?.Sesion.ExigirPermiso(this.authorizationPermission); return true; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Entry screen; clears any pending challenge and verified owner.
        /// </summary>
        private void ShowChoices()
        {
            if (existingLoginOnly) { ShowLogin("login"); return; }
            owner = null; operation = null;
            Reset("Tu cuenta y sucursales, paso a paso",
                "Vincula las sucursales con la misma cuenta compartida que usas en Mi Tiendita o Mi Farmacia. Las ventas siguen disponibles sin internet; los respaldos y traspasos requieren conexión para confirmarse.");
            CloudDeviceState state = services?.Nube?.State();
            if (state != null) Copy("Esta lavandería está vinculada a " + state.Email + " · " + state.Branch.Name + ". Inicia sesión con esa cuenta para gestionarla.");
            // When the installation already has a bound owner account, creating a new account is
            // not offered, only login.
            if (services != null && !string.IsNullOrEmpty(services.Nube.BoundAccount))
            {
                Button("Ya tengo cuenta · Iniciar sesión", "IniciarSesionNube", () => { ShowLogin("login"); return Task.CompletedTask; });
                Copy("El dueño de esta sucursal ya está definido. Iniciar sesión o recuperar la contraseña conserva esa cuenta y sus datos.");
            }
            else
            {
                Button("Crear mi cuenta compartida", "CrearCuentaNube", () => { ShowLogin("register"); return Task.CompletedTask; });
                Button("Ya tengo cuenta · Iniciar sesión", "IniciarSesionNube", () => { ShowLogin("login"); return Task.CompletedTask; }, false);
            }
            Button("Olvidé mi contraseña de cuenta", "RecuperarPasswordNube", () => { ShowLogin("reset"); return Task.CompletedTask; }, false);
            // Shown on every choice screen, whether or not an owner is bound, to explain the
            // multi-branch flow.
            Copy("1. Verifica el correo del dueño.  2. Elige el negocio.  3. Autoriza esta sucursal.\nEn la segunda sucursal inicia sesión con el mismo correo y elige el mismo negocio, con un nombre de sucursal distinto. Cada una conserva sus órdenes, caja e inventario.");
            CloseButton("Cerrar y configurar después");
        }

        private void ShowLogin(string selected, bool migrateLegacy = false)
        {
            // For example, existingLoginOnly with "register" becomes "login" unless migrateLegacy
            // is set, which the activation button below passes.
            mode = this.existingLoginOnly && selected == "register" && !migrateLegacy ? "login" : selected; owner = null; operation = null;
            Reset(mode == "register" ? "Crea tu cuenta compartida" : mode == "reset" ? "Recupera tu contraseña compartida" : "Entra a tu cuenta compartida",
                mode == "register" ? "Si ya usas tu cuenta compartida de Mi Tiendita o Mi Farmacia, vuelve y elige Iniciar sesión. Para una cuenta nueva, elige y confirma tu contraseña; verificaremos el correo antes de vincular esta lavandería." :
                mode == "reset" ? "Si ya creaste una cuenta, escribe su correo y elige una contraseña nueva. Tendrás que verificar el cambio con un código." :
                "Usa la contraseña de tu cuenta compartida. Si ya la creaste en otro de nuestros puntos de venta, puedes usarla aquí y autorizar este producto. Tu acceso local sigue funcionando con sus credenciales actuales.");
            if (this.existingLoginOnly) Copy("Verifica la cuenta existente del dueño para continuar. Esta consulta no cambia la cuenta ni el negocio de la sucursal.");
            email = Field("Correo de tu cuenta compartida", "CorreoCuentaNube"); email.Text = emailValue;
            // The email is locked when it must match an existing owner and a prefilled value
            // exists, so the code cannot be requested for a different address.
            if ((this.existingLoginOnly || !string.IsNullOrEmpty(services?.Nube?.BoundAccount)) && !string.IsNullOrEmpty(emailValue)) email.ReadOnly = true;
            password = Field(mode == "login" ? "Tu contraseña compartida" : "Nueva contraseña compartida (mínimo 12 caracteres)", "PasswordCuentaNube", true);
            // Register and reset need a confirmation field; login does not.
            if (mode != "login") confirmation = Field("Confirma la nueva contraseña", "ConfirmarPasswordCuentaNube", true);
            else confirmation = null;
            var show = new CheckBox { Name = "MostrarPasswordCuentaNube", Text = "Mostrar contraseña", AutoSize = true,
                Margin = new Padding(0, 0, 0, 12) };
            // Toggles both password fields together so they stay consistent.
            show.CheckedChanged += (a, e) => { password.UseSystemPasswordChar = !show.Checked;
                if (confirmation != null) confirmation.UseSystemPasswordChar = !show.Checked; };
            AccessStyle.Add(stack, show);

            Button accountAction = Button(mode == "register" ? "Crear cuenta y solicitar código" :
                mode == "reset" ? "Solicitar código para cambiar contraseña" : "Solicitar código para iniciar sesión",
                "SolicitarCodigoNube", async () => {
                if (!AuthorizeAccount("Solicitar código de cuenta de respaldos")) return;
                // Validates the input for the current mode and returns the email that is then used
                // and remembered.
                string validEmail = CloudAccountValidation.Validate(mode, email.Text, password.Text, confirmation?.Text);
                emailValue = validEmail;
                // Both password properties get the same text; the endpoint chosen by mode decides
                // which one applies.
                var request = new CloudAuthRequest { Email = validEmail, Password = password.Text, NewPassword = password.Text };
                // The route is built from mode, for example "shared/account/reset" in reset mode.
                CloudReply reply = await remote.Request("shared/account/" + mode, null, request);
                // Only a "challenge-requested" reply with an id of 32 hex digits (Guid format "N")
                // counts; anything else keeps the form on this screen with an error.
                if (reply.State != "challenge-requested" || !Guid.TryParseExact(reply.OperationId, "N", out _)) throw new InvalidDataException("Revisa el correo, la contraseña y la opción de cuenta. No se solicitó un código válido.");
                // Passwords are cleared once the challenge exists; only the operation id is needed
                // to confirm.
                operation = reply.OperationId; password.Clear(); confirmation?.Clear(); ShowCode(reply.Message);
            });
            // Enter triggers the code request.
            AcceptButton = accountAction;
            Button(mode == "reset" ? "Volver a iniciar sesión" : "Olvidé mi contraseña", "RecuperarDesdeLoginNube", () => {
                // Switching between login and reset drops the remembered account so a stale one is
                // not reused.
                emailValue = email.Text.Trim(); services?.CuentaNube?.Clear();
                ShowLogin(mode == "reset" ? "login" : "reset"); return Task.CompletedTask; }, false);
            // This button checks "config.cambiar" directly, not the configurable
            // authorizationPermission.
            if (mode == "login" && !string.IsNullOrEmpty(services?.Nube?.BoundAccount)
                && (services?.Sesion?.TienePermiso("config.cambiar") ?? false))
                Button("Activar cuenta compartida con este correo", "ActivarCuentaCompartidaNube", () => { emailValue = email.Text.Trim();
                    services.CuentaNube?.Clear(); ShowLogin("register", true); return Task.CompletedTask; }, false);
            if (mode == "register" && !string.IsNullOrEmpty(services?.Nube?.BoundAccount))
                Copy("Activa la cuenta compartida con el correo del dueño ya vinculado. Esto no cambia su propietario ni combina respaldos. Si ya la activaste, elige Iniciar sesión.");
            if (!this.existingLoginOnly) Button("Elegir otra opción", "CambiarAccionNube", () => { emailValue = email.Text.Trim(); ShowChoices(); return Task.CompletedTask; }, false);
            CloseButton("Cerrar y configurar después"); email.Focus();
        }

        /// <summary>
        /// Second step: exchanges the emailed code plus operation for a verified account reply.
        /// </summary>
        private void ShowCode(string notice)
        {
            Reset("Verifica el correo de tu cuenta", emailValue + " · " + (mode == "register" ? "Crear cuenta" : mode == "reset" ? "Cambiar contraseña" : "Iniciar sesión"));
            Copy("Solicitud de verificación preparada para esta cuenta compartida. Revisa tu correo y también Correo no deseado; la cuenta queda autorizada cuando confirmes el código.");
            if (!string.IsNullOrWhiteSpace(notice)) Copy(notice);
            code = Field("Código de seis dígitos enviado a tu correo", "CodigoCuentaNube"); code.MaxLength = 6;
            Button verification = Button(mode == "reset" ? "Verificar código y guardar contraseña" : "Verificar código y continuar",
                "ConfirmarCodigoNube", async () => {
                if (!AuthorizeAccount("Verificar cuenta de respaldos")) return;
                // The trimmed code must be exactly six ASCII digits; " 012345 " passes, "12 345"
                // fails on the space.
                if (operation == null || code.Text.Trim().Length != 6 || code.Text.Trim().Any(c => c < '0' || c > '9')) throw new ArgumentException("Escribe los seis números del código. Si no llegó, revisa la opción de cuenta y tu correo.");
                owner = await remote.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = operation, Code = code.Text.Trim() });
                // The verified email must equal emailValue exactly, as an ordinal comparison, and
                // the account id must again be 32 hex digits.
                if (owner.State != "verified" || owner.Email != emailValue || string.IsNullOrEmpty(owner.Token) || !Guid.TryParseExact(owner.AccountId, "N", out _)) throw new InvalidDataException("La cuenta todavía no quedó verificada para este correo. Vuelve a solicitar un código.");
                // A bound installation never adopts a different owner; the reply is rejected
                // before it is remembered.
                if (!string.IsNullOrEmpty(services?.Nube?.BoundAccount) && services.Nube.BoundAccount != owner.AccountId)
                    throw new InvalidOperationException("La cuenta no corresponde al dueño de esta sucursal. No se cambió su vínculo.");
                services?.CuentaNube?.Remember(owner);
                // After a password change the device must be authorized again before backups
                // resume.
                if (mode == "reset") services?.Nube?.RequireDeviceAuthorization();
                code.Clear(); operation = null;
                VerifiedAccount = owner;
                // In account-only use the dialog can finish here unless a reset was done or the
                // device still needs linking, in which case it continues to the branch screen.
                if (accountOnly && mode != "reset" && (services == null || services.Nube.State() != null)) { DialogResult = DialogResult.OK; Close(); return; }
                ShowVerifiedAccount();
                await ShowAccount();
            });
            AcceptButton = verification;
            Copy(existingLoginOnly
                ? "El código confirma el acceso a la cuenta existente del dueño. Esta verificación no crea otra cuenta ni combina las bases de sucursales."
                : "Si aún no has creado una cuenta, vuelve y elige Crear cuenta. Para recuperar una contraseña debes usar el correo de una cuenta que ya exista. Los códigos vencen en diez minutos.");
            // Goes back to the request screen in the same mode with the email still prefilled.
            Button("No llegó · Revisar correo y opción de cuenta", "RevisarSolicitudNube", () => { ShowLogin(mode); return Task.CompletedTask; }, false);
            CloseButton("Cerrar y configurar después");
        }

        /// <summary>
        /// Intermediate screen that lets a failed branch query be retried without requesting
        /// another code.
        /// </summary>
        private void ShowVerifiedAccount()
        {
            string title = mode == "reset" ? "Contraseña cambiada · autoriza tu principal" :
                mode == "register" ? "Tu cuenta compartida ya está creada" : "Tu cuenta ya quedó verificada";
            Reset(title, owner.Email + ". La verificación por correo terminó correctamente. Puedes continuar sin pedir otro código.");
            if (mode == "reset") Copy("Por seguridad, cambiar la contraseña retira las autorizaciones anteriores de los equipos de esta cuenta. Autoriza de nuevo esta computadora principal para reanudar sus copias; las otras sucursales deben autorizar su propia principal.");
            else Copy("Falta consultar las sucursales de la cuenta y autorizar esta lavandería. Si la conexión se interrumpe, tu cuenta sigue creada y este botón permite volver a intentarlo.");
            // ShowAccount is passed directly, so a network failure leaves this screen and its
            // retry button in place.
            Button("Consultar sucursales y continuar", "ReintentarSucursalesCuentaNube", ShowAccount);
            Button("Volver a iniciar sesión", "ReverificarCuentaNube", () => { ShowLogin("login"); return Task.CompletedTask; }, false);
            Copy("Si esta sesión vence, inicia sesión con tu contraseña compartida. Puedes consultar las copias de este producto y elegir su sucursal sin volver a crear la cuenta.");
            CloseButton("Cerrar y autorizar después");
        }

        /// <summary>
        /// Queries branches with the owner token; the list is checked before Reset, so a failed
        /// query keeps the previous screen.
        /// </summary>
        private async Task ShowAccount()
        {
            CloudReply reply = await remote.Request("branches", owner.Token);
            if (reply.Branches == null) throw new InvalidDataException("No se pudo consultar la lista de sucursales.");
            Reset(mode == "reset" ? "Contraseña cambiada · reautoriza esta principal" : "Cuenta verificada · autoriza la sucursal",
                owner.Email + (mode == "reset" ? ". Las autorizaciones anteriores de los equipos se retiraron al cambiar la contraseña. Autoriza esta principal para reanudar las copias; cada otra sucursal debe autorizar la suya."
                                              : ". El correo ya está verificado. Revisa la sucursal que corresponde a estos datos antes de autorizar esta computadora."));
            string expected = services?.Nube?.BoundAccount;
            // A verified account that differs from the bound owner only gets a way back to login.
            if (!string.IsNullOrEmpty(expected) && expected != owner.AccountId)
            {
                Copy("Esta base está vinculada a otra cuenta. Entra con su dueño; no puedes combinarla con la cuenta que acabas de verificar.");
                Button("Entrar con otra cuenta", "CambiarCuentaNube", () => { ShowLogin("login"); return Task.CompletedTask; });
                CloseButton("Cerrar y configurar después");
                return;
            }
            var branches = new ComboBox { Name = "SucursalCuentaNube", DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14), Font = Theme.Fuente(11f) };
            string database = services?.Nube?.DatabaseId();
            // Only branches belonging to this installation's database are offered; other databases
            // are excluded.
            var availableBranches = reply.Branches.Where(b => b.DatabaseId == database).ToList();
            // "Create new" is offered only when no owner is bound. With one item total it is
            // preselected, such as a bound installation with a single matching branch.
            if (string.IsNullOrEmpty(expected)) branches.Items.Add(new BranchChoice());
            foreach (var item in availableBranches) branches.Items.Add(new BranchChoice { Value = item });
            if (branches.Items.Count == 1) branches.SelectedIndex = 0;
            AccessStyle.Add(stack, AccessStyle.Copy("Sucursal de estos datos", 10f, true)); AccessStyle.Add(stack, branches);
            var businesses = new ComboBox { Name = "NegocioCuentaNube", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) };
            businesses.Items.Add(new BusinessChoice());
            // Businesses are grouped by id, each named after its first branch, after a leading
            // "create new business" entry.
            foreach (var group in reply.Branches.GroupBy(b => b.BusinessId)) businesses.Items.Add(new BusinessChoice { Id = group.Key, Name = group.First().Business });
            businesses.SelectedIndex = 0;
            AccessStyle.Add(stack, AccessStyle.Copy("Negocio para la sucursal nueva", 10f, true)); AccessStyle.Add(stack, businesses);
            TextBox business = Field("Nombre del negocio", "NombreNegocioNube"); business.Text = services?.ConfiguracionSrv.ObtenerNegocio()?.Nombre ?? "";
            TextBox branch = Field("Nombre de la sucursal (por ejemplo Centro)", "NombreSucursalNube"); branch.Text = services?.Nube?.State()?.Branch?.Name ?? "";
            // Business and branch name inputs only apply when a new branch will be created, so
            // they are enabled just for that choice.
            Action selection = () => { bool create = (branches.SelectedItem as BranchChoice)?.Value == null; business.Enabled = businesses.Enabled = branch.Enabled = create; };
            branches.SelectedIndexChanged += (a, e) => selection(); selection();
            Button("Autorizar esta sucursal y crear su primera copia", "AutorizarPrincipalNube", async () => {
                if (services == null) throw new InvalidOperationException("Abre la autorización desde el centro de respaldos de esta lavandería.");
                if (!AuthorizeAccount("Autorizar sucursal para respaldos de nube")) return;
                if (branches.SelectedItem == null) throw new ArgumentException("Elige la sucursal que corresponde a estos datos.");
                CloudBranch selected = ((BranchChoice)branches.SelectedItem).Value;
                if (selected == null && (string.IsNullOrWhiteSpace(branch.Text) || string.IsNullOrWhiteSpace(business.Text))) throw new ArgumentException("Escribe el negocio y el nombre de esta sucursal.");
                // Taking over an existing branch needs an explicit Yes, because the previous
                // computer stops backing up.
                if (selected != null && MessageBox.Show(this, "Este equipo será la principal de " + selected.Business + " · " + selected.Name + ". El anterior dejará de respaldar y enviar informes. ¿Continuar?", "Autorizar principal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                await services.Nube.Link(owner, business.Text, branch.Text, selected, (businesses.SelectedItem as BusinessChoice)?.Id);
                // A failed first backup is tolerated so the status snapshot below can still report
                // what happened.
                try { await services.Nube.Tick(true); } catch (InvalidOperationException) { }
                CloudBackupStatus status = services.Nube.Snapshot();
                // Status text is chosen in this order: confirmed in the cloud, else a local copy
                // that exists on disk, else nothing confirmed yet.
                string result = status.UpToDate ? "La copia local está guardada y la nube confirmó el respaldo completo actual. Puedes consultar sus fechas e historial en Respaldos." :
                    !string.IsNullOrEmpty(status.LocalPath) && File.Exists(status.LocalPath) ? "La cuenta y la sucursal están autorizadas. Hay una copia local disponible, pero el respaldo actual todavía no quedó confirmado en la nube. Consulta su estado y reintenta desde Respaldos." :
                    "La cuenta y la sucursal están autorizadas, pero todavía no se confirmó una copia completa. Abre Respaldos para revisar la carpeta local y el resultado del envío.";
                MessageBox.Show(this, result, "Mi Lavandería", MessageBoxButtons.OK, status.UpToDate ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // busy is still true here; the OK result is what lets FormClosing allow this
                // close.
                DialogResult = DialogResult.OK; Close();
            });
            Copy("Las sucursales de otras bases no se ofrecen para vincular esta instalación. Para recuperar una de ellas usa una computadora nueva sin datos.");
            CloseButton("Cerrar y autorizar después");
        }
        /// <summary>
        /// A null Value stands for creating a new branch; ToString gives the combo box text.
        /// </summary>
        private sealed class BranchChoice { public CloudBranch Value; public override string ToString() => Value == null ? "Crear una sucursal nueva para esta lavandería" : Value.Business + " · " + Value.Name; }
        /// <summary>
        /// A null Id stands for creating a new business, named by the text field.
        /// </summary>
        private sealed class BusinessChoice { public string Id, Name; public override string ToString() => Id == null ? "Crear un negocio nuevo" : Name; }
    }
}
