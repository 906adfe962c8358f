/*
 * Shows live readings from a serial scale: a 250 ms UI timer asks BasculaSerial for the current
 * weight and redraws weight, amount at the per-kilo price, status and the start/stop button.
 * Connecting runs when the form is first shown and again from the toggle button. A connection
 * error is kept in _errorConexion and shown instead of the reader's status while disconnected. On
 * close the timer is disposed, and the reader is disposed if this form created it or only
 * disconnected if the caller supplied it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Lectura en vivo de la báscula de este equipo. Muestra los kilos y, si la báscula envía una
    /// trama que no se acepta, el motivo. Con "Usar este peso" devuelve en Peso la lectura
    /// vigente. Si no se le da un lector, crea el suyo sobre el puerto configurado y lo libera al
    /// cerrar.
    /// </summary>
    public class PesajeRopaForm : ModalForm
    {
        private readonly BasculaConfig _config;
        private readonly decimal _precioKilo;
        private readonly BasculaSerial _bascula;
        /// <summary>
        /// True when no reader was passed in, so this form owns the BasculaSerial and disposes it
        /// on close; a caller's reader is only disconnected so it can be reused.
        /// </summary>
        private readonly bool _propia;
        private readonly Timer _reloj = new Timer { Interval = 250 };
        private Label _lblPeso, _lblImporte, _lblEstado, _lblAviso;
        private FlatActionButton _btnLectura;
        private string _errorConexion;

        /// <summary>Kilos confirmados con "Usar este peso".</summary>
        public decimal Peso { get; private set; }

        public PesajeRopaForm(BasculaConfig config, decimal precioKilo, BasculaSerial bascula) : base("Pesaje de ropa", 460, 380)
        {
            _config = config;
            _precioKilo = precioKilo;
            _propia = bascula == null;
            _bascula = bascula ?? new BasculaSerial();
            ConstruirCuerpo();

            BtnAceptar.Text = "Usar este peso";
            BtnAceptar.Click += (s, e) => UsarPeso();
            _reloj.Tick += (s, e) => Pintar();
            // The scale opens only once the window is visible, and the timer starts after that
            // first connection attempt.
            Shown += (s, e) => { Iniciar(); _reloj.Start(); };
            FormClosed += (s, e) =>
            {
                _reloj.Dispose();
                if (_propia) _bascula.Dispose(); else _bascula.Desconectar();
            };
        }

        private void ConstruirCuerpo()
        {
            int x = 16;
            Body.Controls.Add(new Label
            {
                Text = "Puerto " + _config.Puerto + "   ·   " + _config.Baud + " bps   ·   " + _config.Unidad,
                Location = new Point(x, 10), AutoSize = true, ForeColor = Theme.TextoTenue, Font = Theme.Fuente(9)
            });
            var caja = new Panel { Location = new Point(x, 36), Size = new Size(428, 100), BackColor = Theme.Fondo };
            _lblPeso = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Fuente(30, FontStyle.Bold), ForeColor = Theme.PrimarioOsc, AccessibleName = "Peso" };
            caja.Controls.Add(_lblPeso);
            Body.Controls.Add(caja);

            _lblImporte = Theme.Etiqueta("", true, 12).Pos(x, 146);
            _lblImporte.ForeColor = Theme.Verde;
            // The amount line is hidden when the price per kilo isn't positive, though Pintar
            // still fills its text.
            _lblImporte.Visible = _precioKilo > 0;
            Body.Controls.Add(_lblImporte);
            _lblEstado = new Label { Location = new Point(x, 176), Size = new Size(428, 40), ForeColor = Theme.Texto, AccessibleName = "Estado de la báscula" };
            Body.Controls.Add(_lblEstado);

            _btnLectura = new FlatActionButton { Size = new Size(180, 38), Location = new Point(x, 222) };
            // Toggles reading: stopping disconnects and starting retries the connection. Label and
            // colours are repainted at once instead of on the next tick.
            _btnLectura.Click += (s, e) => { if (_bascula.Conectada) _bascula.Desconectar(); else Iniciar(); Pintar(); };
            Body.Controls.Add(_btnLectura);
            _lblAviso = new Label { Location = new Point(x, 270), Size = new Size(428, 40), ForeColor = Theme.Rojo, Font = Theme.Fuente(9.5f, FontStyle.Bold) };
            Body.Controls.Add(_lblAviso);
            Pintar();
        }

        private void Iniciar()
        {
            try
            {
                _bascula.Conectar(_config.Puerto, _config.Baud, _config.Unidad, _config.Perfil);
                _errorConexion = null;
            }
            catch (Exception ex) { _errorConexion = "No se pudo abrir la báscula: " + ex.Message; }
            Pintar();
        }

        private void Pintar()
        {
            decimal kg;
            bool vigente = _bascula.TryLeerPeso(out kg);
            _lblPeso.Text = vigente ? kg.ToString("0.000") + " kg" : "-- kg";
            // The amount is rounded to cents with Math.Round's default midpoint rule. For example,
            // 3.456 kg at 25 per kilo gives 86.4, shown as "$86.40". Without a current reading the
            // amount is $0.00.
            _lblImporte.Text = "Importe  " + (vigente ? Math.Round(kg * _precioKilo, 2) : 0m).ToString("$0.00");
            bool conectada = _bascula.Conectada;
            // A connection error shows only while disconnected; a later successful Iniciar clears
            // it.
            _lblEstado.Text = conectada || _errorConexion == null ? _bascula.EstadoLectura : _errorConexion;
            _btnLectura.Text = conectada ? "Detener lectura" : "Iniciar lectura";
            _btnLectura.SetColores(conectada ? Theme.Secundario : Theme.Primario, conectada ? Color.FromArgb(96, 125, 139) : Theme.PrimarioOsc);
        }

        private void UsarPeso()
        {
            decimal kg;
            // Reads again instead of reusing the last painted value, so the weight returned is the
            // one current at the click. A missing or zero reading keeps the dialog open.
            if (!_bascula.TryLeerPeso(out kg) || kg <= 0)
            {
                _lblAviso.Text = "Espera a que la báscula marque un peso mayor que cero.";
                return;
            }
            Peso = kg;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
