/*
 * Checks licensing and the client/server link between two `AppServices`. The licence test adapts
 * its expectations to whether the machine already holds demo state outside the test folder. It
 * then confirms that forged keys are rejected without changing that state. The network tests run a
 * real server `Equipo` and a terminal on a loopback port. Dates and amounts written through the
 * terminal are checked to read back identically on the server. A request is checked not to be
 * resent when the connection drops before a reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Licensing;
using LavanderiaPOS.Services.Red;
using Microsoft.Win32;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    [Collection(ColeccionEquipo.Nombre)]
    public class LicenciaYRedTests
    {
        [Fact]
        public void EnUnEquipoNuevoEsDemoConSusDiasYNoAceptaUnaClaveInventada()
        {
            using (var e = new Equipo())
            {
                // LocalApplicationData es del equipo de prueba; las copias del Registro (HKCU) y de
                // CommonApplicationData son de la máquina y Mono no deja moverlas dentro del proceso.
                bool nuevo;
                // The machine counts as new only if neither the registry value nor the common data
                // file exists. Only then can the exact demo day count be asserted.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\LavanderiaPOS"))
                    nuevo = k?.GetValue("Est") == null && !File.Exists(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LavanderiaPOS", "estado.dat"));
                var licencia = new LicenseService();
                var estado = licencia.Estado();
                if (nuevo)
                {
                    Assert.Equal(EstadoLicencia.Demo, estado.Estado);
                    Assert.Equal(LicenseService.DiasDemo, estado.DiasDemoRestantes);
                }
                else Assert.Contains(estado.Estado, new[] { EstadoLicencia.Demo, EstadoLicencia.DemoVencida });

                // Una clave corta y un token de este equipo, con una firma que no es del fabricante.
                var firma = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                var carga = "v1|" + licencia.CodigoEquipo() + "|Lavandería Sol|Completa|-|3|" + DateTime.Today.ToString("yyyyMMdd");
                foreach (var clave in new[] { Base32Crockford.Codificar(firma.Take(81).ToArray()), Base64Url(Encoding.UTF8.GetBytes(carga)) + "~" + Base64Url(firma) })
                {
                    Assert.False(licencia.Activar(clave, out var mensaje));
                    Assert.Equal("La clave no es válida. Revise que la haya copiado completa.", mensaje);
                }
                // A rejected key must leave the licence state and the remaining demo days exactly
                // as they were.
                Assert.Equal(estado.Estado, licencia.Estado().Estado);
                Assert.Equal(estado.DiasDemoRestantes, licencia.Estado().DiasDemoRestantes);
            }
        }

        /// <summary>
        /// URL-safe Base64: padding is dropped and '+' and '/' become '-' and '_'.
        /// </summary>
        private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void LaOrdenDeLaTerminalSeLeeEnElServidorConLaMismaHoraLocal()
        {
            // En UTC un corrimiento de horas no se vería: la prueba corre entonces con la hora de Ciudad de México.
            var tz = Environment.GetEnvironmentVariable("TZ");
            // Only forces a zone when the local offset is zero. `ClearCachedData` makes
            // `TimeZoneInfo.Local` pick up the new `TZ`. The `finally` block restores both.
            if (TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) == TimeSpan.Zero)
            {
                Environment.SetEnvironmentVariable("TZ", "America/Mexico_City");
                TimeZoneInfo.ClearCachedData();
            }
            try
            {
                Assert.NotEqual(TimeSpan.Zero, TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
                // Binding to port 0 lets the OS choose a free port. It is read, and the listener
                // is released so the server can take it.
                var libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                using (var servidor = new Equipo(new RedConfig { Modo = ModoRed.Servidor, PuertoTcp = puerto, EquipoNombre = "SERVIDOR" }))
                {
                    servidor.Entrar();
                    int cliente = servidor.Cliente();
                    var jabon = servidor.Servicio("Jabón", 15, stock: 10);
                    var terminal = new AppServices(new RedConfig { Modo = ModoRed.Terminal, ServidorManual = "127.0.0.1", PuertoTcp = puerto, EquipoNombre = "CAJA2" });
                    try
                    {
                        // The terminal logs in with the administrator created on the server, so
                        // the login goes over the link.
                        Assert.NotNull(terminal.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
                        var apertura = terminal.CajaSrv.AbrirCaja(300, "");
                        var orden = new Orden { ClienteId = cliente, FechaEstimadaEntrega = DateTime.Today.AddDays(2).AddHours(18) };
                        orden.Detalle.Add(Equipo.Renglon(jabon, 2));
                        terminal.OrdenSrv.CrearOrden(orden, 30, MetodoPago.Efectivo);

                        const string f = LavanderiaPOS.Data.BaseRepository.DateFormat;
                        var leida = servidor.App.Ordenes.ObtenerPorFolio(orden.Folio);
                        Assert.Equal(orden.FechaRecepcion.ToString(f), leida.FechaRecepcion.ToString(f));
                        // The estimated delivery, at 18:00 two days ahead, must match exactly. The
                        // reception time is compared only at the repository's stored date format.
                        Assert.Equal(orden.FechaEstimadaEntrega, leida.FechaEstimadaEntrega);
                        Assert.Equal(apertura.FechaApertura.ToString(f), servidor.App.Caja.AperturaAbierta("CAJA2").FechaApertura.ToString(f));
                        // The register was opened from the terminal, so it is recorded under
                        // "CAJA2" and the server itself has none open.
                        Assert.Null(servidor.App.CajaSrv.CajaAbierta());
                        Assert.Equal(8m, servidor.Existencia(jabon.Id));
                        Assert.Equal(30m, servidor.App.Cobros.PagosDeOrden(leida.Id).Single().Monto);
                        Assert.Equal(leida.FechaRecepcion, terminal.Ordenes.ObtenerPorId(leida.Id).FechaRecepcion);
                        // El resumen del reporte (pares etiqueta, valor) llega igual a la terminal.
                        var hoy = DateTime.Today;
                        Assert.Equal(servidor.App.Reportes.ResumenGanancias(hoy, hoy.AddDays(1)).Resumen,
                            terminal.Reportes.ResumenGanancias(hoy, hoy.AddDays(1)).Resumen);
                    }
                    finally { terminal.Detener(); }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void UnaPeticionYaEnviadaNoSeRepiteSiLaConexionSeCaeAntesDeLaRespuesta()
        {
            // Un servidor que recibe la petición y cierra sin responder, como un enlace que se cae.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int recibidas = 0;
            // Each accepted connection is read for one frame, counted, and closed without a reply.
            // The count is incremented before `using` closes the socket, so it is done before the
            // client sees the drop. `Stop` makes `AcceptTcpClient` throw and ends the loop.
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient conexion;
                    try { conexion = escucha.AcceptTcpClient(); } catch (SocketException) { return; }
                    using (conexion) if (Marco.Leer(conexion.GetStream()) != null) Interlocked.Increment(ref recibidas);
                }
            });
            using (var invocador = new RemoteInvoker(new RedConfig { ServidorManual = "127.0.0.1", PuertoTcp = ((IPEndPoint)escucha.LocalEndpoint).Port }))
                Assert.Throws<InvalidOperationException>(() => invocador.Invoke(typeof(IClienteRepository),
                    typeof(IClienteRepository).GetMethod("Crear"), new object[] { new Cliente { Nombre = "Ana" } }));
            escucha.Stop();
            // Exactly one received frame shows the invoker failed instead of sending the request
            // again.
            Assert.Equal(1, recibidas);
        }
    }
}
