/*
 * Shows an administrator the inventory of the branches linked to their cloud account, read-only,
 * with a text filter and a low-stock count. The verify button runs Authorize, which checks that
 * the account in the backup dialog is the one linked here. It then asks the cloud for that
 * account's branches, fills the branch list and loads the first one. LoadSelected reads the local
 * branch directly and every other branch through the remote query, and the shared snapshot feeds
 * ApplyFilter. Every user action goes through Run, so only one operation runs at a time, and
 * UpdateEnabled enables controls from busy, owner, items and snapshot.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Core.Cloud;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms;

/// <summary>Consulta remota y local, de solo lectura, del inventario de las sucursales.</summary>
public sealed class ConsultaInventarioSucursalesForm : AppForm
{
    private readonly AppServices app;
    private readonly BranchInventoryService inventory;
    private readonly ComboBox branches = new() { Name = "SucursalInventario", AccessibleName = "Sucursal a consultar", DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly TextBox search = new() { Name = "BuscarInventarioSucursal", AccessibleName = "Buscar artículo o código en la sucursal seleccionada", Width = 320 };
    private readonly Label status = AccessStyle.Copy("Verifica tu cuenta administradora para consultar las sucursales asociadas.");
    private readonly Label count = AccessStyle.Copy();
    private readonly DataGridView grid = new() { Name = "InventarioSucursalRemota", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    private readonly Button verify = AccessStyle.Action("Verificar cuenta administradora");
    private readonly Button refresh = AccessStyle.Action("Actualizar consulta");
    /// <summary>
    /// Account whose token is used for remote queries. Its Token is cleared whenever it is replaced
    /// or the form closes.
    /// </summary>
    private CloudReply? owner;
    private BranchInventorySnapshot? snapshot;
    /// <summary>
    /// busy is true while Run awaits an operation. binding mutes SelectedIndexChanged while
    /// Authorize refills the branch list.
    /// </summary>
    private bool busy, binding;
    /// <summary>
    /// Each LoadSelected takes a new value and keeps its result only if the counter has not moved
    /// since. Closing the form also bumps it, so a query still running when the form closes is
    /// discarded.
    /// </summary>
    private int requestVersion;

    public ConsultaInventarioSucursalesForm(AppServices app)
    {
        this.app = app ?? throw new ArgumentNullException(nameof(app));
        inventory = app.InventarioSucursales;
        Name = "ConsultaInventarioSucursales";
        Text = "Inventario de sucursales · Mi Lavandería"; ClientSize = new(1080, 680); MinimumSize = new(760, 530);
        StartPosition = FormStartPosition.CenterParent; Font = Theme.Fuente(9.5f); BackColor = Color.White;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 7 };
        // Only row 5, the grid, takes the remaining height; the other six rows size to their
        // content.
        for (var i = 0; i < 7; i++) layout.RowStyles.Add(new(i == 5 ? SizeType.Percent : SizeType.AutoSize, i == 5 ? 100 : 0));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(layout);
        layout.Controls.Add(AccessStyle.Copy("Inventario de tus sucursales", 20, true), 0, 0);
        layout.Controls.Add(AccessStyle.Copy("Consulta existencias y mínimos por sucursal. Cada una conserva su propia operación; para mover insumos o productos usa Traspasos.", 10), 0, 1);
        var verifyPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        verify.Name = "VerificarCuentaInventario"; verify.Width = 290; verify.Click += delegate { Run(Authorize); };
        verifyPanel.Controls.Add(verify); layout.Controls.Add(verifyPanel, 0, 2);
        var controls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        controls.Controls.Add(new Label { Text = "Sucursal", AutoSize = true, Margin = new(0, 8, 8, 0) }); controls.Controls.Add(branches);
        refresh.Name = "ActualizarInventarioSucursal"; refresh.Width = 180; refresh.Height = 32; refresh.Margin = new(8, 0, 0, 0); refresh.Click += delegate { Run(LoadSelected); }; controls.Controls.Add(refresh);
        controls.Controls.Add(new Label { Text = "Buscar artículo o código", AutoSize = true, Margin = new(16, 8, 8, 0) }); controls.Controls.Add(search);
        search.TextChanged += delegate { ApplyFilter(); };
        branches.SelectedIndexChanged += delegate { if (!binding) Run(LoadSelected); };
        layout.Controls.Add(controls, 0, 3);
        status.Name = "ActualizacionInventarioSucursal"; layout.Controls.Add(status, 0, 4);
        Theme.EstilizarGrid(grid); grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        AddColumn("Codigo", "Código", 95); AddColumn("Nombre", "Artículo", 210); AddColumn("Categoria", "Categoría", 140);
        AddColumn("Unidad", "Unidad", 70); AddColumn("Existencia", "Existencia", 95, "0.###"); AddColumn("Minimo", "Mínimo", 95, "0.###");
        AddColumn("Precio", "Precio de venta", 115, "$0.00"); layout.Controls.Add(grid, 0, 5);
        count.Name = "ResumenInventarioSucursal"; layout.Controls.Add(count, 0, 6);
        // Caps label width at the layout width minus the 20-pixel padding on each side so long
        // messages wrap. Math.Max keeps the cap at 1 or more when the layout is collapsed.
        layout.SizeChanged += delegate { foreach (var label in layout.Controls.OfType<Label>()) label.MaximumSize = new(Math.Max(1, layout.ClientSize.Width - 40), 0); };
        // Bumping requestVersion makes a pending LoadSelected drop its result, and the verified
        // token is not kept after close.
        FormClosed += delegate { requestVersion++; if (owner is not null) owner.Token = null; };
        // An unmet precondition is shown as the status text and blocks verification before the
        // user can click.
        Shown += delegate { try { Require(); } catch (Exception ex) { status.Text = ex.Message; verify.Enabled = false; } UpdateEnabled(); };
        UpdateEnabled();
    }

    private void AddColumn(string property, string title, int width, string? format = null)
    {
        // FillWeight equals the minimum width, so extra space is shared in proportion to the
        // widths. Sorting is off because rows keep the filter's order.
        var column = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = title, MinimumWidth = width, FillWeight = width, SortMode = DataGridViewColumnSortMode.NotSortable };
        if (format is not null) { column.DefaultCellStyle.Format = format; column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
        grid.Columns.Add(column);
    }

    /// <summary>
    /// Three preconditions, each thrown as a user-facing message: an inventory service, whatever
    /// ExigirAdministrador demands, and a linked cloud state. The awaiting methods call it again
    /// after each await, in case something changed meanwhile.
    /// </summary>
    private void Require()
    {
        if (inventory is null) throw new InvalidOperationException("Consulta las sucursales desde la computadora principal.");
        inventory.ExigirAdministrador();
        if (app.Nube?.State() is null) throw new InvalidOperationException("Primero vincula esta sucursal desde Configuración → Nube y sucursales.");
    }

    private async Task Authorize()
    {
        Require();
        using var dialog = new CloudBackupForm(app, null, true, true, null, null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var next = dialog.VerifiedAccount;
        if (next is null || string.IsNullOrEmpty(next.Token)) return;
        // A different account is rejected and its token cleared first, so it is not left in the
        // dialog's account object.
        if (next.AccountId != app.Nube!.State()!.AccountId)
        { next.Token = null; throw new InvalidOperationException("Usa la cuenta administradora vinculada a esta sucursal."); }
        // Stays false until next becomes owner. The finally block then clears the token of any
        // account that was not adopted, including on exceptions.
        var accepted = false;
        try
        {
            var response = await new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/").Request("branches", next.Token!);
            Require();
            // The form may have closed during the request; nothing should touch disposed controls.
            if (IsDisposed) return;
            // A null list counts as a failed reply. An empty list is accepted, leaving no
            // selection, so the following LoadSelected returns at once.
            if (response.Branches == null) throw new InvalidOperationException("La nube no confirmó las sucursales de esta cuenta. Vuelve a verificar e intenta de nuevo.");
            if (owner is not null) owner.Token = null;
            owner = next; accepted = true;
            // Setting SelectedIndex here would otherwise raise a load through Run. The load is
            // awaited explicitly below instead.
            binding = true;
            try
            {
                branches.Items.Clear();
                foreach (var branch in response.Branches) branches.Items.Add(new Choice { Branch = branch });
                if (branches.Items.Count > 0) branches.SelectedIndex = 0;
            }
            finally { binding = false; }
            status.Text = "Cuenta verificada: " + owner.Email + ". Selecciona la sucursal que deseas consultar.";
            await LoadSelected();
        }
        finally { if (!accepted) next.Token = null; }
    }

    private async Task LoadSelected()
    {
        Require();
        if (branches.SelectedItem is not Choice selected) return;
        var version = ++requestVersion;
        // Old rows and counts are cleared before awaiting, so another branch's data is never shown
        // under the new name.
        snapshot = null; grid.DataSource = null; count.Text = "";
        var branchId = selected.Branch.Id;
        status.Text = "Consultando " + selected + "…";
        // The branch linked to this computer is read locally without the network. owner is set
        // here because the list only fills after Authorize adopts an account.
        var loaded = branchId == app.Nube!.State()!.Branch.Id
            ? inventory.Local()
            : await inventory.ConsultarAsync(owner!, branchId);
        // Drops the result if the form closed or a newer load started. Require is rechecked before
        // the snapshot is accepted.
        if (IsDisposed || version != requestVersion) return;
        Require();
        snapshot = loaded;
        // GeneratedUtc is parsed culture-independently. If parsing fails, the time reads "no
        // disponible" and no staleness warning is shown.
        var fresh = DateTimeOffset.TryParse(loaded.GeneratedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var generated);
        // A snapshot older than five minutes gets the pending-update warning. For example,
        // generated 10:00 UTC and now 10:07 UTC gives 7 minutes, so the warning appears.
        status.Text = selected + " · Última actualización: " + (fresh ? generated.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : "no disponible") +
            (fresh && DateTimeOffset.UtcNow - generated > TimeSpan.FromMinutes(5) ? " · Datos pendientes de actualizar: revisa la conexión y que la principal esté abierta." : " · Consulta de solo lectura.");
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var term = search.Text.Trim();
        // Case- and accent-insensitive substring match over name, code and category joined, so
        // "jabon" finds "Jabón". An empty term keeps every item, and no snapshot yields an empty
        // list.
        var filtered = (snapshot?.Items ?? new()).Where(i => term.Length == 0 ||
            CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.Nombre + " " + i.Codigo + " " + i.Categoria, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList();
        grid.DataSource = filtered;
        // Uses <=, so an item exactly at its minimum counts as low.
        count.Text = filtered.Count + " artículos · " + filtered.Count(i => i.Existencia <= i.Minimo) + " en mínimo o por debajo";
    }

    /// <summary>
    /// async void so button and list handlers can start it. A call while busy is ignored. Any
    /// exception clears the results and becomes the status text, unless the form is gone.
    /// </summary>
    private async void Run(Func<Task> operation)
    {
        if (busy) return; busy = true; UpdateEnabled();
        try { await operation(); }
        catch (Exception ex) { if (!IsDisposed) { snapshot = null; grid.DataSource = null; count.Text = ""; status.Text = ex.Message; } }
        finally { if (!IsDisposed) { busy = false; UpdateEnabled(); } }
    }

    /// <summary>
    /// verify needs only the preconditions. The branch list and refresh also need an adopted
    /// account and at least one branch, and search needs a loaded snapshot.
    /// </summary>
    private void UpdateEnabled()
    {
        bool available = false;
        try { Require(); available = true; } catch (Exception) { }
        verify.Enabled = !busy && available;
        branches.Enabled = refresh.Enabled = !busy && available && owner is not null && branches.Items.Count > 0;
        search.Enabled = !busy && available && snapshot is not null;
    }

    private sealed class Choice
    {
        public CloudBranch Branch = null!;

        /// <summary>
        /// This text is both the list entry and the branch name shown in the status line.
        /// </summary>
        public override string ToString() => Branch.Business + " · " + Branch.Name;
    }
}
