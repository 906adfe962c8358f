/*
 * Feeds a scale driver text through an in-memory serial port and checks how it reads weights in
 * kilograms. Frames may arrive split across chunks, only stable frames yield a weight, and a port
 * set to grams is scaled to kilograms.
 */
using System;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Dispositivos
{
    public class BasculaTests
    {
        /// <summary>Un puerto serie que entrega lo que la prueba escribe, en los pedazos que llegan.</summary>
        private sealed class Puerto : IBasculaSerialTransport
        {
            /// <summary>
            /// Holds text received but not yet read. ReadExisting hands it over and empties it;
            /// Llega appends to it and then raises DatosDisponibles.
            /// </summary>
            private string _pendiente = "";
            public event EventHandler DatosDisponibles;
            public bool IsOpen { get; private set; }
            public string PortName { get; set; }
            public void Open() => IsOpen = true;
            public string ReadExisting() { var t = _pendiente; _pendiente = ""; return t; }
            public void Write(string texto) { }
            public void Llega(string texto) { _pendiente += texto; DatosDisponibles?.Invoke(this, EventArgs.Empty); }
            public void Dispose() => IsOpen = false;
        }

        [Fact]
        public void LasTramasDeLaBasculaSeLeenEnKilos()
        {
            var puerto = new Puerto();
            using (var bascula = new BasculaSerial((nombre, baud) => { puerto.PortName = nombre; return puerto; }, () => DateTime.UtcNow, _ => null))
            {
                bascula.Conectar("/dev/ttyUSB-bascula", 9600, "kg");
                Assert.Equal("/dev/ttyUSB-bascula", bascula.PuertoActual);
                // No frame has arrived yet, so there is no weight to read.
                Assert.False(bascula.TryLeerPeso(out _));

                // The first frame is split across two chunks, and the weight read comes from the
                // second complete frame, 2.35.
                puerto.Llega("ST,GS,+  3.1");
                puerto.Llega("25kg\r\nST,GS,+  2.350kg\r\n");
                Assert.True(bascula.TryLeerPeso(out var kg));
                Assert.Equal(2.35m, kg);
                Assert.Equal("Peso recibido correctamente.", bascula.EstadoLectura);

                // The US prefix marks the reading as unstable, so TryLeerPeso refuses it even
                // though a weight came in.
                puerto.Llega("US,GS,+  2.400kg\r\n");
                Assert.False(bascula.TryLeerPeso(out _));
                Assert.Equal("Peso inestable: espera a que la báscula se estabilice.", bascula.EstadoLectura);
            }

            using (var bascula = new BasculaSerial((nombre, baud) => puerto, () => DateTime.UtcNow, _ => null))
            {
                bascula.Conectar("/dev/ttyUSB-bascula", 9600, "g");
                // A frame of 4500 in grams, wrapped in start-of-text and end-of-text control
                // characters, gives 4.5 kg. PesoActual shows it without a TryLeerPeso call.
                puerto.Llega("\u0002  4500\u0003\r\n");
                Assert.Equal(4.5m, bascula.PesoActual);
            }
        }
    }
}
