/*
 * Walks one order through creation, folio assignment, commission, courtesy, an abono larger than
 * the saldo, conditional status changes and delivery. After each atomic step it checks total,
 * saldo and anticipo, and at the end it checks the status history. A second test checks that the
 * per-client listing filters by client before applying its limit.
 */
using System;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class OrdenRepositoryTests
    {
        [Fact]
        public void CreaLaOrdenConFolioRenglonesHistorialYPagosYLlevaElSaldo()
        {
            using (var db = new BaseTemporal())
            {
                var ordenes = new OrdenRepository(db.Factory);
                var cobros = new CobroRepository(db.Factory);
                int u = Alta.Usuario(db), cli = Alta.Cliente(db, "Ana");

                // SiguienteFolio shows the folio the next Crear will take: this order gets 000001,
                // and the preview then moves to 000002.
                Assert.Equal("000001", ordenes.SiguienteFolio());
                var nueva = Alta.Orden(cli, u, 300, 100, default(DateTime),
                    Alta.Renglon("Camisa", 2), new OrdenDetalle { Descripcion = "Edredón", Cantidad = 1, Importe = 280, Color = "  azul " });
                nueva.Subtotal = 300; nueva.Descuento = 20; nueva.Total = 280; nueva.Saldo = 180;
                int id = ordenes.Crear(nueva);
                cobros.RegistrarPago(new Pago { OrdenId = id, UsuarioId = u, Monto = 100, MetodoPago = MetodoPago.Efectivo, EsAnticipo = true });

                var o = ordenes.ObtenerPorFolio("000001");
                Assert.Equal(id, o.Id);
                Assert.Equal("000002", ordenes.SiguienteFolio());
                Assert.Equal("Ana", o.ClienteNombre);
                Assert.Equal(new[] { "Camisa", "Edredón" }, o.Detalle.Select(d => d.Descripcion));
                // The color is stored trimmed, so "  azul " reads back as azul.
                Assert.Equal("azul", o.Detalle[1].Color);
                Assert.Equal(180m, o.Saldo);

                // La comisión se suma al total y al saldo; la cortesía sólo baja el saldo.
                var m = ordenes.AplicarComisionAtomica(id, 15);
                Assert.Equal(295m, m.Total);
                Assert.Equal(195m, m.Saldo);
                var cortesia = ordenes.AplicarCortesiaAtomica(id, 5);
                Assert.Equal(190m, cortesia.NuevoSaldo);
                Assert.Equal(100m, ordenes.ObtenerMontos(id).Anticipo);

                // El abono se limita al saldo y pasa al anticipo.
                var abono = ordenes.AplicarAbonoAtomico(id, 500);
                Assert.Equal(190m, abono.Aplicado);
                Assert.Equal(0m, abono.NuevoSaldo);
                // The order amounts and the abono record come from separate calls. The check below
                // confirms that pagos 100 plus abonos 190 equal the anticipo of 290.
                cobros.RegistrarAbono(new Abono { OrdenId = id, UsuarioId = u, Monto = abono.Aplicado, MetodoPago = MetodoPago.Tarjeta });
                m = ordenes.ObtenerMontos(id);
                Assert.Equal(290m, m.Anticipo);
                Assert.Equal(0m, m.Saldo);
                Assert.Equal(m.Anticipo, cobros.PagosDeOrden(id).Sum(p => p.Monto) + cobros.AbonosDeOrden(id).Sum(a => a.Monto));
                Assert.Equal(MetodoPago.Tarjeta, cobros.AbonosDeOrden(id).Single().MetodoPago);
                Assert.True(cobros.PagosDeOrden(id).Single().EsAnticipo);

                // Estatus: el cambio condicional y la entrega valen una sola vez.
                Assert.True(ordenes.CambiarEstatusCondicional(id, EstatusOrden.Recibido, EstatusOrden.Lavado, u));
                // The order is now Lavado, so a change expecting Recibido fails and leaves the
                // status as it is.
                Assert.False(ordenes.CambiarEstatusCondicional(id, EstatusOrden.Recibido, EstatusOrden.Planchado, u));
                Assert.True(ordenes.MarcarEntregadaCondicional(id, u, DateTime.Now));
                Assert.False(ordenes.MarcarEntregadaCondicional(id, u, DateTime.Now));
                Assert.Equal(15m, ordenes.AplicarComisionAtomica(id, 50).ComisionEstancia); // entregada: no cambia
                o = ordenes.ObtenerPorId(id);
                Assert.True(o.Entregada);
                Assert.Equal(EstatusOrden.Entregado, o.Estatus);
                // Delivered with a zero saldo, the order is in neither the delivery backlog nor
                // the collection backlog.
                Assert.DoesNotContain(ordenes.PendientesEntregaOCobro(), x => x.Id == id);

                var h = ordenes.Historial(id);
                // Three entries: null to Recibido at creation, Recibido to Lavado, and Lavado to
                // Entregado by the user Alta creates, named Cajera.
                Assert.Equal(3, h.Count);
                Assert.Contains(h, x => x.EstatusAnterior == null && x.EstatusNuevo == EstatusOrden.Recibido);
                Assert.Contains(h, x => x.EstatusAnterior == EstatusOrden.Recibido && x.EstatusNuevo == EstatusOrden.Lavado);
                Assert.Contains(h, x => x.EstatusAnterior == EstatusOrden.Lavado && x.EstatusNuevo == EstatusOrden.Entregado && x.UsuarioNombre == "Cajera");
            }
        }

        [Fact]
        public void PorClienteDevuelveSusOrdenesAunqueLasDeOtrosSeanMasRecientes()
        {
            using (var db = new BaseTemporal())
            {
                var ordenes = new OrdenRepository(db.Factory);
                int u = Alta.Usuario(db), ana = Alta.Cliente(db, "Ana"), beto = Alta.Cliente(db, "Beto");
                int vieja = ordenes.Crear(Alta.Orden(ana, u, 50, 0, DateTime.Now.AddDays(-10)));
                // Beto's three orders are all newer than Ana's, dated today, yesterday and two
                // days ago.
                for (int i = 0; i < 3; i++) ordenes.Crear(Alta.Orden(beto, u, 80, 0, DateTime.Now.AddDays(-i)));

                // With a limit of 2, Ana still gets her only order, so the client filter comes
                // before the limit. Beto's three orders are cut to 2.
                Assert.Equal(new[] { vieja }, ordenes.PorCliente(ana, 2).Select(o => o.Id));
                Assert.Equal(2, ordenes.PorCliente(beto, 2).Count);
            }
        }
    }
}
