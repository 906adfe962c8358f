using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.UI.Forms;

namespace LavanderiaPOS.UI.Controls
{
    /// <summary>
    /// Diálogo con cuerpo libre y pie con Aceptar y Cancelar. Aceptar no cierra por sí solo: cada
    /// formulario valida en su Click y pone DialogResult = OK al terminar. Cancelar cierra con Cancel.
    /// </summary>
    public class ModalForm : AppForm
    {
        /// <summary>Área de contenido; sus controles se colocan por coordenadas.</summary>
        protected Panel Body { get; }
        protected Button BtnAceptar { get; }
        protected Button BtnCancelar { get; }

        /// <summary>Ancho y alto son del área cliente; el alto incluye el pie de 64 px.</summary>
        protected ModalForm(string titulo, int ancho, int alto)
        {
            Text = titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(ancho, alto);
            BackColor = Theme.Blanco;
            Font = Theme.Fuente(9.5f);

            Body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Blanco };
            var pie = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10, 12, 10, 12), WrapContents = false
            };
            var cancelar = new FlatActionButton { Text = "Cancelar", Size = new Size(120, 40), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 6, 0) };
            cancelar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            var aceptar = new FlatActionButton { Text = "Aceptar", Size = new Size(160, 40), Margin = new Padding(6, 0, 6, 0) };
            aceptar.SetColores(Theme.Verde, Theme.VerdeHover);
            // De derecha a izquierda: Cancelar queda en la orilla y Aceptar a su izquierda.
            pie.Controls.Add(cancelar);
            pie.Controls.Add(aceptar);
            BtnAceptar = aceptar;
            BtnCancelar = cancelar;

            // El cuerpo se agrega primero para que el acoplado lo acomode al final y no tape el pie.
            Controls.Add(Body);
            Controls.Add(pie);
            AcceptButton = aceptar;
            CancelButton = cancelar;
        }
    }
}
