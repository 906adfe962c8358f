/*
 * Builds the owner's account and cloud window as four tabs: account and services, branches,
 * backups, and reports. Each tab holds short text, action buttons and switch cards. Every button
 * click and every switch change goes through Run, which allows one operation at a time, turns
 * failures into text in the notice label and then calls RefreshState. RefreshState copies the
 * stored state of app.Nube, app.Informes and app.Traspasos back into the labels and switches.
 * While it does so, the refreshing flag stops the switch handlers from treating those assignments
 * as user changes. Changes from app.Nube.Updated reach the window through Updated, which moves the
 * refresh onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Centro de conexiones del dueño: un área por responsabilidad para que cuenta, respaldos,
    /// informes y traspasos se entiendan sin perderse en botones sueltos.
    /// </summary>
    public class AccountCloudForm : Form
    {
        /// <summary>
        /// Shared services that hold session permissions, cloud state, report settings and transfer
        /// state; the constructor rejects null.
        /// </summary>
        private readonly AppServices app;
        /// <summary>
        /// Client used only for the branch query, either injected or built by the constructor.
        /// </summary>
        private readonly CloudBackupClient remote;
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Heading on the services tab that RefreshState rewrites with the linked account, or a
        /// prompt when no session state exists.
        /// </summary>
        private readonly Label account = AccessStyle.Copy("", 13, true);
        /// <summary>
        /// Single message line that Run, RefreshState and the closing guard overwrite, so only the
        /// latest outcome stays visible.
        /// </summary>
        private readonly Label notice = AccessStyle.Copy("", 10, false);
        private readonly BackupTransferControl progress = new BackupTransferControl { Dock = DockStyle.Top, Height = 170 };
        /// <summary>
        /// The Name values of these switches only label them; only the transfer switch, created in
        /// the constructor, is looked up by name.
        /// </summary>
        private readonly ServiceSwitch uploads = new ServiceSwitch { Name = "EnviosNube" };
        private readonly ServiceSwitch reports = new ServiceSwitch { Name = "EnviosInformes" };
        private readonly Label cloudState = AccessStyle.Copy("", 10, false);
        private readonly Label reportState = AccessStyle.Copy("", 10, false);
        private readonly DataGridView branches = new DataGridView
        {
            Dock = DockStyle.Top,
            Height = 230,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// True while Run awaits an operation; it rejects further operations, blocks closing and
        /// keeps the switches disabled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only inside RefreshState, so the CheckedChanged handlers can ignore the Checked
        /// values it assigns.
        /// </summary>
        private bool refreshing;

        public AccountCloudForm(
            AppServices app,
            CloudBackupClient client = null,
            string section = null)
        {
            this.app = app ?? throw new ArgumentNullException(nameof(app));
            // Without an injected client, one is built on the root returned by
            // AppServices.RaizNube() plus a fixed API path.
            remote = client ?? new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/", null, null);
            Name = "CentroCuentaNube";
            Text = "Cuenta y nube · Mi Lavandería";
            Font = new Font("Segoe UI", 10);
            ClientSize = new Size(940, 730);
            MinimumSize = new Size(620, 470);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Controls.Add(tabs);
            var servicesPage = Page("Cuenta y servicios", "servicios");
            Add(servicesPage, AccessStyle.Copy("Tu cuenta y tus conexiones", 21, true));
            account.Name = "CuentaVinculadaNube"; Add(servicesPage, account);
            Add(servicesPage, AccessStyle.Copy(
                "Una cuenta del dueño para este sistema. El negocio y la sucursal vinculados se conservan; " +
                "compartir correo con otro POS no combina sus datos.",
                10, false));
            var accountRow = Row();
            // Opening a modal dialog needs nothing asynchronous; the awaited completed task only
            // fits the Func<Task> that ActionButton expects.
            ActionButton(accountRow, "Configurar servicios", "ConfigurarServicios", async () =>
            {
                // When the session lacks the config.cambiar permission this throws before any
                // dialog opens, and Run turns the failure into notice text.
                Require();
                using (var dialog = new AccountServicesForm(
                    app, app.CuentaCompartida, false))
                    dialog.ShowDialog(this);
                await Task.CompletedTask;
            });
            ActionButton(accountRow, "Iniciar sesión", "IniciarSesion", async () => await Verify(false));
            ActionButton(accountRow, "Olvidé mi contraseña", "RecuperarPassword", async () => await Verify(true));
            Add(servicesPage, accountRow); Add(servicesPage, notice); Add(servicesPage, progress);
            Card(servicesPage, "Respaldos en la nube", uploads, cloudState,
                "La copia local continúa cuando pausas los envíos. El verde sólo aparece cuando la nube confirma el archivo completo.");
            Card(servicesPage, "Informes por correo", reports, reportState,
                "Cortes y acumulados separados por sucursal. Enviado significa aceptación por correo, no llegada a la bandeja.");
            // This switch and its label are locals, so RefreshState finds the switch again through
            // its Name, EnviosTraspasos.
            var transferSwitch = new ServiceSwitch { Name = "EnviosTraspasos" };
            var transferState = AccessStyle.Copy(
                "", 10, false);
            Card(servicesPage, "Traspasos entre sucursales", transferSwitch, transferState,
                "Cada sucursal conserva sus órdenes e inventario. Sincroniza los movimientos pendientes antes de pausar.");
            transferSwitch.CheckedChanged += async (s, e) =>
            {
                // RefreshState assigns Checked under refreshing, and without this check each
                // refresh would start a transfer change.
                if (refreshing) return;
                await Run(async () =>
                {
                    // A cancelled sign-in gives null, so nothing is saved; Run's final refresh
                    // then resets the switch from app.Traspasos.Estado.Enabled.
                    var reply = await Verify(false);
                    if (reply != null)
                        await app.Traspasos.SetEnabledAsync(reply, transferSwitch.Checked);
                });
            };
            var serviceRow = Row();
            // Checks permission first and then calls Tick(true) on app.Nube directly, without
            // asking for sign-in.
            ActionButton(serviceRow, "Respaldar ahora", "RespaldarAhora", async () => { Require(); await app.Nube.Tick(true); });
            Add(servicesPage, serviceRow);
            var branchesPage = Page("Sucursales y conexiones", "sucursales");
            Add(branchesPage, AccessStyle.Copy("Sucursales de tu cuenta", 17, true));
            Add(branchesPage, AccessStyle.Copy(
                "Consulta las sucursales de este producto. Para conectar otra principal usa la misma cuenta, elige el negocio existente y un nombre de sucursal distinto. Recuperar otra computadora exige elegir su copia exacta en una instalación nueva.",
                10, false));
            var branchRow = Row();
            ActionButton(branchRow, "Consultar sucursales", "ConsultarSucursales", async () =>
            {
                var reply = await Verify(false);
                if (reply == null) return;
                // Reads the branch list with the token from the verified reply; this await is
                // where the binding can change underneath the window.
                var list = await remote.Request("branches", reply.Token);
                // La respuesta puede llegar cuando el propietario cambió de cuenta. Si el vínculo
                // ya no coincide, no se conserva una lista ni un token de otra identidad.
                Require();
                if (app.Nube.BoundAccount != reply.AccountId)
                    throw new InvalidOperationException("Cambió el vínculo de esta base. Vuelve a verificar.");
                // The anonymous-type property names become the grid column headers, since the grid
                // creates its columns from the bound properties.
                branches.DataSource = list.Branches.Select(b => new { Negocio = b.Business, Sucursal = b.Name, Id = b.DatabaseId }).ToList();
            });
            ActionButton(branchRow, "Mis conexiones y traspasos", "MisConexiones", async () =>
            {
                Require();
                // Reutiliza el mismo flujo de la vista de traspasos, pero desde Ajustes para que el
                // dueño administre cuenta, aprobaciones y licencia sin salir de Configuración.
                using (var dialog = new LavanderiaPOS.UI.Transfers.MisSucursalesForm(
                    new LavanderiaPOS.UI.Transfers.TransferWorkspaceAdapter(app),
                    owner => { using (var account = new AccountServicesForm(
                        app, app.CuentaCompartida, false)) account.ShowDialog(owner); },
                    false, true))
                    dialog.ShowDialog(this);
                await Task.CompletedTask;
            });
            Add(branchesPage, branchRow);
            Add(branchesPage, branches);
            Add(branchesPage, AccessStyle.Copy("Elegir una fila sólo consulta. No combina bases, cambia el dueño ni restaura información.", 10, false));
            var backupsPage = Page("Respaldos y copias", "respaldos");
            Add(backupsPage, AccessStyle.Copy(
                "Consulta las copias locales y las confirmadas de esta sucursal. " +
                "Restaurar sustituye la base de esta computadora; revisa siempre el negocio y la sucursal de origen.",
                10, false));
            var backupRow = Row();
            ActionButton(backupRow, "Copias locales y nube", "VerCopias", async () =>
            {
                Require();
                using (var dialog = new RespaldoForm(app)) dialog.ShowDialog(this);
                await Task.CompletedTask;
            });
            Add(backupsPage, backupRow);
            var reportsPage = Page("Informes y ventas", "informes");
            Add(reportsPage, AccessStyle.Copy("Informes de esta sucursal", 16, true));
            Add(reportsPage, AccessStyle.Copy(
                "Los respaldos protegen la base completa. Los informes muestran ventas y alertas del local emisor; " +
                "cada sucursal mantiene sus propios documentos y periodos.",
                10, false));
            var reportsRow = Row();
            ActionButton(reportsRow, "Preferencias e historial", "HistorialInformes", async () =>
            {
                Require();
                using (var dialog = new EmailReportsForm(app)) dialog.ShowDialog(this);
                await Task.CompletedTask;
            });
            Add(reportsPage, reportsRow);

            // A local function rather than a lambda, so it is a named handler attached to uploads
            // below.
            async void UploadsChanged(object sender, EventArgs e)
            {
                if (refreshing) return;
                await Run(async () =>
                {
                    Require();
                    // Reanudar exige verificar la identidad del dueño; la copia local se conserva
                    // aunque los envíos estén en pausa.
                    if (uploads.Checked && app.Nube.State() == null)
                    {
                        await Verify(false);
                        if (app.Nube.State() == null)
                        {
                            return;
                        }
                    }
                    // The stored setting changes only after the identity check; turning uploads
                    // off needs no sign-in.
                    app.Nube.SetCloudUploads(uploads.Checked);
                    if (uploads.Checked)
                    {
                        // Only turning uploads on starts an immediate cycle, so a resumed backup
                        // does not wait for the next scheduled one.
                        await app.Nube.Tick(true);
                    }
                });
            }

            async void ReportsChanged(object sender, EventArgs e)
            {
                if (refreshing) return;
                await Run(async () =>
                {
                    Require();
                    var settings = app.Informes.Settings();
                    // Reports can be turned on only after an authorized ClientId exists. The
                    // exception text is shown as written, and the refresh restores the unchecked
                    // switch.
                    if (reports.Checked && string.IsNullOrEmpty(settings.ClientId))
                        throw new InvalidOperationException("Autoriza primero los informes desde Configurar servicios.");
                    settings.Enabled = reports.Checked;
                    app.Informes.SaveChoices(settings);
                    await Task.CompletedTask;
                });
            }

            uploads.CheckedChanged += UploadsChanged;
            reports.CheckedChanged += ReportsChanged;
            // The form follows cloud progress through Updated; the FormClosed handler below
            // detaches it so the event stops reaching a closed form.
            app.Nube.Updated += Updated;
            FormClosed += delegate { app.Nube.Updated -= Updated; };
            // Closing is refused while an operation is running, so no awaited step continues on a
            // disposed window.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; notice.Text = "Espera a que termine la operación."; } };
            // Selects the tab whose Name equals section; null or an unknown value matches none,
            // and the first tab stays selected.
            foreach (TabPage page in tabs.TabPages)
                if (page.Name == section) tabs.SelectedTab = page;
            // Fills labels and switches once before the form is shown, under the refreshing guard.
            RefreshState();
        }

        private static void Add(TableLayoutPanel p, Control c) { AccessStyle.Add(p, c); }
        /// <summary>
        /// Wrapping row so button groups move onto more lines when the window is narrowed toward
        /// its minimum width.
        /// </summary>
        private static FlowLayoutPanel Row() { return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true }; }

        /// <summary>Cada pestaña sigue el lenguaje amplio de Accesos: fondo claro y sólo una idea visual.</summary>
        private TableLayoutPanel Page(string text, string name)
        {
            // Each TabPage gets a padded stack, and the callers add their content to that stack
            // rather than to the page.
            var page = new TabPage(text) { Name = name, BackColor = Color.White, AutoScroll = true };
            tabs.TabPages.Add(page);
            // The padded stack is returned so callers add controls to it, not to the scrolling
            // TabPage.
            var holder = AccessStyle.Stack();
            holder.Padding = new Padding(20);
            page.Controls.Add(holder);
            return holder;
        }

        private void ActionButton(FlowLayoutPanel row, string text, string name,
            Func<Task> action)
        {
            // Name gives each button a stable identifier apart from its visible text.
            var b = AccessStyle.Action(text);
            b.Name = name;
            b.AutoSize = true;
            b.Width = 210;
            b.Height = 42;
            b.Margin = new Padding(0, 3, 8, 8);
            // Cada botón declara una sola promesa, y Run conserva el bloqueo contra doble envío.
            b.Click += async (s, e) => await Run(action);
            row.Controls.Add(b);
        }

        private void Card(TableLayoutPanel page, string title, ServiceSwitch toggle,
            Label state, string detail)
        {
            // The panel is added to the page before it is filled, so cards appear in the order of
            // the calls.
            var panel = AccessStyle.Stack();
            AccessStyle.Add(page, panel);
            panel.Padding = new Padding(14);
            panel.BackColor = AccessStyle.Soft;
            panel.Margin = new Padding(0, 8, 0, 8);
            var row = Row();
            row.Controls.Add(AccessStyle.Copy(title, 13, true));
            row.Controls.Add(toggle);
            AccessStyle.Add(panel, row);
            AccessStyle.Add(panel, state);
            AccessStyle.Add(panel, AccessStyle.Copy(detail, 10, false));
        }

        /// <summary>
        /// Called at the start of each action and again after awaits, so a permission lost in the
        /// meantime still stops later steps.
        /// </summary>
        private void Require()
        {
            app.Sesion.ExigirPermiso("config.cambiar");
        }

        private async Task<Dalrarel.Access.Backups.CloudReply> Verify(bool reset)
        {
            Require();
            // Unless a reset is requested, an existing session is reused and no dialog appears. If
            // Current returns null, the code falls through to the sign-in dialog.
            if (!reset && app.Nube.State() != null)
            {
                var current = app.CuentaNube.Current(OwnerAccountSession.Cuenta);
                if (current != null) return current;
            }
            // The fourth argument is true when a bound account already exists; reset passes the
            // mode string reset, otherwise null.
            using (var dialog = new CloudBackupForm(app, null, true,
                    !string.IsNullOrEmpty(app.Nube.BoundAccount), null, reset ? "reset" : null))
            {
                // Cancelling returns null, and every caller treats null as "do nothing".
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            }
            await Task.CompletedTask;
            // After the dialog returns OK the reply is read again, and it can still be null if no
            // session was stored.
            return app.CuentaNube.Current(OwnerAccountSession.Cuenta);
        }

        private void Updated()
        {
            // BeginInvoke needs a window handle, so events that arrive before the handle exists or
            // after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // Updated can be raised off the UI thread, so the refresh is queued to the form's
            // thread instead of touching controls directly.
            if (InvokeRequired) { BeginInvoke(new Action(RefreshState)); return; }
            RefreshState();
        }

        private void RefreshState()
        {
            refreshing = true;
            try
            {
                var snapshot = app.Nube.Snapshot();
                var state = app.Nube.State();
                // Three cases: no state and no binding shows "to configure", a binding without
                // state asks for sign-in, and a live state shows email, business and branch.
                account.Text = state == null
                    ? (string.IsNullOrEmpty(app.Nube.BoundAccount) ? "Cuenta por configurar" : "Cuenta vinculada · inicia sesión para autorizar esta principal")
                    : state.Email + " · " + state.Branch.Business + " · " + state.Branch.Name;
                progress.ShowStatus(snapshot);
                // Missing timestamps read Pendiente; for example, a stage of Copiando with no
                // cloud copy yet shows "Copiando", a new line, then "Local: <time> · Nube:
                // Pendiente".
                cloudState.Text = snapshot.Stage + "\nLocal: " + (snapshot.LastLocalUtc ?? "Pendiente") +
                    " · Nube: " + (snapshot.LastCloudUtc ?? "Pendiente") +
                    (string.IsNullOrEmpty(snapshot.Error) ? "" : "\n" + snapshot.Error);
                uploads.Checked = app.Nube.CloudUploadsEnabled;
                var settings = app.Informes.Settings();
                reports.Checked = settings.Enabled;
                reportState.Text = string.IsNullOrEmpty(settings.ClientId) ? "Falta autorizar este servicio" :
                    settings.Enabled ? "Activo · " + settings.Email : "En pausa · conserva el destinatario autorizado";
                // The switches respond only on the primary installation and never while Run is
                // busy, because Run's own refresh is what enables them again.
                uploads.Enabled = reports.Enabled = !busy && app.Nube.IsPrimary;
                // Finds the local transfer switch by name anywhere in the control tree; the null
                // check skips that step if the control is not found.
                var transfers = Controls.Find("EnviosTraspasos", true).OfType<ServiceSwitch>().FirstOrDefault();
                if (transfers != null)
                {
                    transfers.Checked = app.Traspasos.Estado.Enabled;
                    transfers.Enabled = !busy && app.Nube.IsPrimary;
                }
            }
            catch (Exception)
            {
                // A failure while reading state leaves the controls as they were and only reports
                // it; the finally still clears refreshing.
                notice.Text = "No se pudo actualizar el estado. Tus copias locales se conservan.";
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// A call that arrives while busy returns at once, so a second click is discarded rather
        /// than queued, and a switch toggled meanwhile goes back to its stored state.
        /// InvalidOperationException and ArgumentException messages are shown as written; any
        /// other failure gets generic text.
        /// </summary>
        private async Task Run(Func<Task> work)
        {
            if (busy) { RefreshState(); return; }
            // Set before the first await, so a second click during the await sees busy and goes to
            // the early return.
            busy = true;
            // The "Procesando" text and the finished text frame the awaited work; an exception
            // skips the finished text and a catch branch writes its own.
            try { notice.Text = "Procesando…"; await work(); notice.Text = "Operación terminada. Consulta el estado de cada servicio."; }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { notice.Text = ex.Message; }
            catch (Exception) { notice.Text = "No se pudo completar la conexión. Vuelve a intentar; tus datos locales se conservan."; }
            finally { busy = false; RefreshState(); }
        }
    }
}
