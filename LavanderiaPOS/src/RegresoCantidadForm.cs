/*
 * Shows one grid row per shipped detail with its sent, returned and pending amounts, and lets the
 * user type only how much arrived now. When the user presses the register button, Guardar checks
 * every row and collects the rows with a positive amount into Resultado. It then closes the dialog
 * with OK. Each row carries its detail object in Tag, so validation reads the pending amount and
 * unit from the model rather than from the grid text. Callers should read Resultado only after
 * ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Diálogo para registrar de forma PARCIAL la entrada de una relación (maquila): por cada renglón,
    /// cuánto llegó hoy.
    /// </summary>
    public sealed class RegresoCantidadForm : AppForm
    {
        private readonly DataGridView _grid;

        /// <summary>
        /// Stays null until Guardar succeeds, and then holds only the rows whose typed amount is
        /// greater than zero.
        /// </summary>
        public List<RegresoMaquilaCantidad> Resultado { get; private set; }

        public RegresoCantidadForm(List<EnvioMaquilaDetalle> detalles)
        {
            Text = "Registrar entrada de maquila";
            Size = new Size(860, 520);
            MinimumSize = new Size(650, 400);
            StartPosition = FormStartPosition.CenterParent;
            Font = Theme.Fuente(9.5f);

            var help = new Label
            {
                Dock = DockStyle.Top,
                Height = 65,
                Padding = new Padding(12),
                Text = "Escribe únicamente la cantidad que llegó hoy en «Recibir ahora».\n" +
                       "Deja 0 en lo que todavía no regresa. Piezas enteras; kilos hasta tres decimales.",
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            // The grid itself must be editable so that the one editable column can be edited; the
            // loop below locks every other column.
            _grid.ReadOnly = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            foreach (var col in new[] { "Orden", "Prenda", "Unidad", "Enviadas", "Regresadas", "Pendientes", "Recibir ahora" })
            {
                int idx = _grid.Columns.Add(col, col);
                _grid.Columns[idx].ReadOnly = col != "Recibir ahora";
                _grid.Columns[idx].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            _grid.Columns["Prenda"].FillWeight = 180f;
            _grid.Columns["Recibir ahora"].DefaultCellStyle.BackColor = Color.LightYellow;
            foreach (var d in detalles)
            {
                // The editable cell starts as the text "0", so a row the user leaves alone passes
                // validation and is then skipped.
                int i = _grid.Rows.Add(d.OrdenFolio, d.Descripcion, UnidadServicio.Display(d.Unidad),
                    d.Cantidad, d.CantidadRegresada, d.CantidadPendiente, "0");
                // Guardar casts this Tag back to read Id, CantidadPendiente, CantidadRegresada and
                // Unidad.
                _grid.Rows[i].Tag = d;
            }

            var botones = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft,
            };
            var cancelar = new Button { Text = "Cancelar", Width = 110, Height = 38, DialogResult = DialogResult.Cancel };
            // This button has no DialogResult, so a failed validation keeps the dialog open;
            // Guardar sets OK and closes the dialog only on success.
            var guardar = new Button { Text = "Registrar entrada", Width = 160, Height = 38 };
            guardar.Click += (s, e) => Guardar();
            botones.Controls.Add(cancelar);
            botones.Controls.Add(guardar);

            // The Fill grid is added before the bottom and top docked controls so that it takes
            // only the space left between them.
            Controls.Add(_grid);
            Controls.Add(botones);
            Controls.Add(help);
            CancelButton = cancelar;
        }

        private void Guardar()
        {
            // Commits any cell still being edited so its typed value is validated; if the commit
            // fails, nothing is saved.
            if (!_grid.EndEdit()) return;
            var captura = new List<RegresoMaquilaCantidad>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var det = (EnvioMaquilaDetalle)row.Tag;
                // An empty or null cell becomes an empty string, which fails the parse below and
                // shows the message.
                var text = Convert.ToString(row.Cells["Recibir ahora"].Value).Trim();
                // The sign is allowed only so that "-1" parses and is then rejected by qty < 0.
                // Amounts above the pending amount are rejected. More than three decimals fail, so
                // 1.2345 rounds to 1.235 and differs. A fraction in a "pieza" row fails, so 2.5
                // truncates to 2 and differs.
                if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.CurrentCulture, out var qty) ||
                    qty < 0 || qty > det.CantidadPendiente || decimal.Round(qty, 3) != qty ||
                    (det.Unidad == "pieza" && qty != decimal.Truncate(qty)))
                {
                    MessageBox.Show(this, "Revise la cantidad de " + det.Descripcion + ". Pendiente: " +
                        det.CantidadPendiente.ToString("0.###") + " " + UnidadServicio.Display(det.Unidad) + ".",
                        "Cantidad inválida");
                    // Validation stops at the first bad row and puts the cursor back into its
                    // editable cell.
                    _grid.CurrentCell = row.Cells["Recibir ahora"];
                    _grid.BeginEdit(true);
                    return;
                }
                if (qty > 0)
                {
                    captura.Add(new RegresoMaquilaCantidad
                    {
                        DetalleId = det.Id,
                        Cantidad = qty,
                        RegresadaEsperada = det.CantidadRegresada,
                    });
                }
            }
            // If every row is zero, nothing is returned and the dialog stays open.
            if (captura.Count == 0)
            {
                MessageBox.Show(this, "Capture al menos una cantidad mayor que cero.");
                return;
            }
            Resultado = captura;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
