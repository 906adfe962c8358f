/*
 * Collects the starting cash fund and optional notes for opening the register, and passes them to
 * CajaSrv.AbrirCaja when the Abrir button is clicked. On success the dialog closes with OK. If the
 * amount is invalid or the service throws, a message is shown and the dialog stays open so the
 * cashier can correct the input.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Apertura de caja: el cajero declara el efectivo con el que comienza.</summary>
    public class AperturaCajaForm : ModalForm
    {
        readonly AppServices _app;

        TextBox _txtFondo, _txtObs;

        public AperturaCajaForm(AppServices app) : base("Apertura de caja", 460, 360)
        {
            _app = app;
            ConstruirCuerpo();

            BtnAceptar.Text = "Abrir caja";
            BtnAceptar.Click += (s, e) => Abrir();
        }

        void ConstruirCuerpo()
        {
            int pad = 16;

            Body.Controls.Add(Theme.Etiqueta("Fondo inicial en efectivo", true, 11).Pos(pad, 10));
            Body.Controls.Add(new Label
            {
                Text = "Con cuánto dinero empieza la caja hoy.",
                Location = new Point(pad, 34),
                AutoSize = true,
                ForeColor = Theme.TextoTenue,
                Font = Theme.Fuente(8.5f)
            });

            _txtFondo = Theme.TextBox(220);
            _txtFondo.Location = new Point(pad, 56);
            // Starts as "0.00". The Shown handler selects the whole text, so the first keystroke
            // replaces the default.
            _txtFondo.Text = "0.00";
            _txtFondo.TextAlign = HorizontalAlignment.Right;
            _txtFondo.Font = Theme.Fuente(18, FontStyle.Bold);

            Body.Controls.Add(Theme.Etiqueta("Observaciones (opcional)", true, 10).Pos(pad, 110));
            _txtObs = new TextBox { Location = new Point(pad, 134), Size = new Size(424, 96), Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Fuente(10) };

            Body.Controls.Add(_txtFondo);
            Body.Controls.Add(_txtObs);

            Shown += (s, e) => { _txtFondo.Focus(); _txtFondo.SelectAll(); };
        }

        void Abrir()
        {
            // A "$" sign and surrounding spaces are stripped, and the rest is parsed in the
            // current culture. For example, "$ 150.50" becomes 150.50. Zero is accepted, but
            // negative or unparsable text is rejected.
            if (!decimal.TryParse(_txtFondo.Text.Replace("$", "").Trim(), out decimal fondo) || fondo < 0)
            {
                MessageBox.Show("Ingrese un fondo inicial válido.");
                return;
            }

            try
            {
                _app.CajaSrv.AbrirCaja(fondo, _txtObs.Text.Trim());
                // OK is set only after AbrirCaja has returned without throwing.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The service's exception text is shown as the reason, and the form stays open so
                // the cashier can retry.
                MessageBox.Show(ex.Message, "No se pudo abrir la caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
