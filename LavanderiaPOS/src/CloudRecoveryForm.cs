/*
 * Restores one branch's cloud backup into an empty local data folder. The user first verifies the
 * owning account, which loads its branches, then lists that branch's confirmed backups, then
 * restores the chosen one. Every button runs through Run, which sets the shared busy flag so only
 * one step runs at a time, and SetActions enables each control from busy, owner and the current
 * selections. A restore downloads a zip, prepares it in a staging folder, links this machine as
 * the branch's primary in the cloud and only then installs into the destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using Dalrarel.Access.Backups;
namespace LavanderiaPOS.UI.Forms;
public sealed class CloudRecoveryForm : AppForm
{
    /// <summary>
    /// Held as an absolute path so CanRestore and the staging paths built beside it all refer to
    /// the same folder.
    /// </summary>
    private readonly string destination;
    private readonly CloudBackupClient remote;
    private readonly ComboBox branches = new() { Name = "SucursalRecuperarNube", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly ComboBox backups = new() { Name = "CopiaRecuperarNube", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly Label message = AccessStyle.Copy(string.Empty);
    private readonly Label account = AccessStyle.Copy("Primero verifica la cuenta dueña de la copia.");
    private readonly Button login;
    private readonly Button history;
    private readonly Button recover;
    /// <summary>
    /// The verified account whose token authorizes every request; its token is cleared when it is
    /// replaced or the form closes.
    /// </summary>
    private CloudReply? owner;
    private bool busy;
    /// <summary>
    /// Set as soon as InstallRestore returns, so the form may close even while busy is still true.
    /// </summary>
    public bool Restored { get; private set; }
    public CloudRecoveryForm(string destination, CloudBackupClient? client = null)
    {
        this.destination = Path.GetFullPath(destination ?? throw new ArgumentNullException(nameof(destination)));
        remote = client ?? new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/", null, null);
        Text = "Recuperar Mi Lavandería de la nube";
        Name = "RecuperarLavanderiaNube";
        ClientSize = new(710, 640);
        MinimumSize = new(560, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.Fuente(9.5F);
        BackColor = AccessStyle.Soft;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var stack = AccessStyle.Stack();
        scroll.Controls.Add(stack);
        Controls.Add(scroll);
        AccessStyle.Add(stack, AccessStyle.Copy("Recupera una sucursal en este equipo", 22F, true));
        AccessStyle.Add(stack, AccessStyle.Copy("Verifica el correo del dueño y elige una copia confirmada. Se conservan usuarios, órdenes, caja e inventario de esa sucursal; las sucursales permanecen independientes."));
        account.Name = "CuentaRecuperacionNube"; AccessStyle.Add(stack, account);
        login = Add(stack, "Verificar mi cuenta existente", "VerificarCuentaRecuperacion", Verify);
        AccessStyle.Add(stack, AccessStyle.Copy("Sucursal que vas a recuperar", 10F, true));
        AccessStyle.Add(stack, branches);
        history = Add(stack, "Consultar copias de esta sucursal", "ConsultarCopiasRecuperacion", LoadBackups);
        AccessStyle.Add(stack, AccessStyle.Copy("Copia confirmada", 10F, true));
        AccessStyle.Add(stack, backups);
        recover = Add(stack, "Recuperar esta copia", "ConfirmarRecuperacionNube", Restore);
        AccessStyle.Add(stack, AccessStyle.Copy("Esta opción sólo funciona antes de crear datos en el equipo. No reemplaza una base abierta ni combina dos sucursales. Después de recuperar, verifica impresora, báscula y licencia de esta computadora."));
        message.Name = "ResultadoRecuperacionNube"; AccessStyle.Add(stack, message);
        var cancel = AccessStyle.Action("Cerrar sin recuperar"); cancel.Name = "CancelarRecuperacionNube"; cancel.Dock = DockStyle.Top; cancel.Click += (_, __) => { if (!busy) Close(); };
        AccessStyle.Add(stack, cancel); CancelButton = cancel;
        // Clearing the backups list on a branch change stops a backup of the previous branch from
        // staying selected.
        branches.SelectedIndexChanged += (_, __) => { backups.Items.Clear(); SetActions(); };
        backups.SelectedIndexChanged += (_, __) => SetActions();
        // Restore closes the form from inside Run while busy is true, so this check lets that
        // close through once Restored is set.
        FormClosing += (_, e) => { if (busy && !Restored) { e.Cancel = true; message.Text = "Espera a que termine la verificación o recuperación."; } };
        FormClosed += (_, _) => { if (owner is not null) owner.Token = null; };
        SetActions();
    }
    /// <summary>
    /// True when the folder is missing or has no entries at all. A blank path, or an IO or
    /// permission error while reading it, counts as not restorable.
    /// </summary>
    public static bool CanRestore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        try { return !Directory.Exists(directory) || !Directory.EnumerateFileSystemEntries(directory).Any(); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Creates a button that sends its action through Run, so every action gets the busy guard and
    /// the error reporting.
    /// </summary>
    private Button Add(TableLayoutPanel stack, string text, string name, Func<Task> action)
    {
        var b = AccessStyle.Action(text); b.Name = name; b.Dock = DockStyle.Top; b.Click += (_, __) => Run(action); AccessStyle.Add(stack, b); return b;
    }
    /// <summary>
    /// Each restoring step needs the step before it: history needs a verified owner and a branch,
    /// and recover also needs a selected backup and an empty destination, which is checked again on
    /// every call.
    /// </summary>
    private void SetActions()
    {
        login.Enabled = !busy;
        branches.Enabled = !busy && owner is not null;
        history.Enabled = !busy && owner is not null && branches.SelectedItem is not null;
        backups.Enabled = !busy;
        recover.Enabled = !busy && owner is not null && backups.SelectedItem is not null && CanRestore(destination);
    }
    /// <summary>
    /// The busy check at the start drops clicks that arrive while another action is still awaiting.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        if (busy) return;
        busy = true; UseWaitCursor = true; SetActions();
        try { message.ForeColor = Theme.PrimarioOsc; message.Text = "Procesando…"; await action(); }
        catch (Exception e)
        {
            message.ForeColor = Theme.Rojo;
            // These three exception types carry messages meant for the user; any other failure
            // shows the generic reassurance that nothing was replaced.
            message.Text = e is InvalidOperationException or InvalidDataException or ArgumentException ? e.Message : "No se pudo completar la recuperación. Los datos actuales no se reemplazaron. Revisa la conexión y vuelve a intentar.";
        }
        finally { busy = false; UseWaitCursor = false; if (!IsDisposed) SetActions(); }
    }
    /// <summary>
    /// Opens the account dialog, then asks the cloud for the verified account's branches.
    /// </summary>
    private async Task Verify()
    {
        using (var dialog = new CloudBackupForm(null, remote, true, true, null, null))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) { message.Text = "Verificación cancelada. No se recuperó ni cambió ningún dato."; return; }
            // The old account's token is cleared before the new account replaces it.
            if (owner is not null) owner.Token = null; owner = dialog.VerifiedAccount;
        }
        var reply = await remote.Request("branches", owner!.Token);
        if (reply.Branches is null) throw new InvalidDataException("La nube no confirmó las sucursales de esta cuenta.");
        // Both lists are reset so no branch or backup from an earlier account remains.
        branches.Items.Clear(); backups.Items.Clear();
        foreach (var b in reply.Branches) branches.Items.Add(new BranchChoice(b));
        account.Text = "Cuenta verificada: " + owner.Email;
        message.Text = branches.Items.Count == 0 ? "La cuenta todavía no tiene una sucursal con copias que recuperar." : "Elige la sucursal y consulta sus copias confirmadas.";
    }
    private async Task LoadBackups()
    {
        var branch = (branches.SelectedItem as BranchChoice)?.Value ?? throw new ArgumentException("Verifica la cuenta y elige la sucursal.");
        if (owner is null) throw new ArgumentException("Verifica la cuenta y elige la sucursal.");
        var reply = await remote.Request("branches/" + branch.Id + "/backups", owner.Token);
        // The whole list is rejected if any entry names a different branch or database than the
        // branch that was asked for.
        if (reply.Backups is null || reply.Backups.Any(x => x.BranchId != branch.Id || x.DatabaseId != branch.DatabaseId)) throw new InvalidDataException("La lista de copias no corresponde a la sucursal elegida.");
        backups.Items.Clear(); foreach (var x in reply.Backups) backups.Items.Add(new BackupChoice(x));
        message.Text = backups.Items.Count + " copias confirmadas. Elige cuál recuperar.";
    }
    /// <summary>
    /// Every check runs before the confirmation prompt, and nothing on disk changes until the user
    /// answers Yes.
    /// </summary>
    private async Task Restore()
    {
        var branch = (branches.SelectedItem as BranchChoice)?.Value ?? throw new ArgumentException("Selecciona una copia de la sucursal elegida.");
        var backup = (backups.SelectedItem as BackupChoice)?.Value ?? throw new ArgumentException("Selecciona una copia de la sucursal elegida.");
        // Checks again that the backup belongs to the selected branch, since the two lists are
        // picked separately.
        if (owner is null || backup.BranchId != branch.Id || backup.DatabaseId != branch.DatabaseId) throw new ArgumentException("Selecciona una copia de la sucursal elegida.");
        if (!CanRestore(destination)) throw new InvalidOperationException("Esta carpeta ya contiene datos o configuración. La recuperación necesita una instalación nueva y vacía.");
        if (MessageBox.Show(this, "Se recuperará sólo " + branch.Business + " · " + branch.Name + ".\n\nEsta computadora será su nueva principal. La anterior necesitará autorización para volver a respaldar y enviar informes. ¿Continuar?", "Recuperar sucursal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { message.Text = "Recuperación cancelada. No se recuperó ni cambió ningún dato."; return; }
        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // The staging folder and the zip sit beside the destination, each with a unique name, so
        // repeated attempts never collide.
        var stage = Path.Combine(parent, ".lavanderia-recuperando-" + Guid.NewGuid().ToString("N"));
        var zip = Path.Combine(parent, ".lavanderia-descarga-" + Guid.NewGuid().ToString("N") + ".zip");
        // The finally block deletes the zip and the staging folder whether the restore succeeds,
        // fails or returns early.
        try
        {
            await remote.Download(backup, owner.Token, zip);
            await Task.Run(() => BackupPackageService.PrepareRestore(zip, stage, owner, branch));
            // Time has passed during the download and preparation, so the destination is checked
            // again to make sure it is still empty.
            if (!CanRestore(destination)) throw new InvalidOperationException("La carpeta de destino cambió mientras se verificaba la copia. No se reemplazaron sus datos.");
            // The link request makes this machine the primary. ValidateLink runs before
            // InstallRestore, so a rejected link leaves the destination untouched.
            var reply = await remote.Request("branches/link", owner.Token, new CloudLinkRequest { BranchId = branch.Id, DatabaseId = branch.DatabaseId, Machine = Environment.MachineName, ReplacePrimary = true });
            CloudBackupService.ValidateLink(reply, owner, branch.DatabaseId);
            BackupPackageService.InstallRestore(stage, destination); Restored = true;
            // If saving the cloud state fails, the data stays installed and the restore still ends
            // with OK, but with a warning to authorize again.
            try { CloudBackupService.SaveState(destination, CloudBackupService.FromLink(reply, owner)); }
            catch (Exception)
            {
                MessageBox.Show(this, "Los datos se recuperaron y verificaron, pero no se pudo guardar la autorización de nube en este usuario de Windows. Inicia sesión y vuelve a autorizar esta principal desde Nube y sucursales.", "Recuperación guardada · falta autorización", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.OK; Close();
                return;
            }
            MessageBox.Show(this, "Datos recuperados y verificados. Inicia sesión con los usuarios de esta sucursal. Configura impresora, báscula, licencia y destinatarios de informes en esta nueva principal.", "Mi Lavandería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }
        finally { if (File.Exists(zip)) File.Delete(zip); if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// Wraps a branch so the combo box shows "business · name" and keeps the full record for the
    /// requests.
    /// </summary>
    private sealed class BranchChoice
    {
        public BranchChoice(CloudBranch value) { Value = value; }
        public CloudBranch Value { get; }
        public override string ToString() { return Value.Business + " · " + Value.Name; }
    }
    private sealed class BackupChoice
    {
        public BackupChoice(CloudBackup value) { Value = value; }
        public CloudBackup Value { get; }
        /// <summary>
        /// Shows the local creation time and the size in MiB. For example, 5242880 bytes gives
        /// 5242880 / 1048576 = 5.0, shown as "5.0 MB". An unparsable CreatedUtc shows "Fecha no
        /// disponible" instead.
        /// </summary>
        public override string ToString() { return (DateTimeOffset.TryParse(Value.CreatedUtc, out var date) ? date.LocalDateTime.ToString("dd/MM/yyyy HH:mm") : "Fecha no disponible") + " · " + (Value.Bytes / 1048576.0).ToString("N1") + " MB · verificada"; }
    }
}
