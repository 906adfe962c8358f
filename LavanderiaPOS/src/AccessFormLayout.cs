/*
 * Layout helpers for small access dialogs. Start turns a form into a fixed, centred dialog that
 * closes on Escape, adds a scrolling single-column table with a title and help text, and returns
 * that table. Callers then append fields, buttons, a status line, links and a show-password box,
 * each helper adding its controls as new rows at the bottom.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LavanderiaPOS.UI.Forms
{
    internal static class AccessFormLayout
    {
        public static TableLayoutPanel Start(Form form, string title, string help)
        {
            form.Text = title + " · Mi Lavandería";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false;
            form.ClientSize = new Size(520, 620);
            form.BackColor = Color.White;
            form.Font = new Font("Segoe UI", 10);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // With KeyPreview on, the form sees Escape before the focused control does, so Escape
            // closes the dialog from any field.
            form.KeyPreview = true;
            form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; form.Close(); } };
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(30, 24, 30, 24) };
            // Docked to the top and auto-sized, the table grows with its rows, and the outer panel
            // scrolls once they exceed the window.
            var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(panel); form.Controls.Add(scroll);
            Add(panel, new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(25,74,42), Margin = new Padding(0,0,0,12) });
            // A maximum width with zero height makes the auto-sized label wrap long text instead
            // of widening the dialog.
            Add(panel, new Label { Text = help, AutoSize = true, MaximumSize = new Size(448,0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0,0,0,18) });
            return panel;
        }
        /// <summary>
        /// Each call places the control in column 0 of row RowCount and then increments RowCount,
        /// so controls stack in call order. Anchoring both sides stretches them across the column.
        /// </summary>
        public static void Add(TableLayoutPanel p, Control control) { control.Anchor = AnchorStyles.Left | AnchorStyles.Right; p.Controls.Add(control, 0, p.RowCount++); }
        public static TextBox Field(TableLayoutPanel p, string label, string name, bool secret = false)
        {
            Add(p, new Label { Text = label, AutoSize = true, Margin = new Padding(0,7,0,5), ForeColor = UiTheme.Texto });
            var box = new TextBox { Name = name, AccessibleName = label, Font = new Font("Segoe UI",12), UseSystemPasswordChar = secret, Margin = new Padding(0,0,0,6), MaxLength = secret ? 256 : 254 };
            Add(p, box); return box;
        }
        public static Button Button(TableLayoutPanel p, string text, string name)
        {
            var b = new Button { Text = text, Name = name, AccessibleName = text, Height = 42, Margin = new Padding(0,12,0,4) };
            UiTheme.EstiloBoton(b, Color.FromArgb(36,100,60)); Add(p, b); return b;
        }
        public static Label Status(TableLayoutPanel p)
        {
            var l = new Label { Name = "EstadoRecuperacion", AutoSize = true, MaximumSize = new Size(448,0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0,12,0,6), AccessibleName = "Estado de la recuperación" };
            Add(p, l); return l;
        }
        public static LinkLabel Link(TableLayoutPanel p, string text)
        {
            var l = new LinkLabel { Text = text, AutoSize = true, LinkColor = Color.FromArgb(36,100,60), Margin = new Padding(0,12,0,5) };
            Add(p, l); return l;
        }
        public static void ShowPassword(TableLayoutPanel p, params TextBox[] boxes)
        {
            var show = new CheckBox { Text = "Mostrar contraseña", AutoSize = true, Margin = new Padding(0,8,0,0) };
            // One checkbox drives every box passed in: checking it unmasks them all, and
            // unchecking it masks them again.
            show.CheckedChanged += (_, __) => { foreach (var b in boxes) b.UseSystemPasswordChar = !show.Checked; };
            Add(p, show);
        }
    }
}
