/*
 * Tests stock transfers between Centro and Norte, two Equipo instances on one machine linked as
 * primaries of one business for a fresh owner. Each test builds products whose stock and average
 * cost come from card purchases, then dispatches, syncs, receives, returns or drafts, and checks
 * document statuses and stock on both sides. Every mutating call gets a new operation id from Op.
 * The last test stops and restarts the shared stub server, so the collection must keep its tests
 * from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    /// <summary>Traspasos entre Centro y Norte, dos principales de la misma cuenta en esta computadora.</summary>
    [Collection(ColeccionNube.Nombre)]
    public class TraspasosTests
    {
        private readonly ServidorNubeFixture nube;
        public TraspasosTests(ServidorNubeFixture nube) { this.nube = nube; }

        /// <summary>
        /// A fresh 32-hex-digit id per operation, so no two calls share one.
        /// </summary>
        private static string Op() => Guid.NewGuid().ToString("N");

        /// <summary>Vincula ambas computadoras a la cuenta de un dueño nuevo y, si se pide, habilita sus traspasos.</summary>
        private async Task<CloudReply> Vincular(Equipo centro, Equipo norte, bool habilitar = true)
        {
            // A new owner per test keeps each test's branches apart from every other test's.
            var dueno = await nube.Dueno("register", "duena-" + Op() + "@sol.mx", "clave-del-dueno");
            centro.Entrar(); norte.Entrar();
            await centro.App.Nube.Link(dueno, "Lavandería Sol", "Centro");
            // Norte joins Centro's business by BusinessId; transfers are checked between branches
            // of the same account.
            await norte.App.Nube.Link(dueno, null, "Norte", null, centro.App.Nube.State().Branch.BusinessId);
            if (habilitar) { await centro.App.Traspasos.HabilitarAsync(dueno); await norte.App.Traspasos.HabilitarAsync(dueno); }
            return dueno;
        }

        /// <summary>Un producto inventariable con sus compras (cantidad, costo) pagadas con tarjeta.</summary>
        private static int Producto(Equipo e, string nombre, params (decimal Cantidad, decimal Costo)[] compras)
        {
            // Created with zero stock, so the only stock and cost come from the purchases recorded
            // below.
            int id = e.Servicio(nombre, 40, stock: 0).Id;
            // Each purchase adds quantity at its cost. For example, (10, 20) and (10, 30) give 20
            // units at an average of 25.
            foreach (var c in compras)
                e.App.CompraSrv.Registrar(new Compra { MetodoPago = MetodoPago.Tarjeta,
                    Detalle = { new CompraDetalle { ServicioId = id, Descripcion = nombre, Cantidad = c.Cantidad, CostoUnitario = c.Costo } } });
            return id;
        }

        /// <summary>
        /// Helpers for the transfer calls. Line numbers are 1-based and follow the order of the
        /// dispatched lines, as the receipt and return calls show.
        /// </summary>
        private static List<TransferSendItem> Envio(params (int Producto, decimal Cantidad)[] r) =>
            r.Select(x => new TransferSendItem { ProductId = x.Producto, Quantity = x.Cantidad }).ToList();
        private static List<TransferReceiveItem> Recibo(params (int Renglon, int Producto, decimal Cantidad)[] r) =>
            r.Select(x => new TransferReceiveItem { LineNumber = x.Renglon, ProductId = x.Producto, Quantity = x.Cantidad }).ToList();
        private static List<TransferReturnLine> Devolucion(int renglon, int producto, decimal cantidad) =>
            new List<TransferReturnLine> { new TransferReturnLine { LineNumber = renglon, ProductId = producto, Quantity = cantidad } };

        [Fact]
        public async Task CadaSucursalHabilitaSusTraspasosConElDuenoYVeALasOtrasHabilitadas()
        {
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                // Linked without enabling transfers, so the first steps can check the disabled
                // state.
                var dueno = await Vincular(centro, norte, habilitar: false);
                var otro = await nube.Dueno("register", "otro-" + Op() + "@sol.mx", "clave-del-otro");
                // Dispatching fails while transfers are not enabled.
                await Assert.ThrowsAsync<InvalidOperationException>(() => centro.App.Traspasos.DespacharAsync(
                    norte.App.Nube.State().Branch.Id, Envio((centro.Servicio("Jabón", 15, stock: 5).Id, 1)), null, Op()));
                // An owner from another account cannot enable Centro's transfers.
                await Assert.ThrowsAsync<InvalidOperationException>(() => centro.App.Traspasos.SetEnabledAsync(otro, true));

                // Centro desde Cuenta y nube (el interruptor), Norte desde Mis sucursales.
                await centro.App.Traspasos.SetEnabledAsync(dueno, true);
                Assert.True(centro.App.Traspasos.Estado.Enabled);
                // Centro is enabled, but Norte is not yet, so there is no destination to list. The
                // list excludes the branch's own entry.
                Assert.Empty(await centro.App.Traspasos.ListarSucursalesAsync());
                await norte.App.Traspasos.HabilitarAsync(dueno);

                Assert.Equal("Norte", Assert.Single(await centro.App.Traspasos.ListarSucursalesAsync()).BranchName);
                Assert.Equal("Centro", Assert.Single(await norte.App.Traspasos.ListarSucursalesAsync()).BranchName);
                // Unlike the destination list, the directory includes the asking branch itself
                // along with each branch's enabled flag.
                Assert.Equal(new[] { ("Centro", true), ("Norte", true) },
                    (await norte.App.Traspasos.DirectorioSucursalesAsync()).Select(p => (p.BranchName, p.Enabled)).OrderBy(p => p.BranchName));

                // Pausada, Centro deja de aparecer como destino para Norte.
                await centro.App.Traspasos.SetEnabledAsync(dueno, false);
                Assert.False(centro.App.Traspasos.Estado.Enabled);
                Assert.Empty(await norte.App.Traspasos.ListarSucursalesAsync());
            }
        }

        [Fact]
        public async Task DespachaDosProductosQueNorteRecibeEnPartesYElStockSeMueveEnAmbasAlCostoPromedio()
        {
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                await Vincular(centro, norte);
                // Centro: Jabón has 20 units at an average of 25, and Suavizante has 8 units at
                // 12.
                int jabon = Producto(centro, "Jabón", (10, 20m), (10, 30m)), suavizante = Producto(centro, "Suavizante", (8, 12m));
                // Norte: Jabón has 5 units at 10, and Suavizante has none until the transfer.
                int jabonN = Producto(norte, "Jabón", (5, 10m)), suavizanteN = Producto(norte, "Suavizante");
                var c = centro.App.Traspasos; var n = norte.App.Traspasos;

                // Lines are costed at Centro's average cost: Jabón at 25 and Suavizante at 12.
                var envio = await c.DespacharAsync(norte.App.Nube.State().Branch.Id, Envio((jabon, 6), (suavizante, 4)), "Para la semana", Op());
                Assert.Equal(("in_transit", "Norte"), (envio.Status, envio.DestinationBranchName));
                Assert.Equal(new[] { (1, "Jabón", 6m, 25m), (2, "Suavizante", 4m, 12m) }, envio.Lines.Select(l => (l.LineNumber, l.Name, l.Quantity, l.UnitCost)));
                // Apartado: la existencia no baja, pero de 20 jabones sólo 14 quedan para otro envío.
                Assert.Equal((20m, 8m), (centro.Existencia(jabon), centro.Existencia(suavizante)));
                // 15 exceeds the 14 Jabón left after 6 of the 20 are reserved, so the second
                // dispatch is rejected.
                await Assert.ThrowsAsync<InvalidOperationException>(() => c.DespacharAsync(envio.DestinationBranchId, Envio((jabon, 15)), null, Op()));

                // Norte only sees the incoming transfer after syncing with the cloud.
                await n.SincronizarAsync();
                Assert.Equal(("in_transit", "Centro"), (n.GetDetalle(envio.Id).Status, n.GetDetalle(envio.Id).OriginBranchName));
                // Receiving 4 of the 6 Jabón leaves the document partial. Norte's Jabón goes from
                // 5 to 9, and Suavizante goes from 0 to 4.
                await n.RecibirAsync(envio.Id, Recibo((1, jabonN, 4), (2, suavizanteN, 4)), "Faltan dos jabones", Op());
                Assert.Equal(("partial", 9m, 4m), (n.GetDetalle(envio.Id).Status, norte.Existencia(jabonN), norte.Existencia(suavizanteN)));
                // After syncing, Centro's stock drops only by what Norte received: Jabón 20 − 4 =
                // 16, Suavizante 8 − 4 = 4.
                await c.SincronizarAsync();
                Assert.Equal(("partial", 16m, 4m), (c.GetDetalle(envio.Id).Status, centro.Existencia(jabon), centro.Existencia(suavizante)));

                // Only 2 Jabón remain to receive, so 3 is rejected.
                await Assert.ThrowsAsync<ArgumentException>(() => n.RecibirAsync(envio.Id, Recibo((1, jabonN, 3)), null, Op()));
                // The last 2 complete the document: Norte's Jabón reaches 11, and Centro's drops
                // to 14.
                await n.RecibirAsync(envio.Id, Recibo((1, jabonN, 2)), null, Op());
                await c.SincronizarAsync();
                Assert.Equal(("received", 11m), (n.GetDetalle(envio.Id).Status, norte.Existencia(jabonN)));
                Assert.Equal(("received", 14m, 4m), (c.GetDetalle(envio.Id).Status, centro.Existencia(jabon), centro.Existencia(suavizante)));
                // Each line ends with its received quantity equal to its dispatched quantity.
                Assert.All(c.GetDetalle(envio.Id).Lines, l => Assert.Equal(l.Quantity, l.ReceivedQuantity));
                // Lo apartado salió del stock: los 14 jabones vuelven a estar disponibles.
                Assert.Equal("in_transit", (await c.DespacharAsync(envio.DestinationBranchId, Envio((jabon, 14)), null, Op())).Status);
            }
        }

        [Fact]
        public async Task GuardaBorradoresDespachaUnoYCancelaOtroYNorteDevuelveParteDeLoRecibido()
        {
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                await Vincular(centro, norte);
                int jabon = Producto(centro, "Jabón", (10, 20m), (10, 30m)), jabonN = Producto(norte, "Jabón", (5, 10m));
                var c = centro.App.Traspasos; var n = norte.App.Traspasos;
                string idNorte = norte.App.Nube.State().Branch.Id;

                // Two drafts for the same product: 6 and 20 units, against the 20 in stock.
                var borrador = c.GuardarBorrador(idNorte, Envio((jabon, 6)), "Cuando pase la camioneta", Op());
                var otro = c.GuardarBorrador(idNorte, Envio((jabon, 20)), null, Op());
                // Drafts are not queued for sending, so Pending stays 0.
                Assert.Equal(("draft", "draft", 0), (borrador.Status, otro.Status, c.Estado.Pending));
                // Un borrador no aparta: con otro de 20 guardado, el de 6 sale.
                var envio = await c.DespacharBorradorAsync(borrador.Id);
                // Dispatching a draft keeps its id and puts it in transit with its 6 units.
                Assert.Equal((borrador.Id, "in_transit", 6m), (envio.Id, envio.Status, envio.Lines.Single().Quantity));
                await c.CancelarBorradorAsync(otro.Id);
                Assert.Equal("draft_cancelled", c.GetDetalle(otro.Id).Status);
                // A cancelled draft can't be dispatched later.
                await Assert.ThrowsAsync<InvalidOperationException>(() => c.DespacharBorradorAsync(otro.Id));
                await n.SincronizarAsync();
                // Norte sees only the dispatched document; drafts never reach the destination.
                Assert.Equal(envio.Id, Assert.Single(n.Listar()).Id);

                await n.RecibirAsync(envio.Id, Recibo((1, jabonN, 6)), null, Op());
                Assert.Equal((1, jabonN, 6m), (await n.OpcionesDevolucionAsync(envio.Id)).ReturnLines.Select(l => (l.LineNumber, l.ProductId, l.Quantity)).Single());
                // 7 exceeds the 6 returnable units.
                await Assert.ThrowsAsync<InvalidOperationException>(() => n.DevolverAsync(envio.Id, Devolucion(1, jabonN, 7), "Sobran", Op()));
                // A return is a new document of kind "return" that points at the original through
                // ReturnOf and travels back to Centro.
                var devolucion = await n.DevolverAsync(envio.Id, Devolucion(1, jabonN, 2), "Dos llegaron abiertos", Op());
                Assert.Equal(("return", envio.Id, "in_transit", "Centro"), (devolucion.Kind, devolucion.ReturnOf, devolucion.Status, devolucion.DestinationBranchName));
                // Sale al costo promedio de Norte: 5 comprados a 10 y 6 recibidos a 25.
                Assert.Equal(18.1818m, devolucion.Lines.Single().UnitCost);
                // After returning 2, only 6 − 2 = 4 remain returnable.
                Assert.Equal(4m, (await n.OpcionesDevolucionAsync(envio.Id)).ReturnLines.Single().Quantity);
                // 5 exceeds the 4 that remain.
                await Assert.ThrowsAsync<InvalidOperationException>(() => n.DevolverAsync(envio.Id, Devolucion(1, jabonN, 5), "Sobran", Op()));

                await c.SincronizarAsync();
                // Centro must sync to see the return, then receives its 2 Jabón: 14 + 2 = 16.
                await c.RecibirAsync(devolucion.Id, Recibo((1, jabon, 2)), null, Op());
                await n.SincronizarAsync();
                Assert.Equal(("received", 16m), (c.GetDetalle(devolucion.Id).Status, centro.Existencia(jabon)));
                // Norte's stock drops once its return is received: 11 − 2 = 9.
                Assert.Equal(("received", 9m), (n.GetDetalle(devolucion.Id).Status, norte.Existencia(jabonN)));
            }
        }

        [Fact]
        public async Task LoHechoConElServicioCaidoQuedaEnLaSalidaYElSiguienteTickLoEnviaUnaSolaVez()
        {
            using (var centro = new Equipo())
            using (var norte = new Equipo())
            {
                await Vincular(centro, norte);
                int jabon = Producto(centro, "Jabón", (10, 20m)), jabonN = Producto(norte, "Jabón");
                var c = centro.App.Traspasos; var n = norte.App.Traspasos;
                // The first dispatch is sent and synced while the server is up.
                var primero = await c.DespacharAsync(norte.App.Nube.State().Branch.Id, Envio((jabon, 4)), null, Op());
                await n.SincronizarAsync();

                // Detener kills the stub process. The finally block restarts it on the same port
                // with the same data folder, so the rest of the collection still reaches it even
                // if an assertion fails.
                nube.Detener();
                TransferDocument segundo;
                try
                {
                    // While the server is down, the receipt is queued: Norte's stock stays 0, the
                    // 4 units are only recorded as reserved, and one item is pending.
                    await n.RecibirAsync(primero.Id, Recibo((1, jabonN, 4)), null, Op());
                    // The dispatch made offline stays local as pending_send.
                    segundo = await c.DespacharAsync(primero.DestinationBranchId, Envio((jabon, 3)), null, Op());
                    Assert.Equal((1, 0m, 4m), (n.Estado.Pending, norte.Existencia(jabonN), n.GetDetalle(primero.Id).Lines.Single().ReservedQuantity));
                    Assert.Equal((1, "pending_send"), (c.Estado.Pending, segundo.Status));
                    // The failed send is recorded as the last error.
                    Assert.NotNull(n.Estado.LastError);
                }
                finally { nube.Iniciar(); }

                // Two rounds of ticks on both sides. Afterward both outboxes are empty, and each
                // side shows what the other sent.
                for (int tick = 0; tick < 2; tick++) { await n.TickAsync(); await c.TickAsync(); }
                Assert.Equal((0, 0), (n.Estado.Pending, c.Estado.Pending));
                Assert.Equal(("received", 4m), (n.GetDetalle(primero.Id).Status, norte.Existencia(jabonN)));
                // Centro's Jabón is 10 − 4 = 6: the received 4 leave its stock, while the second
                // dispatch of 3 is in transit and only reserves its units.
                Assert.Equal(("received", "in_transit", 6m), (c.GetDetalle(primero.Id).Status, c.GetDetalle(segundo.Id).Status, centro.Existencia(jabon)));
                // Norte lists both documents once each, with no duplicates from the replayed
                // sends.
                Assert.Equal(new[] { primero.Id, segundo.Id }.OrderBy(x => x), n.Listar().Select(d => d.Id).OrderBy(x => x));
                // Norte still shows one pending item in Centro's directory: the second dispatch,
                // which is in transit and awaiting receipt.
                Assert.Equal(1, (await c.DirectorioSucursalesAsync()).Single(p => p.BranchName == "Norte").Pending);
            }
        }
    }
}
