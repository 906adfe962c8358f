using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Services.Licensing;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Estado de la licencia, código de este equipo y activación con la clave. Desde la
    /// configuración solo informa; al iniciar se abre cuando el estado no permite usar el sistema,
    /// y al cerrarla sin activar el programa termina.
    /// </summary>
    public class ActivacionForm : ModalForm
    {
        private readonly LicenseService _licencia;
        private Label _lblTitulo, _lblMensaje, _lblDetalle, _lblResultado;
        private TextBox _txtCodigo, _txtClave;

        public ActivacionForm(LicenseService licencia, bool alInicio) : base("Licencia y activación", 560, 500)
        {
            _licencia = licencia;
            ConstruirCuerpo();
            MostrarEstado();

            BtnAceptar.Text = "Activar";
            BtnAceptar.Click += (s, e) => Activar();
            // At startup the cancel button reads Salir, because closing there without activating
            // ends the program; from the settings it only closes.
            BtnCancelar.Text = alInicio ? "Salir" : "Cerrar";
        }

        private void ConstruirCuerpo()
        {
            int x = 16;
            Body.Controls.Add(Theme.Etiqueta("Estado de la licencia", true, 11).Pos(x, 10));
            _lblTitulo = Theme.Etiqueta("", true, 15).Pos(x, 36);
            _lblMensaje = new Label { Location = new Point(x, 70), Size = new Size(528, 40), ForeColor = Theme.Texto, Font = Theme.Fuente(10) };
            _lblDetalle = new Label { Location = new Point(x, 112), Size = new Size(528, 22), ForeColor = Theme.TextoTenue, Font = Theme.Fuente(9) };
            Body.Controls.AddRange(new Control[] { _lblTitulo, _lblMensaje, _lblDetalle });

            Body.Controls.Add(Theme.Etiqueta("Código de este equipo", true, 10).Pos(x, 146));
            _txtCodigo = Theme.TextBox(390);
            _txtCodigo.Location = new Point(x, 170);
            _txtCodigo.ReadOnly = true;
            _txtCodigo.Font = Theme.Fuente(11, FontStyle.Bold);
            // The code of this computer is read once, when the form is built.
            _txtCodigo.Text = _licencia.CodigoEquipo();
            var copiar = new FlatActionButton { Text = "Copiar", Size = new Size(120, 30), Location = new Point(x + 408, 168) };
            copiar.Click += (s, e) =>
            {
                // Clipboard.SetText throws on empty text or when the clipboard is held elsewhere.
                // The error then shows in the result line, and the button keeps its text.
                try { Clipboard.SetText(_txtCodigo.Text); copiar.Text = "Copiado"; }
                catch (Exception ex) { Resultado(ex.Message, Theme.Rojo); }
            };
            Body.Controls.Add(_txtCodigo);
            Body.Controls.Add(copiar);
            Body.Controls.Add(new Label
            {
                Text = "Envía este código para recibir la clave de activación de este equipo.",
                Location = new Point(x, 204), AutoSize = true, ForeColor = Theme.TextoTenue, Font = Theme.Fuente(8.5f)
            });

            Body.Controls.Add(Theme.Etiqueta("Clave de activación", true, 10).Pos(x, 236));
            _txtClave = new TextBox { Location = new Point(x, 260), Size = new Size(528, 80), Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Fuente(10), AccessibleName = "Clave de activación" };
            Body.Controls.Add(_txtClave);
            _lblResultado = new Label { Location = new Point(x, 348), Size = new Size(528, 44), Font = Theme.Fuente(9.5f, FontStyle.Bold), AccessibleName = "Resultado de la activación" };
            Body.Controls.Add(_lblResultado);

            // Focus is set on Shown because a control cannot take focus before the form is
            // visible.
            Shown += (s, e) => _txtClave.Focus();
        }

        private void MostrarEstado()
        {
            var info = _licencia.Estado();
            switch (info.Estado)
            {
                case EstadoLicencia.Activa: _lblTitulo.Text = "Licencia activa"; _lblTitulo.ForeColor = Theme.Verde; break;
                case EstadoLicencia.Demo: _lblTitulo.Text = "Versión de prueba"; _lblTitulo.ForeColor = Theme.Primario; break;
                case EstadoLicencia.DemoVencida: _lblTitulo.Text = "Periodo de prueba terminado"; _lblTitulo.ForeColor = Theme.Rojo; break;
                case EstadoLicencia.Vencida: _lblTitulo.Text = "Licencia vencida"; _lblTitulo.ForeColor = Theme.Rojo; break;
                case EstadoLicencia.OtroEquipo: _lblTitulo.Text = "Licencia de otro equipo"; _lblTitulo.ForeColor = Theme.Rojo; break;
                // Any other state shows as not valid, in red.
                default: _lblTitulo.Text = "Licencia no válida"; _lblTitulo.ForeColor = Theme.Rojo; break;
            }
            _lblMensaje.Text = info.Mensaje;

            var d = info.Licencia;
            // Demo shows the remaining days even when license data exists. Other states show
            // license details only when there is license data; otherwise the line is empty.
            if (info.Estado == EstadoLicencia.Demo)
                _lblDetalle.Text = "Días de prueba restantes: " + info.DiasDemoRestantes;
            else if (d != null)
                _lblDetalle.Text = (string.IsNullOrWhiteSpace(d.Edicion) ? "" : "Edición " + d.Edicion + "   ·   ")
                    + (d.MaxCajas > 0 ? "Cajas: " + d.MaxCajas + "   ·   " : "")
                    + "Emitida el " + d.Emitida.ToString("dd/MM/yyyy");
            else
                _lblDetalle.Text = "";
        }

        private void Activar()
        {
            string mensaje;
            bool activada = _licencia.Activar(_txtClave.Text, out mensaje);
            // The state is redrawn after every attempt, failed or not, so the labels match what
            // Activar left.
            MostrarEstado();
            if (!activada)
            {
                Resultado(mensaje, Theme.Rojo);
                return;
            }
            // Only a successful activation closes the form, with OK after the notice; a failure
            // keeps it open and shows the reason.
            MessageBox.Show(this, mensaje, "Licencia y activación", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Resultado(string texto, Color color)
        {
            _lblResultado.Text = texto;
            _lblResultado.ForeColor = color;
        }
    }
}
