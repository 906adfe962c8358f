/*
 * Pedir builds the dialog, shows it modally and disposes it. It returns Valor only when Aceptar
 * has validated the text and closed with OK; any other way of closing yields null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Pide un número (cantidad o costo) en la recepción compartida. Las reglas de cada partida
    /// las revisa la recepción al registrarla.
    /// </summary>
    public class NumeroRecepcionForm : ModalForm
    {
        private readonly TextBox _txtValor;
        private readonly Label _lblAviso;

        public decimal Valor { get; private set; }

        /// <summary>El número escrito, o null si se canceló.</summary>
        public static decimal? Pedir(IWin32Window owner, string titulo, string etiqueta, decimal actual)
        {
            using (var form = new NumeroRecepcionForm(titulo, etiqueta, actual))
                return form.ShowDialog(owner) == DialogResult.OK ? form.Valor : (decimal?)null;
        }

        private NumeroRecepcionForm(string titulo, string etiqueta, decimal actual) : base(titulo, 400, 200)
        {
            Body.Controls.Add(Theme.Etiqueta(etiqueta, true, 10).Pos(16, 12));
            _txtValor = Theme.TextBox(200);
            _txtValor.Location = new Point(16, 38);
            _txtValor.TextAlign = HorizontalAlignment.Right;
            _txtValor.Font = Theme.Fuente(16, FontStyle.Bold);
            // Shows up to six decimals without trailing zeros, so 12.50 becomes "12.5" and 3
            // becomes "3". This formatting and the later TryParse both use the current culture.
            _txtValor.Text = actual.ToString("0.######");
            _txtValor.AccessibleName = etiqueta;
            Body.Controls.Add(_txtValor);
            _lblAviso = new Label { Location = new Point(16, 84), Size = new Size(368, 40), ForeColor = Theme.Rojo, Font = Theme.Fuente(9.5f, FontStyle.Bold) };
            Body.Controls.Add(_lblAviso);

            BtnAceptar.Click += (s, e) => Aceptar();
            // Focus and select-all wait for Shown, when the text box can take focus, so typing
            // replaces the current value at once.
            Shown += (s, e) => { _txtValor.Focus(); _txtValor.SelectAll(); };
        }

        private void Aceptar()
        {
            decimal valor;
            // A dollar sign and surrounding spaces are stripped first, so "$ 45.5" parses as 45.5
            // in a culture with a point decimal separator. Zero is accepted; negatives and
            // unparsable text keep the dialog open with the warning.
            if (!decimal.TryParse(_txtValor.Text.Replace("$", "").Trim(), out valor) || valor < 0)
            {
                _lblAviso.Text = "Escribe un número igual o mayor que cero.";
                _txtValor.Focus();
                _txtValor.SelectAll();
                return;
            }
            Valor = valor;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
