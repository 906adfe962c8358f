/*
 * Lists the expenses recorded between two chosen dates together with their total. The constructor
 * builds the layout and loads the current month up to today; "Filtrar" reloads with the chosen
 * dates, and "Nuevo gasto" opens an edit dialog and reloads only when it is accepted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Gastos del periodo.</summary>
    public class GastosForm : AppForm
    {
        private readonly AppServices _app;
        private DateTimePicker _desde, _hasta;
        private DataGridView _grid;
        private Label _lblTotal;

        public GastosForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Gastos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(820, 560);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            Panel hdr = Theme.Header("Gastos");
            Controls.Add(hdr);

            Panel filtro = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new System.Windows.Forms.Padding(10) };
            filtro.Controls.Add(Theme.Etiqueta("Del:", true, 9.5f).Pos(10, 16));
            // The start date defaults to the first day of the current month.
            _desde = Fecha(50, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
            filtro.Controls.Add(_desde);
            filtro.Controls.Add(Theme.Etiqueta("al:", true, 9.5f).Pos(200, 16));
            _hasta = Fecha(230, DateTime.Today);
            filtro.Controls.Add(_hasta);
            FlatActionButton buscar = new FlatActionButton { Text = "Filtrar", Size = new System.Drawing.Size(100, 28), Location = new Point(390, 11) };
            buscar.SetColores(Theme.Primario, Theme.PrimarioOsc);
            buscar.Click += (s, e) => Cargar();
            filtro.Controls.Add(buscar);
            Controls.Add(filtro);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("fecha", "Fecha");
            _grid.Columns.Add("categoria", "Categoría");
            _grid.Columns.Add("concepto", "Concepto");
            _grid.Columns.Add("monto", "Monto");
            _grid.Columns.Add("metodo", "Método");
            _grid.Columns.Add("usuario", "Usuario");
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(10), BackColor = Theme.Fondo };
            body.Controls.Add(_grid);
            Controls.Add(body);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(236, 239, 241), Padding = new System.Windows.Forms.Padding(10) };
            _lblTotal = new Label { Text = "Total: $0.00", Location = new Point(12, 18), AutoSize = true, Font = Theme.Fuente(13, FontStyle.Bold), ForeColor = Theme.Rojo };
            FlatActionButton nuevo = new FlatActionButton { Text = "Nuevo gasto", Size = new System.Drawing.Size(150, 44), Location = new Point(520, 8) };
            nuevo.SetColores(Theme.Verde, Theme.VerdeHover);
            nuevo.Click += (s, e) => Nuevo();
            FlatActionButton cerrar = new FlatActionButton { Text = "Cerrar", Size = new System.Drawing.Size(110, 44), Location = new Point(680, 8) };
            cerrar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            cerrar.Click += (s, e) => Close();
            footer.Controls.Add(_lblTotal);
            footer.Controls.Add(nuevo);
            footer.Controls.Add(cerrar);
            Controls.Add(footer);

            // Docking goes from the back of the z-order to the front. Sending `filtro` and then
            // `hdr` to the back puts the header at the very top, the filter bar under it and the
            // footer at the bottom, and leaves `body` to fill the rest.
            filtro.SendToBack();
            hdr.SendToBack();
        }

        private DateTimePicker Fecha(int x, DateTime val)
        { return new DateTimePicker { Location = new Point(x, 12), Width = 140, Format = DateTimePickerFormat.Short, Value = val, Font = Theme.Fuente(10) }; }

        private void Cargar()
        {
            _grid.Rows.Clear();
            // The end date is stretched to 23:59:59 of the chosen day, so expenses made during
            // that day are included; the times on the pickers are dropped.
            DateTime desde = _desde.Value.Date, hasta = _hasta.Value.Date.AddDays(1).AddSeconds(-1);
            decimal total = 0m;
            foreach (Core.Models.Gasto g in _app.GastoSrv.Listar(desde, hasta))
            {
                // The custom "$0.00" format has no thousands separator, so 1234.5 shows as
                // "$1234.50".
                _grid.Rows.Add(g.Fecha.ToString("dd/MM/yyyy HH:mm"), g.CategoriaNombre, g.Concepto, g.Monto.ToString("$0.00"), g.MetodoPago.Display(), g.UsuarioNombre);
                total += g.Monto;
            }
            // The total is summed from the same rows placed in the grid, so it always matches what
            // is listed.
            _lblTotal.Text = "Total: " + total.ToString("$0.00");
        }

        private void Nuevo()
        {
            // The list is reloaded only when the dialog returns OK.
            using (GastoEditForm dlg = new GastoEditForm(_app))
                if (dlg.ShowDialog(this) == DialogResult.OK) Cargar();
        }
    }
}
