/*
 * A first-run dialog that offers four setup paths as cards in a 2x2 grid. Each card's button
 * either sets one of the Recover, AddBranch or Connect flags or sets none (new business), then
 * closes with DialogResult.OK. The caller reads the result and the flags afterwards: OK with every
 * flag false means a new business. Salir, or Escape through CancelButton, closes without OK.
 * Controls are added with the fill grid first, so docking places the header on top, the footer at
 * the bottom and the grid in between.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Primera decisión de configuración: nuevo, recuperación o conexión de caja.</summary>
    public sealed class InstallationChoiceForm : Form
    {
        /// <summary>
        /// Set only by the card handlers, right before Finish. Each handler sets at most one flag
        /// and then closes, so at most one is true.
        /// </summary>
        public bool Recover { get; private set; }
        public bool Connect { get; private set; }
        public bool AddBranch { get; private set; }

        public InstallationChoiceForm()
        {
            Name = "ElegirUsoEquipo";
            Text = "Bienvenido a Mi Lavandería";
            Font = AccessStyle.Font(10);
            BackColor = Color.FromArgb(244, 247, 250);
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(620, 460);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;

            var header = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(24, 16, 24, 10), BackColor = Color.White };
            var logo = IntegratedLogo.Create(160, 60);
            logo.Dock = DockStyle.Right;
            header.Controls.Add(logo);
            var titles = new Panel { Dock = DockStyle.Fill };
            titles.Controls.Add(new Label { Text = "Configura este equipo", Dock = DockStyle.Top, Height = 36, Font = AccessStyle.Font(19, FontStyle.Bold), ForeColor = AccessStyle.Ink });
            titles.Controls.Add(new Label { Text = "Elige cómo vas a utilizarlo. Te guiaremos paso a paso.", Dock = DockStyle.Bottom, Height = 36, ForeColor = AccessStyle.Muted });
            header.Controls.Add(titles);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(22, 8, 22, 8), BackColor = Color.White };
            var exitButton = AccessStyle.Action("Salir");
            exitButton.Name = "SalirEleccionInicial";
            exitButton.Dock = DockStyle.Right;
            exitButton.Width = 100;
            exitButton.Click += (s, e) => Close();
            footer.Controls.Add(exitButton);
            // Making Salir the CancelButton lets Escape trigger it, closing the form without
            // setting OK.
            CancelButton = exitButton;
            footer.Controls.Add(new Label { Text = "Tus negocios y sucursales conservan sus datos separados.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AccessStyle.Muted });

            // Equal 50% rows and columns split the space evenly among the four cards as the window
            // resizes, down to MinimumSize.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // The new-business card sets no flag; the caller tells it apart by OK with all flags
            // false.
            Card(layout, 0, 0, "Un negocio nuevo", "Empezar con una base nueva. Los servicios en línea son opcionales.", "Configurar negocio", "ConfigurarNegocioInicial", () => Finish());
            Card(layout, 1, 0, "Otra sucursal de mi negocio", "Iniciar con datos propios y elegir tu negocio con la misma cuenta.", "Agregar sucursal", "AgregarSucursalInicial", () => { AddBranch = true; Finish(); });
            Card(layout, 0, 1, "Cambiar de computadora", "Elegir y recuperar un respaldo de la sucursal que ya utilizabas.", "Recuperar información", "RecuperarSucursalInicial", () => { Recover = true; Finish(); });
            Card(layout, 1, 1, "Otra caja de esta sucursal", "Conectar esta caja a la principal existente, dentro de la misma sucursal.", "Conectar otra caja", "ConectarCajaInicial", () => { Connect = true; Finish(); });

            // WinForms docks higher-index (later-added) controls first. The header is added last,
            // so it takes the top, then the footer takes the bottom, and the Fill grid gets the
            // remaining middle.
            Controls.Add(layout);
            Controls.Add(footer);
            Controls.Add(header);
            // Runs last, after the whole control tree is built.
            UiTheme.AjustarAlMonitor(this);
        }

        private void Finish()
        {
            // DialogResult must be set before Close so the ShowDialog caller receives OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds one bordered card with the title at the top, the action button at the bottom and
        /// the description filling the space between. The description is also the button's
        /// AccessibleDescription. The column and row place the card in the grid.
        /// </summary>
        private void Card(TableLayoutPanel parent, int column, int row, string title, string description, string action, string name, Action handler)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
            var button = AccessStyle.Action(action);
            button.Name = name;
            button.AccessibleDescription = description;
            button.Dock = DockStyle.Bottom;
            button.Height = 40;
            button.Click += (s, e) => handler();
            var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 32, Font = AccessStyle.Font(12, FontStyle.Bold), ForeColor = AccessStyle.Ink };
            var textLabel = new Label { Text = description, Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 6), ForeColor = AccessStyle.Muted };
            // The Fill label is added before the Bottom button and Top title so it is docked last
            // and takes only the space they leave.
            panel.Controls.Add(textLabel);
            panel.Controls.Add(button);
            panel.Controls.Add(titleLabel);
            parent.Controls.Add(panel, column, row);
        }
    }
}
