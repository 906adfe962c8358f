using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.UI.Forms;
using LavanderiaPOS.UI.Transfers;

namespace LavanderiaPOS.UI.Controls
{
    /// <summary>
    /// Estilo lavanda de las pantallas de acceso, soporte y nube: una sola columna donde cada Add
    /// coloca el control en la fila siguiente (la misma regla de AccessFormLayout).
    /// </summary>
    public static class AccessStyle
    {
        public static readonly Color Soft = Color.FromArgb(242, 241, 249);
        public static readonly Color Accent = Color.FromArgb(88, 78, 145);
        public static readonly Color Ink = Color.FromArgb(29, 33, 49);
        public static readonly Color Muted = Color.FromArgb(79, 82, 105);

        public static Font Font(float size, FontStyle style = FontStyle.Regular) => Theme.Fuente(size, style);

        /// <summary>Texto de TransferUi en color Ink. Los tamaños que se usan son enteros.</summary>
        public static Label Copy(string text = "", float size = 10, bool bold = false)
        {
            var label = TransferUi.Copy(text, (int)size, bold);
            label.ForeColor = Ink;
            return label;
        }

        /// <summary>Botón lavanda como el de iniciar sesión; crece con su texto.</summary>
        public static FlatActionButton Action(string text)
        {
            var button = new FlatActionButton { Text = text, AccessibleName = text, AutoSize = true, Height = 44,
                Padding = new Padding(12, 0, 12, 0), Margin = new Padding(0, 6, 0, 10) };
            button.SetColores(Accent, Color.FromArgb(70, 60, 124));
            return button;
        }

        /// <summary>Columna que crece con sus filas; se coloca en un panel con scroll.</summary>
        public static TableLayoutPanel Stack()
        {
            var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(30, 24, 30, 24) };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return stack;
        }

        public static void Add(TableLayoutPanel stack, Control control) => AccessFormLayout.Add(stack, control);
    }

    /// <summary>Logo de Mi Lavandería incluido en la aplicación, escalado a su caja.</summary>
    public class IntegratedLogo : PictureBox
    {
        public IntegratedLogo()
        {
            SizeMode = PictureBoxSizeMode.Zoom;
        }

        /// <summary>El logo de CloudBackupForm, al tamaño pedido y sobre el fondo de su contenedor.</summary>
        public static IntegratedLogo Create(int ancho, int alto)
        {
            var logo = (IntegratedLogo)CloudBackupForm.CreateLogo();
            logo.Size = new Size(ancho, alto);
            logo.BackColor = Color.Transparent;
            return logo;
        }
    }
}
