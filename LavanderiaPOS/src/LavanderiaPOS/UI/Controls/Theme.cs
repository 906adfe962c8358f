using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.UI.Forms;

namespace LavanderiaPOS.UI.Controls
{
    /// <summary>Colores, fuentes y controles básicos que comparten las pantallas del punto de venta.</summary>
    public static class Theme
    {
        public static readonly Color Primario = Color.FromArgb(0, 137, 123);
        public static readonly Color PrimarioOsc = Color.FromArgb(0, 105, 92);
        public static readonly Color Secundario = Color.FromArgb(120, 144, 156);
        public static readonly Color Verde = Color.FromArgb(67, 160, 71);
        public static readonly Color VerdeHover = Color.FromArgb(46, 125, 50);
        public static readonly Color Rojo = Color.FromArgb(229, 57, 53);
        public static readonly Color RojoHover = Color.FromArgb(198, 40, 40);
        public static readonly Color Fondo = Color.FromArgb(245, 247, 250);
        public static readonly Color Blanco = Color.White;
        public static readonly Color Texto = Color.FromArgb(38, 50, 56);
        public static readonly Color TextoTenue = Color.FromArgb(96, 125, 139);
        public static readonly Color Borde = Color.FromArgb(207, 216, 220);
        public static readonly Color FilaRetraso = Color.FromArgb(255, 235, 238);

        public static Font Fuente(float size = 9.5f, FontStyle style = FontStyle.Regular) => new Font("Segoe UI", size, style);

        public static Label Etiqueta(string texto, bool bold = false, float size = 10f) => new Label
        {
            Text = texto, AutoSize = true, ForeColor = Texto,
            Font = Fuente(size, bold ? FontStyle.Bold : FontStyle.Regular)
        };

        public static TextBox TextBox(int width) => new TextBox { Width = width, Font = Fuente(10f), BorderStyle = BorderStyle.FixedSingle };

        /// <summary>Franja de título en color primario, acoplada arriba del formulario.</summary>
        public static Panel Header(string titulo)
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Primario, Padding = new Padding(16, 0, 16, 0) };
            header.Controls.Add(new Label
            {
                Text = titulo, Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = Fuente(14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            });
            return header;
        }

        /// <summary>
        /// Deja la cuadrícula de solo lectura, con columnas que llenan el ancho y selección por fila.
        /// Quien necesita editar una columna vuelve a poner ReadOnly en false.
        /// </summary>
        public static void EstilizarGrid(DataGridView grid)
        {
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = Blanco;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Borde;
            grid.Font = Fuente(9.5f);
            grid.RowTemplate.Height = 30;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 34;
            grid.ColumnHeadersDefaultCellStyle.BackColor = PrimarioOsc;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = Fuente(9.5f, FontStyle.Bold);
            grid.DefaultCellStyle.ForeColor = Texto;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(178, 223, 219);
            grid.DefaultCellStyle.SelectionForeColor = Texto;
        }
    }

    public static class ExtensionesControl
    {
        /// <summary>Coloca el control en (x, y) y lo devuelve, para agregarlo en la misma línea.</summary>
        public static T Pos<T>(this T c, int x, int y) where T : Control
        {
            c.Location = new Point(x, y);
            return c;
        }
    }

    /// <summary>Colores y ajustes de las ventanas de acceso (recuperación, asistente inicial).</summary>
    public static class UiTheme
    {
        public static readonly Color Texto = Color.FromArgb(29, 33, 49);
        public static readonly Color TextoSuave = Color.FromArgb(79, 82, 105);
        public static readonly Color Peligro = Color.FromArgb(170, 34, 34);
        public static readonly Color Exito = Color.FromArgb(36, 100, 60);

        public static void EstiloBoton(Button b, Color fondo)
        {
            b.BackColor = fondo;
            b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
        }

        /// <summary>La misma regla que AppForm aplica a sus ventanas, para las que heredan de Form.</summary>
        public static void AjustarAlMonitor(Form form) => AppForm.AjustarAlMonitor(form, () => form.AutoScroll = true);
    }
}
