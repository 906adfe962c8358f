/*
 * Links two Equipo instances, each with its own database, as separate primaries of one business
 * under a single owner account. It then reads back what the cloud stub holds: the branch list, and
 * the daily summaries and inventories that the periodic cloud tick publishes. Esperar polls until
 * that tick has run, because a summary or inventory that hasn't been published yet answers 404.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    /// <summary>Dos principales, Centro y Norte, del mismo negocio en la cuenta de un dueño.</summary>
    [Collection(ColeccionNube.Nombre)]
    public class SucursalesNubeTests
    {
        private readonly ServidorNubeFixture nube;
        public SucursalesNubeTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public async Task AutorizaCadaComputadoraComoPrincipalDeSuSucursalYListaLasDeLaCuenta()
        {
            var dueno = await nube.Dueno("register", "duena-" + Guid.NewGuid().ToString("N") + "@sol.mx", "clave-del-dueno");
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                centro.Entrar(); norte.Entrar();
                await centro.App.Nube.Link(dueno, "Lavandería Sol", "Centro");
                var sucursal = centro.App.Nube.State().Branch;
                // A successful Link binds the computer to the owner's account id.
                Assert.Equal(dueno.AccountId, centro.App.Nube.BoundAccount);
                // Norte tiene otra base: no puede tomar la sucursal Centro.
                await Assert.ThrowsAsync<InvalidOperationException>(() => norte.App.Nube.Link(dueno, null, null, sucursal));
                // The rejected link leaves Norte unbound, so the next Link can proceed.
                Assert.Null(norte.App.Nube.BoundAccount);
                // A null business name plus Centro's BusinessId puts Norte under the existing
                // business, whose name "Lavandería Sol" is checked for both branches below.
                await norte.App.Nube.Link(dueno, null, "Norte", null, sucursal.BusinessId);

                var lista = (await new CloudBackupClient().Request("branches", dueno.Token)).Branches.OrderBy(b => b.Name).ToList();
                Assert.Equal(new[] { "Centro", "Norte" }, lista.Select(b => b.Name));
                Assert.All(lista, b => Assert.Equal((sucursal.BusinessId, "Lavandería Sol"), (b.BusinessId, b.Business)));
                // The list is sorted by name, Centro then Norte, so the database ids compare by
                // position.
                Assert.Equal(new[] { centro.App.Nube.DatabaseId(), norte.App.Nube.DatabaseId() }, lista.Select(b => b.DatabaseId));
                Assert.Equal(norte.App.Nube.State().Branch.Id, lista[1].Id);
            }
        }

        [Fact]
        public async Task ElTickPublicaResumenEInventarioDeCadaSucursalYElDuenoLosConsultaDesdeOtra()
        {
            var dueno = await nube.Dueno("register", "duena-" + Guid.NewGuid().ToString("N") + "@sol.mx", "clave-del-dueno");
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                centro.Entrar(); norte.Entrar();
                // Each cash register is opened with zero before any order is recorded.
                centro.App.CajaSrv.AbrirCaja(0, ""); norte.App.CajaSrv.AbrirCaja(0, "");
                // Centro sells one 80 Planchado by card, and Norte sells two 50 Lavado in cash
                // (100). These give Norte's 1 order, 100 sales, 100 cash and 0 card checked below.
                centro.Orden(centro.Cliente(), 80, MetodoPago.Tarjeta, Equipo.Renglon(centro.Servicio("Planchado", 80), 1));
                norte.Orden(norte.Cliente(), 100, MetodoPago.Efectivo, Equipo.Renglon(norte.Servicio("Lavado", 50), 2));
                // Stocked products for Norte's inventory: Jabón sits above its minimum (12 vs 5),
                // while Suavizante sits below it (3 vs 4).
                norte.Servicio("Jabón", 15, stock: 12, minimo: 5); norte.Servicio("Suavizante", 30, stock: 3, minimo: 4);
                await centro.App.Nube.Link(dueno, "Lavandería Sol", "Centro");
                await norte.App.Nube.Link(dueno, null, "Norte", null, centro.App.Nube.State().Branch.BusinessId);
                string idNorte = norte.App.Nube.State().Branch.Id;
                var sucursales = (await new CloudBackupClient().Request("branches", dueno.Token)).Branches;

                // Lo que consulta ReportesForm desde Centro: el resumen de hoy de cada sucursal, y su suma para "todas".
                var hoy = DateTime.Today;
                // Task.WhenAll fails as soon as any branch's summary is still 404, so Esperar
                // retries until both branches have published.
                var resumenes = await ServidorNubeFixture.Esperar(() => Task.WhenAll(sucursales.Select(b => centro.App.Nube.GetBranchSummary(dueno, b.Id, hoy))));
                var deNorte = resumenes.Single(r => r.BranchId == idNorte);
                Assert.Equal((1, 100m, 100m, 0m), (deNorte.Orders, deNorte.Sales, deNorte.Cash, deNorte.Card));
                // The totals for all branches are Centro plus Norte: sales 80 + 100 = 180, cash 0
                // + 100 = 100, card 80 + 0 = 80.
                Assert.Equal((180m, 100m, 80m), (resumenes.Sum(r => r.Sales), resumenes.Sum(r => r.Cash), resumenes.Sum(r => r.Card)));
                // Un día que ninguna principal publicó no tiene resumen.
                Assert.Equal(404, (await Assert.ThrowsAsync<CloudRequestException>(() => centro.App.Nube.GetBranchSummary(dueno, idNorte, hoy.AddDays(-30)))).StatusCode);

                // Lo que consulta ConsultaInventarioSucursalesForm: las existencias de Norte desde Centro.
                var inventario = await ServidorNubeFixture.Esperar(() => centro.App.InventarioSucursales.ConsultarAsync(dueno, idNorte));
                // Only the two stocked products appear, in this order, with their stock and
                // minimum.
                Assert.Equal(new[] { ("Jabón", 12m, 5m), ("Suavizante", 3m, 4m) }, inventario.Items.Select(i => (i.Nombre, i.Existencia, i.Minimo)));
                // A branch name in place of its id is rejected.
                await Assert.ThrowsAsync<InvalidOperationException>(() => centro.App.InventarioSucursales.ConsultarAsync(dueno, "Norte"));
                // Un error de la nube sin cuerpo llega como CloudRequestException con su estado.
                using (var caida = new BranchInventoryService(centro.App, new ErrorSinCuerpo()))
                    Assert.Equal(503, (await Assert.ThrowsAsync<CloudRequestException>(() => caida.ConsultarAsync(dueno, idNorte))).StatusCode);
            }
        }

        /// <summary>
        /// Handler that answers every request with 503 and an empty body. It is injected into a
        /// separate BranchInventoryService so the error path never touches the stub.
        /// </summary>
        private sealed class ErrorSinCuerpo : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage solicitud, CancellationToken cancelar)
                => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new ByteArrayContent(new byte[0]) });
        }
    }
}
