/*
 * Shows a rendered ticket bitmap on a grey backdrop in a fixed-size dialog, with a Close button
 * below it. The constructor sizes the window from the image and from the working area of the
 * screen under the cursor. A ticket too tall to fit gets a scrolling panel. The form disposes the
 * bitmap when it closes, so the caller gives up ownership of it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Vista previa del ticket.</summary>
    public class TicketPreviewForm : AppForm
    {
        public TicketPreviewForm(Bitmap imagen)
        {
            Text = "Vista previa del ticket";
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(120, 130, 140); // fondo gris, simula ver el papel sobre el escritorio
            Font = Theme.Fuente(9.5f);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            const int margenP = 24;
            const int alturaBoton = 56;
            // The image gets 24 pixels of margin on each side plus 16 more, with a minimum width
            // of 360. For a 576-pixel image: 576 + 48 + 16 = 640.
            int anchoForma = Math.Max(360, imagen.Width + margenP * 2 + 16);

            // El ticket debe caber en pantalla; si es muy largo se deja scroll y se ajusta el alto inicial
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // This is the height left after the margins, the button strip and 60 pixels of slack.
            // Example: a 900-pixel working area leaves 900 - 164 = 736, so a 1200-pixel ticket
            // shows 736 pixels and scrolls. The floor is 280 unless the image itself is shorter.
            int altoDisponible = area.Height - (margenP * 2 + alturaBoton + 60);
            int altoLienzo = Math.Min(imagen.Height, Math.Max(280, altoDisponible));
            ClientSize = new Size(anchoForma, altoLienzo + margenP * 2 + alturaBoton);

            var panel = new Panel
            {
                Location = new Point(margenP, margenP),
                Size = new Size(ClientSize.Width - margenP * 2, altoLienzo),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                BackColor = Color.FromArgb(120, 130, 140)
            };
            var pic = new PictureBox
            {
                Image = imagen,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(0, 0),
                BackColor = Color.White
            };
            panel.Controls.Add(pic);
            Controls.Add(panel);

            var btnCerrar = new FlatActionButton { Text = "Cerrar", Size = new Size(140, 44) };
            btnCerrar.Location = new Point(ClientSize.Width - btnCerrar.Width - margenP, ClientSize.Height - btnCerrar.Height - 8);
            btnCerrar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCerrar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            btnCerrar.Click += (s, e) => Close();
            Controls.Add(btnCerrar);

            FormClosed += (s, e) =>
            {
                // El Bitmap se libera aquí
                try { pic.Image = null; imagen.Dispose(); } catch { }
            };
        }
    }
}
