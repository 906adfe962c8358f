/*
 * Lets the user choose how this computer runs (single machine, server or terminal) and hands the
 * choice back as a RedConfig in Resultado once the dialog closes with OK. The constructor seeds
 * Resultado from the config passed in, or a new one, and ConstruirUI prefills the name and
 * manual-server boxes from it. Each option is a clickable panel built by AgregarOpcion. A click on
 * the panel or either of its labels calls Confirmar, which writes mode, name and server into
 * Resultado and closes the dialog. The Terminal option needs two clicks, because the first one
 * only reveals the server field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services.Red;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Pantalla inicial: el dueño elige el modo de operación (PC única / Servidor / Terminal).</summary>
    public class SeleccionModoForm : AppForm
    {
        /// <summary>Resultado de la elección, accesible tras DialogResult.OK.</summary>
        public RedConfig Resultado { get; private set; }

        /// <summary>
        /// These are fields because the option click handlers and Confirmar read them after
        /// ConstruirUI has returned.
        /// </summary>
        private TextBox _txtNombre;
        private TextBox _txtServidor;
        private Label _lblServidor;

        /// <summary>
        /// When a config is passed in, Resultado is that same object, so Confirmar writes into the
        /// caller's instance rather than into a copy.
        /// </summary>
        public SeleccionModoForm(RedConfig actual = null)
        {
            Resultado = actual ?? new RedConfig();
            ConstruirUI();
        }

        private void ConstruirUI()
        {
            Text = "Configuración de equipo — Lavandería POS";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(600, 470);
            BackColor = Theme.Blanco;
            Font = Theme.Fuente(9.5f);

            var pHeader = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Theme.Primario };
            pHeader.Controls.Add(new Label
            {
                Text = "  ¿Cómo se usará este equipo?",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = Theme.Fuente(16, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            Controls.Add(pHeader);

            // Nombre del equipo
            Controls.Add(Theme.Etiqueta("Nombre de este equipo", true).Pos(30, 96));
            _txtNombre = Theme.TextBox(260);
            _txtNombre.Location = new Point(30, 120);
            _txtNombre.Text = Resultado.EquipoNombre;
            Controls.Add(_txtNombre);

            // The y values 160, 250 and 340 stack the 78-pixel-high cards with a 12-pixel gap,
            // since 160 + 78 + 12 = 250.
            Controls.Add(AgregarOpcion("Equipo único", "Una sola computadora. La base de datos está aquí. (Recomendado si no usará red.)", Theme.Verde, 160, ModoRed.UnicoEquipo));
            Controls.Add(AgregarOpcion("Servidor (caja principal)", "Esta computadora guarda los datos y atiende a las terminales en la red local.", Theme.Primario, 250, ModoRed.Servidor));
            Controls.Add(AgregarOpcion("Terminal (caja secundaria)", "Se conecta automáticamente al servidor de la red. No guarda datos localmente.", Theme.Secundario, 340, ModoRed.Terminal));

            // Campo opcional para IP del servidor si está en Terminal
            _lblServidor = Theme.Etiqueta("Servidor (opcional, se detecta solo):", false, 8.5f);
            // The label and box start hidden and lie over the right side of the Terminal card,
            // which spans y 340 to 418.
            _lblServidor.Location = new Point(310, 345); _lblServidor.Visible = false;
            _txtServidor = Theme.TextBox(220);
            _txtServidor.Location = new Point(310, 368); _txtServidor.Visible = false;
            _txtServidor.Text = Resultado.ServidorManual;
            Controls.Add(_lblServidor); Controls.Add(_txtServidor);
            // Added after the Terminal panel they overlap, so they are brought in front of it.
            _lblServidor.BringToFront(); _txtServidor.BringToFront();

            pHeader.SendToBack();
        }

        /// <summary>
        /// Builds one option card at height y and returns it for the caller to add. A click
        /// anywhere on the card selects modo.
        /// </summary>
        private Panel AgregarOpcion(string titulo, string desc, Color color, int y, ModoRed modo)
        {
            var p = new Panel
            {
                Location = new Point(30, y),
                Size = new Size(540, 78),
                BackColor = Color.FromArgb(248, 250, 252),
                Cursor = Cursors.Hand
            };
            // The 1-pixel border and the 6-pixel strip in the option's colour along the left edge
            // are drawn on every Paint.
            p.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Borde)) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                using (var bar = new SolidBrush(color)) e.Graphics.FillRectangle(bar, 0, 0, 6, p.Height);
            };

            var lt = new Label { Text = titulo, Location = new Point(18, 12), AutoSize = true, Font = Theme.Fuente(12.5f, FontStyle.Bold), ForeColor = color };
            var ld = new Label { Text = desc, Location = new Point(18, 40), Size = new Size(500, 32), Font = Theme.Fuente(9), ForeColor = Theme.TextoTenue };
            p.Controls.Add(lt); p.Controls.Add(ld);

            // One handler is shared by the panel and both labels, because a click on a child label
            // does not reach the panel.
            EventHandler click = (s, e) =>
            {
                // The server box's visibility acts as the "already clicked once" flag, so a second
                // Terminal click goes on to Confirmar.
                if (modo == ModoRed.Terminal && !_txtServidor.Visible)
                {
                    // Primer clic en Terminal muestra el campo para que aparezca la ayuda de IP, pero igual se puede confirmar
                    _lblServidor.Visible = true;
                    _txtServidor.Visible = true;
                    return;
                }
                Confirmar(modo);
            };
            p.Click += click; lt.Click += click; ld.Click += click;
            return p;
        }

        private void Confirmar(ModoRed modo)
        {
            Resultado.Modo = modo;
            // A blank or whitespace-only name falls back to Environment.MachineName. Any other
            // name is stored trimmed.
            Resultado.EquipoNombre = string.IsNullOrWhiteSpace(_txtNombre.Text) ? Environment.MachineName : _txtNombre.Text.Trim();
            // ServidorManual is kept only for Terminal. Any other mode clears it to null, and an
            // empty box stores an empty string, not null.
            Resultado.ServidorManual = (modo == ModoRed.Terminal && _txtServidor.Visible) ? _txtServidor.Text.Trim() : null;
            // An OK result is what tells the caller that Resultado holds a confirmed choice.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
