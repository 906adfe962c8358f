/*
 * Shows this machine's current multi-register network mode, a description that depends on whether
 * it runs as server, terminal or standalone, and, on a server, the terminals connected when the
 * window opened. The accept button is relabelled and gated by the config.cambiar permission. It
 * opens SeleccionModoForm on the configuration loaded from RedConfigStore, not on the running one,
 * and saves the result back through RedConfigStore. The running AppServices is only read here, so
 * the new mode takes effect on the next start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Red;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Modo multicaja de este equipo (equipo único, servidor o terminal). El cambio se guarda en
    /// red.config y se aplica al volver a abrir el programa.
    /// </summary>
    public class MulticajaConfigForm : ModalForm
    {
        private readonly AppServices _app;

        public MulticajaConfigForm(AppServices app) : base("Multicaja y red local", 560, 470)
        {
            _app = app;
            ConstruirCuerpo();

            BtnAceptar.Text = "Cambiar modo…";
            // Without the config.cambiar permission the form can still be viewed, but the change
            // dialog can't be opened; Close stays available.
            BtnAceptar.Enabled = _app.Sesion.TienePermiso("config.cambiar");
            BtnAceptar.Click += (s, e) => Cambiar();
            BtnCancelar.Text = "Cerrar";
        }

        private void ConstruirCuerpo()
        {
            int x = 16;
            var red = _app.Red;
            Body.Controls.Add(Theme.Etiqueta("Modo de este equipo", true, 11).Pos(x, 10));
            var modo = Theme.Etiqueta(NombreModo(red.Modo), true, 15).Pos(x, 36);
            modo.ForeColor = Theme.PrimarioOsc;
            Body.Controls.Add(modo);

            string detalle;
            // This branch follows _app's EsServidor and EsTerminal flags, while the heading above
            // comes from red.Modo. A terminal with no ServidorInfo shows "(sin conexión)", and the
            // suffix tells whether the server was typed in ServidorManual or found on the network.
            if (_app.EsServidor)
                detalle = "Esta computadora guarda los datos y atiende a las terminales de la red local en el puerto " + red.PuertoTcp + ".";
            else if (_app.EsTerminal)
                detalle = "Conectada al servidor " + (_app.ServidorInfo ?? "(sin conexión)")
                    + (string.IsNullOrWhiteSpace(red.ServidorManual) ? ", detectado en la red." : ", indicado como " + red.ServidorManual + ".");
            else
                detalle = "Una sola computadora. La base de datos está aquí.";
            Body.Controls.Add(new Label { Text = detalle, Location = new Point(x, 72), Size = new Size(528, 40), Font = Theme.Fuente(10), ForeColor = Theme.Texto });
            Body.Controls.Add(new Label { Text = "Nombre de este equipo: " + _app.Equipo, Location = new Point(x, 116), AutoSize = true, ForeColor = Theme.TextoTenue });

            // The grid is filled once from Conexiones() while the form is built and is not
            // refreshed while it stays open.
            if (_app.EsServidor && _app.Servidor != null)
            {
                Body.Controls.Add(Theme.Etiqueta("Terminales conectadas", true, 10).Pos(x, 146));
                var grid = new DataGridView { Location = new Point(x, 170), Size = new Size(528, 160) };
                Theme.EstilizarGrid(grid);
                grid.Columns.Add("Nombre", "Terminal");
                grid.Columns.Add("IP", "IP");
                grid.Columns.Add("Actividad", "Última actividad");
                foreach (var t in _app.Servidor.Conexiones())
                    grid.Rows.Add(t.Nombre, t.IP, t.UltimaActividad.ToString("dd/MM/yyyy HH:mm:ss"));
                Body.Controls.Add(grid);
            }

            Body.Controls.Add(new Label
            {
                Text = "Un cambio de modo se guarda en este equipo y se aplica la próxima vez que abras el programa.",
                Location = new Point(x, 344), Size = new Size(528, 40), ForeColor = Theme.TextoTenue, Font = Theme.Fuente(9)
            });
        }

        private static string NombreModo(ModoRed modo)
        {
            // Any value other than Servidor or Terminal is shown as a standalone machine.
            switch (modo)
            {
                case ModoRed.Servidor: return "Servidor (caja principal)";
                case ModoRed.Terminal: return "Terminal (caja secundaria)";
                default: return "Equipo único";
            }
        }

        private void Cambiar()
        {
            // Se edita la configuración guardada, no la del equipo en marcha: este sigue en su
            // modo actual hasta que se vuelva a abrir el programa.
            using (var seleccion = new SeleccionModoForm(RedConfigStore.Cargar()))
            {
                // Cancelling the selection leaves this form open with nothing saved.
                if (seleccion.ShowDialog(this) != DialogResult.OK) return;
                // If saving throws, the message is shown and the form stays open so the user can
                // retry; the confirmation and the close only happen after a successful save.
                try { RedConfigStore.Guardar(seleccion.Resultado); }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "No se guardó la configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                MessageBox.Show(this, "Este equipo quedará como " + NombreModo(seleccion.Resultado.Modo)
                    + ".\n\nEl cambio se aplicará la próxima vez que abras el programa.", "Multicaja y red local",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // The caller gets OK only after a mode change was saved.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
