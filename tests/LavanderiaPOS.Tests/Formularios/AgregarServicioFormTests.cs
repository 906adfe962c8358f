/*
 * Covers the two ways the weight of a per-kilo service is entered. With a scale settings path that
 * does not exist, the add-service form rejects an empty weight. It then accepts typed kilos and
 * builds the line as quantity times price, with no confirmed weighing. The second part feeds
 * readings through an in-memory serial port into the weighing viewer, which refuses an unstable
 * reading and takes a stable one.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;

namespace LavanderiaPOS.Tests.Formularios
{
    [Collection(ColeccionEquipo.Nombre)]
    public class AgregarServicioFormTests
    {
        /// <summary>Un puerto serie que entrega lo que la prueba escribe.</summary>
        private sealed class Puerto : IBasculaSerialTransport
        {
            /// <summary>
            /// Text written by the test and not yet read; ReadExisting hands it over and empties
            /// it, like a port buffer.
            /// </summary>
            private string _pendiente = "";
            public event EventHandler DatosDisponibles;
            public bool IsOpen { get; private set; }
            public string PortName => "/dev/ttyUSB-bascula";
            public void Open() => IsOpen = true;
            public string ReadExisting() { var t = _pendiente; _pendiente = ""; return t; }
            public void Write(string texto) { }
            /// <summary>
            /// Appends the text and raises DatosDisponibles, so the scale reads it as if it had
            /// just arrived on the line.
            /// </summary>
            public void Llega(string texto) { _pendiente += texto; DatosDisponibles?.Invoke(this, EventArgs.Empty); }
            public void Dispose() => IsOpen = false;
        }

        [Fact]
        public void LosKilosSeEscribenOSeTomanDeLaBascula()
        {
            var lavado = new Servicio { Id = 7, Nombre = "Lavado por kilo", Precio = 28m, Unidad = "kg" };
            // Sin báscula en este equipo: los kilos se escriben y la línea no lleva pesaje confirmado.
            using (var form = new AgregarServicioForm(lavado, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bascula.xml")))
            {
                Pantalla.Mostrar(form);
                Pantalla.Aceptar(form);
                Assert.Contains("Escribe los kilos o pésalos en la báscula.", Pantalla.Textos(form));
                Assert.Null(form.Resultado);

                Pantalla.Campo<TextBox>(form, "Peso en kilos").Text = "3.5";
                Pantalla.Aceptar(form);
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // 3.5 kg at 28 per kg gives an amount of 98.
                Assert.Equal((7, 3.5m, "kg", 28m, 98m), (form.Resultado.ServicioId, form.Resultado.Cantidad, form.Resultado.Unidad, form.Resultado.PrecioUnitario, form.Resultado.Importe));
                Assert.False(form.TienePesajeConfirmado);
            }

            // El visor de la báscula: solo un peso estable recibido se usa.
            var puerto = new Puerto();
            var config = new BasculaConfig { Habilitada = true, Puerto = "/dev/ttyUSB-bascula", Baud = 9600, Unidad = "kg", Perfil = BasculaSerial.PerfilContinuo };
            // The port factory ignores name and baud and returns the fake port; the clock is the
            // current UTC time.
            using (var bascula = new BasculaSerial((nombre, baud) => puerto, () => DateTime.UtcNow, _ => null))
            using (var visor = new PesajeRopaForm(config, lavado.Precio, bascula))
            {
                Pantalla.Mostrar(visor);
                Assert.True(puerto.IsOpen);
                // A reading marked US is not used: accepting shows the wait message and leaves the
                // dialog open.
                puerto.Llega("US,GS,+  2.400kg\r\n");
                Pantalla.Aceptar(visor);
                Assert.Contains("Espera a que la báscula marque un peso mayor que cero.", Pantalla.Textos(visor));
                Assert.Equal(DialogResult.None, visor.DialogResult);

                // A reading marked ST of 2.350 kg is taken and becomes the weight 2.35.
                puerto.Llega("ST,GS,+  2.350kg\r\n");
                Pantalla.Aceptar(visor);
                Assert.Equal(DialogResult.OK, visor.DialogResult);
                Assert.Equal(2.35m, visor.Peso);
            }
        }
    }
}
