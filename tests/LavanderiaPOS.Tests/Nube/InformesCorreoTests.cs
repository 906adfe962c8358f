/*
 * This test covers email reports through the app's Informes service against the cloud fixture. The
 * address is verified with the code the fixture reads back, preferences are saved, and a test
 * email is sent. A register is then opened and closed so that Tick sends the cash cut. Email
 * bodies are read from the fixture's mailbox folder to check their contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    [Collection(ColeccionNube.Nombre)]
    public class InformesCorreoTests
    {
        private readonly ServidorNubeFixture nube;
        public InformesCorreoTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public async Task VerificaElCorreoGuardaPreferenciasEnviaUnaPruebaYElTickEnviaElCorteDeCaja()
        {
            const string correo = "informes@lavanderia.test";
            using (var e = new Equipo())
            {
                e.Entrar();
                var informes = e.App.Informes;
                var inicio = await informes.Begin("Lavandería Sol", "Centro", correo);
                // The confirmation saves preferences with cut reports turned off.
                await informes.Confirm(inicio.RequestId, nube.Codigo(correo), new EmailReportSettings { Cuts = false, Daily = true, Hour = 8 });

                // Con el corte activado en las preferencias, el cierre de caja de después queda para enviarse.
                informes.SaveChoices(new EmailReportSettings { Enabled = true, Cuts = true, Daily = true, Hour = 8 });
                Assert.True(informes.Settings().Cuts);

                await informes.Test();
                Assert.StartsWith("Informe de prueba — Lavandería Sol · Centro", UltimoCorreo(correo));

                e.App.CajaSrv.AbrirCaja(500, "");
                e.Orden(e.Cliente(), 120, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                // Sales are 120 in cash and 80 by transfer, so the total is 200. The register
                // closes with 620 counted, which is the 500 fund plus 120.
                e.Orden(e.Cliente(), 80, MetodoPago.Transferencia, Equipo.Renglon(e.Servicio("Planchado", 80), 1));
                e.App.CajaSrv.CerrarCaja(620, "");
                // Tick sends the pending cut, leaving exactly one entry in the history.
                await informes.Tick(DateTime.Now);

                var envio = Assert.Single(informes.History());
                Assert.Equal("corte", envio.Kind);
                Assert.Equal("enviado", envio.State);
                var texto = UltimoCorreo(correo);
                Assert.StartsWith("Corte de caja", texto);
                Assert.Contains("Tickets: 2   Ventas: $200.00", texto);
                Assert.Contains("Efectivo: $120.00   Tarjeta: $0.00   Transferencia: $80.00", texto);
            }
        }

        /// <summary>El cuerpo del correo más reciente del buzón del servidor para esa dirección.</summary>
        private string UltimoCorreo(string correo)
        {
            // The newest file is the last one by ordinal name order. The body starts after the
            // first blank line that ends the headers.
            var archivo = Directory.GetFiles(Path.Combine(nube.Datos, "buzon"), "*-" + correo + ".txt").OrderBy(f => f, StringComparer.Ordinal).Last();
            var texto = File.ReadAllText(archivo);
            return texto.Substring(texto.IndexOf("\n\n", StringComparison.Ordinal) + 2);
        }
    }
}
