/*
 * Runs the shared-account setup as a series of screens rebuilt inside one scrolling panel. The
 * screens go in this order: service choices, the account screen (register, login or reset), code
 * verification, then a business choice or recovery code when the service asks for one, and finally
 * either the retry screen or the result. Reset builds each screen and replaces the previous one.
 * Every action button goes through Run, which marks the form busy, disables the current inputs and
 * reports errors in that screen's status label. The flow and its prepared state are created when
 * the choices are confirmed and are reused by every later screen. Advance reads each step's State
 * to pick the next screen, and Finish raises Finished and closes the form when it is a top-level
 * dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Tenancy;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>How AccountServicesForm ended: closed before finishing, skipped in the first-run wizard, or completed.</summary>
    public enum AccountServicesFinish { Closed, Skipped, Completed }

    /// <summary>
    /// Servicios de la cuenta en un solo paso: los servicios y el correo, la cuenta compartida con su código, el negocio
    /// cuando la cuenta tiene varios, el código de recuperación y el resultado. Como diálogo se cierra solo; dentro del
    /// asistente inicial (TopLevel = false) su contenedor escucha Finished y BusyChanged.
    /// </summary>
    public sealed class AccountServicesForm : Form
    {
        private readonly AppServices app;
        private readonly Func<IAccountServicesFlow> flowFactory;
        private readonly AccountServicesDefaults defaults;
        private readonly Action<EmailServicesSetupDraft> ensureLocal;
        private readonly Func<string> freshLocalPassword;
        /// <summary>
        /// After the first Reset this panel holds exactly one screen stack; older stacks are
        /// removed and disposed.
        /// </summary>
        private readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        /// <summary>
        /// The current screen's layout; Copy, Field, Check and NewButton all append to it, so they
        /// must run after Reset.
        /// </summary>
        private TableLayoutPanel stack;
        /// <summary>
        /// The current screen's status label, replaced on every Reset; Run and Fail write progress
        /// and errors here.
        /// </summary>
        private Label message;
        /// <summary>
        /// Created anew by flowFactory each time Continuar is pressed, so returning to the choices
        /// and continuing again starts from a new flow.
        /// </summary>
        private IAccountServicesFlow flow;
        /// <summary>
        /// Output of Prepare; later screens read its Choices.Email, Mode, Owner and
        /// RecoveryRequestId.
        /// </summary>
        private AccountServicesPreparation prepared;
        /// <summary>
        /// Operation id from Start, or from a recovery-code result, that Confirm sends back.
        /// </summary>
        private string operation;
        // The choices survive going back from the account screen.
        private string email, branch;
        /// <summary>
        /// Initial choices: weekly summaries and transfers start unchecked, every other option
        /// starts checked.
        /// </summary>
        private bool recovery = true, cloud = true, cuts = true, daily = true, weekly, alerts = true, transfers;
        /// <summary>
        /// Hour of the summaries, kept within 0–23 by the NumericUpDown on the choices screen.
        /// </summary>
        private int hour = 8;

        /// <summary>
        /// True only while Run executes a step; FormClosing and FinishButton both refuse to act
        /// while it is set.
        /// </summary>
        public bool IsBusy { get; private set; }
        public event Action<bool> BusyChanged;
        public event Action<AccountServicesFinish> Finished;

        /// <summary>The dialog of the settings. addBranch leaves the branch name empty for a new branch of a business.</summary>
        public AccountServicesForm(AppServices app, AccountServicesService flow, bool addBranch)
            : this(app, () => flow, Defaults(flow, addBranch), null, null) { }

        /// <summary>
        /// ensureLocal runs with the choices (null when skipped) before the account is prepared; freshLocalPassword, when
        /// given, supplies the local password instead of asking for it.
        /// </summary>
        public AccountServicesForm(AppServices app, Func<IAccountServicesFlow> flowFactory, AccountServicesDefaults defaults,
            Action<EmailServicesSetupDraft> ensureLocal, Func<string> freshLocalPassword)
        {
            this.app = app ?? throw new ArgumentNullException(nameof(app));
            this.flowFactory = flowFactory ?? throw new ArgumentNullException(nameof(flowFactory));
            // Null defaults fall back to an empty AccountServicesDefaults, and null Email or
            // Branch become "" so the fields start blank.
            this.defaults = defaults ?? new AccountServicesDefaults();
            this.ensureLocal = ensureLocal;
            this.freshLocalPassword = freshLocalPassword;
            email = this.defaults.Email ?? "";
            branch = this.defaults.Branch ?? "";
            Text = "Servicios de tu cuenta · Mi Lavandería"; Name = "ServiciosCuenta"; Font = AccessStyle.Font(10);
            ClientSize = new Size(640, 700); MinimumSize = new Size(520, 480); StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.White;
            // The panel must be on the form before ShowChoices, because Reset puts every screen
            // into it.
            Controls.Add(body);
            // A dialog does not close while a step runs; the wizard applies the same rule through IsBusy.
            FormClosing += (s, e) => { if (IsBusy) { e.Cancel = true; message.Text = "Espera a que termine la operación."; } };
            ShowChoices();
        }

        /// <summary>
        /// Used only by the dialog constructor; a null flow throws with a message telling the user
        /// to configure the services from the branch's main computer.
        /// </summary>
        private static AccountServicesDefaults Defaults(AccountServicesService flow, bool addBranch)
        {
            // CuentaCompartida is null on a terminal: the services belong to the primary.
            var result = (flow ?? throw new InvalidOperationException("Configura los servicios desde la computadora principal de esta sucursal.")).Defaults();
            // Clearing Branch and setting BranchPurpose to "new-branch" also makes ShowAccount
            // open in login mode later on.
            if (addBranch) { result.Branch = ""; result.BranchPurpose = "new-branch"; }
            return result;
        }

        private void ShowChoices()
        {
            Reset("Elige tus servicios", defaults.Summary);
            var mail = Field("Correo del dueño", "CorreoServicios"); mail.Text = email;
            var useRecovery = Check("Recuperar mi acceso local por correo o con códigos de emergencia", "RecuperacionServicios", recovery);
            var useCloud = Check("Respaldo automático en la nube", "NubeServicios", cloud);
            var useTransfers = Check("Traspasos entre sucursales (incluye la nube)", "TraspasosServicios", transfers);
            AccessStyle.Add(stack, AccessStyle.Copy("Informes por correo", 10, true));
            var useCuts = Check("Cada corte de caja", "CortesServicios", cuts);
            var useDaily = Check("Resumen diario", "DiarioServicios", daily);
            var useWeekly = Check("Resumen semanal", "SemanalServicios", weekly);
            var useAlerts = Check("Incluir aviso de insumos bajo mínimo", "AlertasServicios", alerts);
            var hourRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, Margin = new Padding(0, 4, 0, 10) };
            var sendHour = new NumericUpDown { Name = "HoraServicios", Minimum = 0, Maximum = 23, Value = hour, Width = 70, AccessibleName = "Hora de envío de los resúmenes" };
            hourRow.Controls.Add(AccessStyle.Copy("Hora de envío de los resúmenes", 10, false)); hourRow.Controls.Add(sendHour);
            AccessStyle.Add(stack, hourRow);
            var branchName = Field("Nombre de esta sucursal (por ejemplo Centro)", "SucursalServicios"); branchName.Text = branch;
            // The local password field appears only when the defaults ask for one and no supplier
            // was given; otherwise local stays null and Prepare receives null or the supplier's
            // value.
            TextBox local = defaults.NeedsLocalPassword && freshLocalPassword == null ? Field("Tu contraseña local", "PasswordLocalServicios", true) : null;
            var go = Button("Continuar", "ContinuarServicios", () =>
            {
                // The choices are saved into fields before anything can fail, so going back from
                // the account screen, or an error here, keeps what the user typed.
                email = mail.Text; branch = branchName.Text; hour = (int)sendHour.Value;
                recovery = useRecovery.Checked; cloud = useCloud.Checked; transfers = useTransfers.Checked;
                cuts = useCuts.Checked; daily = useDaily.Checked; weekly = useWeekly.Checked; alerts = useAlerts.Checked;
                var draft = new EmailServicesSetupDraft(email, branch, recovery, cloud, cuts, daily, weekly, alerts, hour, transfers, defaults.BranchPurpose);
                // Runs before the flow is created. If it throws, Run's Fail shows the message and
                // the choices screen stays in place.
                ensureLocal?.Invoke(draft);
                flow = flowFactory();
                prepared = flow.Prepare(draft, freshLocalPassword != null ? freshLocalPassword() : local?.Text, null);
                // Login is chosen when the cloud service already has a bound account or this is a
                // new branch, and register otherwise. For example, a new branch with no bound
                // account still opens in login mode.
                ShowAccount(!string.IsNullOrEmpty(app.Nube?.BoundAccount) || defaults.BranchPurpose == "new-branch" ? "login" : "register");
                return Task.CompletedTask;
            });
            AcceptButton = go;
            // In the first-run wizard ensureLocal is given: Skip calls it with null before
            // finishing as Skipped. As a dialog the form simply closes as Closed.
            if (ensureLocal != null)
                FinishButton("Omitir y empezar", "OmitirServicios", AccountServicesFinish.Skipped, () => ensureLocal(null));
            else FinishButton("Cerrar y configurar después", "CerrarServicios", AccountServicesFinish.Closed);
        }

        private void ShowAccount(string mode)
        {
            Reset(mode == "register" ? "Crea tu cuenta compartida" : mode == "reset" ? "Cambia tu contraseña compartida" : "Entra a tu cuenta compartida",
                prepared.Choices.Email + ". La misma cuenta sirve para tus sucursales y para Mi Tiendita o Mi Farmacia; te enviaremos un código para verificarla.");
            // Only login asks for a single password; register and reset also ask for a
            // confirmation, so confirmation is null in login mode.
            var password = Field(mode == "login" ? "Tu contraseña compartida" : "Nueva contraseña compartida (mínimo 12 caracteres)", "PasswordCuentaServicios", true);
            var confirmation = mode == "login" ? null : Field("Confirma la nueva contraseña", "ConfirmarPasswordCuentaServicios", true);
            var request = Button("Solicitar código", "SolicitarCodigoServicios", async () =>
            {
                var reply = await flow.Start(prepared, mode, password.Text, confirmation?.Text);
                // Kept so the verification screen can confirm this request.
                operation = reply.OperationId;
                ShowCode(reply.Message, false);
            });
            AcceptButton = request;
            // Offers the two modes that are not current; in login mode, for example, the buttons
            // are "create account" and "forgot password".
            foreach (var other in new[] { "register", "login", "reset" }.Where(x => x != mode))
                Button(other == "register" ? "No tengo cuenta · Crearla" : other == "login" ? "Ya tengo cuenta · Iniciar sesión" : "Olvidé mi contraseña compartida",
                    "Modo" + other + "Servicios", () => { ShowAccount(other); return Task.CompletedTask; }, false);
            // Going back rebuilds the choices from the saved fields, and pressing Continuar again
            // prepares a new flow.
            Button("Volver a los servicios", "VolverServicios", () => { ShowChoices(); return Task.CompletedTask; }, false);
            FinishButton("Terminar después", "CerrarServicios", AccountServicesFinish.Closed);
            password.Focus();
        }

        /// <summary>
        /// recoveryCode false verifies the shared account's email; true asks for the second code
        /// that protects local access.
        /// </summary>
        private void ShowCode(string notice, bool recoveryCode)
        {
            Reset(recoveryCode ? "Confirma tu correo de recuperación" : "Verifica el correo de tu cuenta", prepared.Choices.Email);
            if (recoveryCode) Copy("Este segundo código protege tu acceso local: con tu correo podrás elegir otra contraseña si la olvidas.");
            if (!string.IsNullOrWhiteSpace(notice)) Copy(notice);
            Copy("Revisa también la carpeta de correo no deseado. Los códigos vencen en diez minutos.");
            var code = Field(recoveryCode ? "Código de recuperación enviado a tu correo" : "Código de seis dígitos enviado a tu correo", "CodigoServicios");
            // Account codes are six digits, while recovery codes may be up to 128 characters.
            code.MaxLength = recoveryCode ? 128 : 6;
            var verify = Button("Verificar código y continuar", "ConfirmarCodigoServicios", () => Advance(() => flow.Confirm(prepared, operation, code.Text)));
            AcceptButton = verify;
            // A missing recovery code is requested again through Retry. A missing account code
            // sends the user back to the account screen in the mode used before.
            if (recoveryCode) Button("No llegó · Enviar otro código", "ReenviarCodigoServicios", () => Advance(() => flow.Retry(prepared)), false);
            else Button("No llegó · Revisar correo y contraseña", "ReenviarCodigoServicios", () => { ShowAccount(prepared.Mode); return Task.CompletedTask; }, false);
            FinishButton("Terminar después", "CerrarServicios", AccountServicesFinish.Closed);
            code.Focus();
        }

        private void ShowBusiness(AccountServicesResult result)
        {
            Reset("Elige el negocio de esta sucursal", result.Message);
            var list = new ComboBox { Name = "NegocioServicios", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Business",
                Dock = DockStyle.Top, Font = AccessStyle.Font(11), Margin = new Padding(0, 0, 0, 14) };
            // The first entry is a placeholder without a business; choosing index 0 means creating
            // a new business.
            list.Items.Add(new CloudBranch { Business = "Crear un negocio nuevo" });
            foreach (var business in result.Businesses) list.Items.Add(business);
            // With at least one existing business the first real one is preselected; otherwise
            // only the placeholder can be chosen.
            list.SelectedIndex = result.Businesses.Count > 0 ? 1 : 0;
            AccessStyle.Add(stack, list);
            Copy("Cada sucursal conserva sus órdenes, caja e inventario. En el mismo negocio podrás consultar sus resúmenes y hacer traspasos.");
            // Only flows that implement branch selection get a Continuar button; otherwise the
            // screen offers only "Terminar después".
            if (flow is IAccountBranchServicesFlow branches)
                AcceptButton = Button("Continuar", "ElegirNegocioServicios", () => Advance(() =>
                    branches.SelectBusiness(prepared, ((CloudBranch)list.SelectedItem).BusinessId, list.SelectedIndex == 0)));
            FinishButton("Terminar después", "CerrarServicios", AccountServicesFinish.Closed);
        }

        private void ShowRetry()
        {
            Reset("Falta terminar la configuración", "Tu cuenta compartida ya quedó verificada. Reintenta lo que falta; no necesitas otro código de tu cuenta.");
            AcceptButton = Button("Reintentar", "ReintentarServicios", () => Advance(() => flow.Retry(prepared)));
            FinishButton("Terminar después", "CerrarServicios", AccountServicesFinish.Closed);
        }

        private void ShowDone(AccountServicesResult result)
        {
            Reset("Tus servicios quedaron listos", result.Message);
            // The emergency codes are shown only on this screen, in a read-only box the user can
            // copy from.
            if (result.EmergencyCodes != null)
            {
                Copy("Tus códigos de emergencia: cada uno sirve una sola vez para elegir otra contraseña local sin internet. Guárdalos en un lugar seguro; no se volverán a mostrar.");
                AccessStyle.Add(stack, new TextBox { Name = "CodigosEmergencia", AccessibleName = "Códigos de emergencia", Multiline = true, ReadOnly = true,
                    Text = string.Join(Environment.NewLine, result.EmergencyCodes), Font = new Font(FontFamily.GenericMonospace, 12),
                    Height = 240, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) });
            }
            // Enter finishes as Completed, which sets the dialog result to OK.
            AcceptButton = FinishButton("Terminar", "TerminarServicios", AccountServicesFinish.Completed);
        }

        /// <summary>
        /// Once the owner is verified, a failed step leaves the retry screen, except a wrong recovery code, which is
        /// typed again on the same screen.
        /// </summary>
        private async Task Advance(Func<Task<AccountServicesResult>> step)
        {
            AccountServicesResult result;
            try { result = await step(); }
            catch when (prepared.Owner != null && prepared.RecoveryRequestId == null) { ShowRetry(); throw; }
            // Any state other than "choose-business" or "recovery-code" is treated as finished and
            // shown as the result.
            if (result.State == "choose-business") ShowBusiness(result);
            else if (result.State == "recovery-code") { operation = result.OperationId; ShowCode(result.Message, true); }
            else ShowDone(result);
        }

        private void Finish(AccountServicesFinish result)
        {
            // Read before Finished, since the wizard may dispose this form while handling it.
            bool dialog = TopLevel;
            Finished?.Invoke(result);
            // Only Completed maps to OK; Closed and Skipped both close the dialog as Cancel.
            if (dialog) { DialogResult = result == AccountServicesFinish.Completed ? DialogResult.OK : DialogResult.Cancel; Close(); }
        }

        /// <summary>The new screen replaces the old one, whose controls are disposed; it brings its own status label.</summary>
        private void Reset(string title, string description)
        {
            var next = AccessStyle.Stack();
            AccessStyle.Add(next, AccessStyle.Copy(title, 18, true));
            if (!string.IsNullOrWhiteSpace(description)) AccessStyle.Add(next, AccessStyle.Copy(description));
            var status = AccessStyle.Copy("");
            status.Name = "EstadoServiciosCuenta"; status.AccessibleName = "Estado de la configuración";
            AccessStyle.Add(next, status);
            var old = body.Controls.Cast<Control>().ToArray();
            // The new stack is added before the old controls are removed and disposed.
            body.Controls.Add(next);
            // AcceptButton is cleared so Enter cannot press a button from the screen being
            // disposed; each screen sets its own afterwards.
            stack = next; message = status; AcceptButton = null;
            foreach (var control in old) { body.Controls.Remove(control); control.Dispose(); }
            // Each new screen starts scrolled to the top.
            body.AutoScrollPosition = Point.Empty;
        }

        private void Copy(string text) { AccessStyle.Add(stack, AccessStyle.Copy(text)); }

        private TextBox Field(string title, string name, bool secret = false)
        {
            AccessStyle.Add(stack, AccessStyle.Copy(title, 10, true));
            // Secret fields accept up to 128 characters and visible fields up to 254.
            var text = new TextBox { Name = name, AccessibleName = title, UseSystemPasswordChar = secret, MaxLength = secret ? 128 : 254,
                Dock = DockStyle.Top, Font = AccessStyle.Font(12), Margin = new Padding(0, 0, 0, 14) };
            AccessStyle.Add(stack, text);
            return text;
        }

        private CheckBox Check(string text, string name, bool value)
        {
            var box = new CheckBox { Text = text, Name = name, Checked = value, AutoSize = true, Margin = new Padding(0, 2, 0, 6) };
            AccessStyle.Add(stack, box);
            return box;
        }

        private Button Button(string title, string name, Func<Task> handler, bool primary = true)
        {
            var button = NewButton(title, name, primary);
            // Every action button goes through Run, so busy handling and error reporting are the
            // same for all of them.
            button.Click += async (s, e) => await Run(handler);
            return button;
        }

        /// <summary>Ends the form directly, outside Run, so closing is not refused as busy.</summary>
        private Button FinishButton(string title, string name, AccountServicesFinish result, Action before = null)
        {
            var button = NewButton(title, name, result == AccountServicesFinish.Completed);
            button.Click += (s, e) =>
            {
                if (IsBusy) return;
                // If before throws, Finish is not called and the error appears on the current
                // screen.
                try { before?.Invoke(); Finish(result); }
                catch (Exception ex) { Fail(ex); }
            };
            return button;
        }

        private FlatActionButton NewButton(string title, string name, bool primary)
        {
            var button = AccessStyle.Action(title); button.Name = name; button.Dock = DockStyle.Top; button.AutoSize = false; button.Height = 46;
            // Secondary buttons use the soft colours; primary buttons keep AccessStyle's default.
            if (!primary) { button.SetColores(AccessStyle.Soft, Color.FromArgb(226, 224, 242)); button.ForeColor = AccessStyle.Ink; }
            AccessStyle.Add(stack, button);
            return button;
        }

        /// <summary>A click that arrives while a step runs is dropped. The inputs are disabled meanwhile.</summary>
        private async Task Run(Func<Task> action)
        {
            if (IsBusy) return;
            SetBusy(true);
            // The label is captured now because the action may replace the screen and with it
            // message.
            var status = message;
            try
            {
                status.ForeColor = AccessStyle.Muted; status.Text = "Procesando…";
                await action();
                // The label is cleared only if the screen did not change. When the action opened a
                // new screen, the old label is already disposed and the new one keeps its own
                // text.
                if (status == message) status.Text = "";
            }
            catch (Exception ex) { Fail(ex); }
            finally { SetBusy(false); }
        }

        private void Fail(Exception ex)
        {
            // The form or the label may already be disposed, for example when the wizard closed it
            // while a step was running.
            if (IsDisposed || message.IsDisposed) return;
            message.ForeColor = Color.FromArgb(170, 34, 34);
            // The services word their own refusals for the user; anything else, such as a lost connection, gets a
            // general message.
            message.Text = ex is InvalidOperationException || ex is ArgumentException || ex is UnauthorizedAccessException || ex is InvalidDataException
                ? ex.Message : "No se pudo completar la operación. Revisa tu conexión y vuelve a intentar; tus datos locales se conservan.";
        }

        private void SetBusy(bool value)
        {
            IsBusy = value;
            UseWaitCursor = value;
            // Labels stay enabled so the status and explanations remain readable. When busy is
            // cleared, the controls of whichever screen is current are enabled again.
            if (stack != null && !stack.IsDisposed)
                foreach (Control control in stack.Controls)
                    if (!(control is Label)) control.Enabled = !value;
            // The wizard uses this to block its own navigation while a step runs.
            BusyChanged?.Invoke(value);
        }
    }
}
