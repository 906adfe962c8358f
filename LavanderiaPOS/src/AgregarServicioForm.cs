using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Agrega un servicio o producto del catálogo a la cuenta: cantidad, o kilos para lo que se
    /// cobra por kilo. Con la báscula habilitada en este equipo los kilos se pueden tomar de ella;
    /// la captura manual sigue disponible. La ruta de la configuración de la báscula es opcional.
    /// </summary>
    public class AgregarServicioForm : ModalForm
    {
        private readonly Servicio _servicio;
        private readonly BasculaConfig _bascula;
        private TextBox _txtCantidad, _txtColor, _txtObs;
        private Label _lblPesaje, _lblImporte, _lblAviso;
        /// <summary>Último peso confirmado en la báscula; null si los kilos se capturaron a mano.</summary>
        private decimal? _pesoBascula;

        /// <summary>La línea de la cuenta, tras DialogResult.OK.</summary>
        public OrdenDetalle Resultado { get; private set; }

        /// <summary>
        /// True cuando la cantidad es el peso leído y confirmado en la báscula (y no se cambió a mano).
        /// </summary>
        public bool TienePesajeConfirmado { get; private set; }

        /// <summary>
        /// Only "kg" counts as per kilo; "pieza" and any other unit are counted by quantity.
        /// </summary>
        private bool PorKilo => _servicio.Unidad == "kg";

        public AgregarServicioForm(Servicio servicio, string rutaBascula) : base("Agregar a la cuenta", 460, 420)
        {
            _servicio = servicio;
            if (PorKilo)
            {
                // The scale configuration is read only for per-kilo services. A disabled scale
                // leaves _bascula null, so no weigh button is shown.
                var config = BasculaConfigStore.Cargar(rutaBascula);
                if (config.Habilitada) _bascula = config;
            }
            ConstruirCuerpo();

            BtnAceptar.Text = "Agregar";
            BtnAceptar.Click += (s, e) => Agregar();
        }

        private void ConstruirCuerpo()
        {
            int x = 16;
            Body.Controls.Add(new Label { Text = _servicio.Nombre, Location = new Point(x, 8), Size = new Size(428, 26), AutoEllipsis = true, Font = Theme.Fuente(13, FontStyle.Bold), ForeColor = Theme.PrimarioOsc });
            Body.Controls.Add(new Label
            {
                Text = _servicio.Precio.ToString("$0.00") + (PorKilo ? " por kilo" : _servicio.Unidad == "pieza" ? " por pieza" : ""),
                Location = new Point(x, 36), AutoSize = true, ForeColor = Theme.TextoTenue
            });

            Body.Controls.Add(Theme.Etiqueta(PorKilo ? "Peso en kilos" : "Cantidad", true, 10).Pos(x, 66));
            _txtCantidad = Theme.TextBox(160);
            _txtCantidad.Location = new Point(x, 90);
            _txtCantidad.TextAlign = HorizontalAlignment.Right;
            _txtCantidad.Font = Theme.Fuente(16, FontStyle.Bold);
            // A per-kilo service starts empty so the weight must be typed or weighed; other units
            // start at 1.
            _txtCantidad.Text = PorKilo ? "" : "1";
            _txtCantidad.AccessibleName = PorKilo ? "Peso en kilos" : "Cantidad";
            _txtCantidad.TextChanged += (s, e) => PintarImporte();
            Body.Controls.Add(_txtCantidad);
            if (_bascula != null)
            {
                var pesar = new FlatActionButton { Text = "Pesar en báscula", Size = new Size(190, 38), Location = new Point(x + 176, 90) };
                pesar.Click += (s, e) => Pesar();
                Body.Controls.Add(pesar);
            }
            _lblPesaje = new Label { Location = new Point(x, 134), AutoSize = true, ForeColor = Theme.TextoTenue, Font = Theme.Fuente(8.5f) };
            Body.Controls.Add(_lblPesaje);

            Body.Controls.Add(Theme.Etiqueta("Color (opcional)", true, 9.5f).Pos(x, 160));
            _txtColor = Theme.TextBox(200);
            _txtColor.Location = new Point(x, 182);
            Body.Controls.Add(_txtColor);
            Body.Controls.Add(Theme.Etiqueta("Observación (opcional)", true, 9.5f).Pos(x, 216));
            _txtObs = Theme.TextBox(428);
            _txtObs.Location = new Point(x, 238);
            Body.Controls.Add(_txtObs);

            _lblImporte = Theme.Etiqueta("", true, 14).Pos(x, 276);
            _lblImporte.ForeColor = Theme.Verde;
            Body.Controls.Add(_lblImporte);
            _lblAviso = new Label { Location = new Point(x, 310), Size = new Size(428, 40), ForeColor = Theme.Rojo, Font = Theme.Fuente(9.5f, FontStyle.Bold) };
            Body.Controls.Add(_lblAviso);
            PintarImporte();

            Shown += (s, e) => { _txtCantidad.Focus(); _txtCantidad.SelectAll(); };
        }

        private void Pesar()
        {
            using (var visor = new PesajeRopaForm(_bascula, _servicio.Precio, null))
            {
                if (visor.ShowDialog(this) != DialogResult.OK) return;
                // The weight is stored before the text changes, because TextChanged repaints and
                // compares against it.
                _pesoBascula = visor.Peso;
                // Shows up to three decimals; for example, 2.500 reads as 2.5.
                _txtCantidad.Text = visor.Peso.ToString("0.###");
            }
        }

        private void PintarImporte()
        {
            decimal cantidad;
            // Text that does not parse counts as 0, and a negative is clamped to 0, so the preview
            // never drops below $0.00. Example: 3.333 kg at 18.00 gives 59.994, shown as $59.99.
            decimal.TryParse(_txtCantidad.Text.Trim(), out cantidad);
            _lblImporte.Text = "Importe  " + Math.Round(Math.Max(0, cantidad) * _servicio.Precio, 2).ToString("$0.00");
            // Compared by value, so typing 2.500 after weighing 2.5 still counts as weighed; any
            // other amount clears the note.
            _lblPesaje.Text = _pesoBascula.HasValue && cantidad == _pesoBascula.Value ? "Peso tomado de la báscula." : "";
        }

        private void Agregar()
        {
            decimal cantidad;
            // Non-numbers, zero and negatives are refused before a line is built.
            if (!decimal.TryParse(_txtCantidad.Text.Trim(), out cantidad) || cantidad <= 0)
            {
                _lblAviso.Text = PorKilo ? "Escribe los kilos o pésalos en la báscula." : "Escribe una cantidad mayor que cero.";
                _txtCantidad.Focus();
                return;
            }
            // A weight changed by hand after weighing is no longer confirmed.
            TienePesajeConfirmado = _pesoBascula.HasValue && cantidad == _pesoBascula.Value;
            // Importe is rounded to cents like the preview, so the line matches what was shown. A
            // blank color or note is stored as null, otherwise trimmed.
            Resultado = new OrdenDetalle
            {
                ServicioId = _servicio.Id,
                Descripcion = _servicio.Nombre,
                Cantidad = cantidad,
                Unidad = _servicio.Unidad,
                PrecioUnitario = _servicio.Precio,
                Importe = Math.Round(cantidad * _servicio.Precio, 2),
                Color = string.IsNullOrWhiteSpace(_txtColor.Text) ? null : _txtColor.Text.Trim(),
                Observacion = string.IsNullOrWhiteSpace(_txtObs.Text) ? null : _txtObs.Text.Trim(),
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
