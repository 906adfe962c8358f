using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Respaldo local y nube organizados sin mezclarse con el banner de red.</summary>
    public sealed class RespaldoForm : AppForm
    {
        /// <summary>
        /// Both child forms are kept in fields so Dispose can release them; they live inside the
        /// tab pages rather than as separate windows.
        /// </summary>
        private readonly LocalBackupForm local;
        private readonly CloudStatusForm cloud;

        public RespaldoForm(AppServices app)
        {
            Text = "Respaldos · Local y nube · Mi Lavandería";
            Name = "CentroRespaldos";
            ClientSize = new System.Drawing.Size(1020, 820);
            MinimumSize = new System.Drawing.Size(640, 500);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            var tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };
            Controls.Add(tabs);
            local = new LocalBackupForm(app);
            cloud = new CloudStatusForm(app, null);
            Add(tabs, "En esta computadora", local);
            Add(tabs, "Nube e historial", cloud);
            // Shown on Load, once this form's dialog is running: Mono disables every form already
            // visible when a dialog starts, embedded ones included.
            Load += (s, e) => { local.Show(); cloud.Show(); };
        }
        private static void Add(System.Windows.Forms.TabControl tabs, string title, System.Windows.Forms.Form child)
        {
            var page = new System.Windows.Forms.TabPage(title);
            // A Form can only be added to another control's Controls when TopLevel is false.
            child.TopLevel = false;
            child.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            child.Dock = System.Windows.Forms.DockStyle.Fill;
            page.Controls.Add(child);
            tabs.TabPages.Add(page);
        }
        protected override void Dispose(bool disposing)
        {
            // Releases the two embedded forms together with this one.
            if (disposing) { local?.Dispose(); cloud?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
