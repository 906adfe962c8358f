/*
 * A modal dialog that records one new expense: the user picks a category, types a concept, amount
 * and notes, and chooses a payment method. On accept, Registrar checks the inputs, builds a Gasto,
 * hands it to the expense service and closes with OK. ItemCombo links each category's numeric id
 * to its visible name, so the selected combo entry can be turned back into an id when the model is
 * built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    public class GastoEditForm : ModalForm
    {
        private readonly AppServices _app;

        private ComboBox _cboCategoria;
        private ComboBox _cboMetodo;
        private TextBox _txtConcepto;
        private TextBox _txtMonto;
        private TextBox _txtObs;

        public GastoEditForm(AppServices app) : base("Nuevo gasto", 440, 400)
        {
            _app = app;

            // Running vertical offset. Each field row adds 58, with the label at y and its input
            // 22 pixels below. For example, the Concepto label sits at 66 and its box at 88.
            int y = 8;
            Body.Controls.Add(Theme.Etiqueta("Categoría", true, 9.5f).Pos(16, y));
            _cboCategoria = new ComboBox { Location = new Point(16, y + 22), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10f) };
            foreach (var c in _app.GastoSrv.Categorias())
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
            // Preselects the first category only when the service returned any. With none,
            // SelectedItem stays null and the `as` cast saves CategoriaGastoId as null.
            if (_cboCategoria.Items.Count > 0) _cboCategoria.SelectedIndex = 0;
            Body.Controls.Add(_cboCategoria);

            y += 58;
            Body.Controls.Add(Theme.Etiqueta("Concepto", true, 9.5f).Pos(16, y));
            _txtConcepto = Theme.TextBox(390);
            _txtConcepto.Location = new Point(16, y + 22);
            Body.Controls.Add(_txtConcepto);

            y += 58;
            Body.Controls.Add(Theme.Etiqueta("Monto", true, 9.5f).Pos(16, y));
            _txtMonto = Theme.TextBox(140);
            _txtMonto.Location = new Point(16, y + 22);
            _txtMonto.TextAlign = HorizontalAlignment.Right;
            _txtMonto.Text = "0.00";
            _txtMonto.Font = Theme.Fuente(12f, FontStyle.Bold);
            Body.Controls.Add(_txtMonto);

            // Método shares the Monto row at x=220, so y is not advanced here.
            Body.Controls.Add(Theme.Etiqueta("Método", true, 9.5f).Pos(220, y));
            _cboMetodo = new ComboBox { Location = new Point(220, y + 22), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10f) };
            _cboMetodo.Items.AddRange(new object[] { "Efectivo", "Tarjeta" });
            // The item order matters: Registrar maps index 1 to Tarjeta and any other index to
            // Efectivo.
            _cboMetodo.SelectedIndex = 0;
            Body.Controls.Add(_cboMetodo);

            y += 58;
            Body.Controls.Add(Theme.Etiqueta("Observaciones", true, 9.5f).Pos(16, y));
            _txtObs = Theme.TextBox(390);
            _txtObs.Location = new Point(16, y + 22);
            Body.Controls.Add(_txtObs);

            BtnAceptar.Text = "Registrar";
            BtnAceptar.Click += (s, e) => Registrar();
        }

        private void Registrar()
        {
            if (string.IsNullOrWhiteSpace(_txtConcepto.Text)) { MessageBox.Show("Capture el concepto."); return; }
            // Strips "$" and surrounding spaces before parsing, so "$ 150.00" becomes 150.00.
            // Unparsable, zero or negative amounts are rejected and the dialog stays open. Parsing
            // follows the current culture.
            if (!decimal.TryParse(_txtMonto.Text.Replace("$", "").Trim(), out var monto) || monto <= 0)
            {
                MessageBox.Show("Monto inválido.");
                return;
            }
            try
            {
                // DialogResult is set to OK only after the service call returns. If it throws, the
                // message is shown and the dialog stays open with the inputs intact.
                var g = new Gasto
                {
                    CategoriaGastoId = (_cboCategoria.SelectedItem as ItemCombo)?.Id,
                    Concepto = _txtConcepto.Text.Trim(),
                    Monto = monto,
                    MetodoPago = _cboMetodo.SelectedIndex == 1 ? MetodoPago.Tarjeta : MetodoPago.Efectivo,
                    Observaciones = _txtObs.Text.Trim()
                };
                _app.GastoSrv.Registrar(g);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }

    /// <summary>Elemento de combo con id numérico y texto visible.</summary>
    public class ItemCombo
    {
        public int Id { get; }
        public string Texto { get; }
        public ItemCombo(int id, string texto) { Id = id; Texto = texto; }
        /// <summary>
        /// The ComboBox shows ToString, so returning Texto makes the list display names instead of
        /// the type name.
        /// </summary>
        public override string ToString() => Texto;
    }
}
