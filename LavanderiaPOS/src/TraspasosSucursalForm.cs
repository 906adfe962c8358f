/*
 * Offers two destinations as buttons: the inventory transfer screen and the per-branch inventory
 * query, each opened as a modal dialog owned by this form. A button is enabled only on a
 * non-terminal machine whose session holds the required permissions. Each click checks those
 * permissions again with ExigirPermiso. If that or the dialog throws, the exception message is
 * shown as a warning. A terminal also gets a note sending the user to the main computer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using LavanderiaPOS.UI.Transfers;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Selector de traspasos: productos/insumos o inventario de sucursales.</summary>
    public sealed class TraspasosSucursalForm : AppForm
    {
        public TraspasosSucursalForm(AppServices app)
        {
            // Null is rejected here because the enable checks and both click handlers read
            // app.Sesion.
            if (app == null) throw new ArgumentNullException(nameof(app));
            Text = "Traspasos entre sucursales";
            Name = "ElegirTipoTraspaso";
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(560, 440);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = AccessStyle.Soft;
            Font = Theme.Fuente(9.5f, FontStyle.Regular);

            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var body = AccessStyle.Stack();
            scroll.Controls.Add(body);
            Controls.Add(scroll);

            AccessStyle.Add(body, AccessStyle.Copy("Inventario entre sucursales", 22f, true));
            AccessStyle.Add(body, AccessStyle.Copy("Ambas sucursales deben estar autorizadas con la misma cuenta y negocio. Cada envío lleva su folio e historial.", 10f));

            var producto = AccessStyle.Action("Productos e insumos de inventario");
            producto.Name = "AbrirTraspasosInventario";
            producto.Dock = DockStyle.Top;
            producto.Height = 56;
            producto.Click += (_, __) =>
            {
                try
                {
                    app.Sesion.ExigirPermiso("traspasos.ver");
                    // The transfer form receives a callback that runs VerifyOwner with whatever
                    // owner window it passes. The using block disposes the form once its dialog
                    // closes.
                    using (TraspasosForm form = new TraspasosForm(new TransferWorkspaceAdapter(app), owner => VerifyOwner(app, owner), true))
                    {
                        form.ShowDialog(this);
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Traspasos", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            AccessStyle.Add(body, producto);
            AccessStyle.Add(body, AccessStyle.Copy("Descuenta existencia al despachar y suma sólo lo que el destino confirme haber recibido. No se registra como venta.", 10f));

            var consulta = AccessStyle.Action("Consultar inventario de sucursales");
            consulta.Name = "ConsultarInventarioSucursales";
            consulta.Dock = DockStyle.Top;
            consulta.Height = 56;
            consulta.Click += (_, __) =>
            {
                try
                {
                    // Both permissions are required. The first one that is missing throws, and the
                    // catch below reports it.
                    app.Sesion.ExigirPermiso("config.cambiar");
                    app.Sesion.ExigirPermiso("inventario.modificar");
                    using (ConsultaInventarioSucursalesForm form = new ConsultaInventarioSucursalesForm(app))
                    {
                        form.ShowDialog(this);
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Inventario de sucursales", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            AccessStyle.Add(body, consulta);
            AccessStyle.Add(body, AccessStyle.Copy("El dueño consulta existencias por sucursal. Las órdenes, prendas de clientes, anticipos y entregas permanecen en la sucursal donde se registraron.", 10f));

            // These enable rules match the checks made inside each click handler, so a disabled
            // button and a refused click agree.
            producto.Enabled = !app.EsTerminal && app.Sesion.TienePermiso("traspasos.ver");
            consulta.Enabled = !app.EsTerminal
                && app.Sesion.TienePermiso("config.cambiar")
                && app.Sesion.TienePermiso("inventario.modificar");
            if (app.EsTerminal)
            {
                AccessStyle.Add(body, AccessStyle.Copy("Abre los traspasos desde la computadora principal que guarda los datos de esta sucursal.", 10f));
            }

            var volver = AccessStyle.Action("Volver");
            volver.Dock = DockStyle.Top;
            volver.Click += (_, __) => Close();
            // Setting volver as CancelButton also lets Escape close the form.
            CancelButton = volver;
            AccessStyle.Add(body, volver);
        }

        /// <summary>
        /// Opens the cloud backup dialog with the "traspasos.configurar" argument. It returns that
        /// dialog's VerifiedAccount only when the dialog closes with OK, and null for any other
        /// result. The dialog is disposed in either case.
        /// </summary>
        private static Dalrarel.Access.Backups.CloudReply VerifyOwner(AppServices app, IWin32Window owner)
        {
            using (CloudBackupForm form = new CloudBackupForm(app, null, true, true, "traspasos.configurar", null))
            {
                return form.ShowDialog(owner) == DialogResult.OK ? form.VerifiedAccount : null;
            }
        }
    }
}
