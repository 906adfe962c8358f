/*
 * Exercises the cash register and order services of a throwaway `Equipo` end to end. Each test
 * opens a fresh database, logs in as the setup administrator, then drives the services in the
 * order the counter uses them: open the cash register, take orders, move them through statuses,
 * collect and deliver. Amounts are checked through the cash count and the stored rows. Order
 * creation, payments and cancellations are checked to touch stock, client balance and cash
 * together.
 */
using System;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    [Collection(ColeccionEquipo.Nombre)]
    public class CajaYOrdenTests
    {
        [Fact]
        public void AbreLaCajaRetiraCuentaYCierraConLaDiferencia()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var caja = e.App.CajaSrv;
                // Any cash movement is refused while no cash register is open for this machine.
                Assert.Throws<InvalidOperationException>(() => caja.RegistrarMovimiento(TipoMovimientoCaja.Salida, "Retiro", 50));
                var apertura = caja.AbrirCaja(500, "turno matutino");
                Assert.True(e.App.HayCajaAbierta);
                // A second opening on the same machine is refused while the first is still open.
                Assert.Throws<InvalidOperationException>(() => caja.AbrirCaja(100, ""));

                caja.RegistrarMovimiento(TipoMovimientoCaja.Salida, "Retiro a caja fuerte", 200);
                caja.RegistrarMovimiento(TipoMovimientoCaja.Ingreso, "Cambio", 50);
                e.Orden(e.Cliente(), 120, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                // The expected cash is the opening amount plus cash in, minus cash out, plus cash
                // received on orders.
                Assert.Equal(470m, caja.CalcularArqueo().TotalEsperado); // 500 − 200 + 50 + 120

                // El programa que se vuelve a abrir encuentra la caja de este equipo abierta.
                var reabierto = new AppServices(e.App.Red);
                try { Assert.Equal(apertura.Id, reabierto.CajaActual?.Id); }
                finally { reabierto.Detener(); }

                var corte = caja.CerrarCaja(460, "");
                // The difference is counted minus expected: 460 − 470 = −10, so a shortfall is
                // negative.
                Assert.Equal(-10m, corte.Diferencia);
                Assert.False(e.App.HayCajaAbierta);
                Assert.Null(caja.CajaAbierta());
                Assert.Equal(460m, e.App.Caja.ObtenerCorte(apertura.Id).EfectivoContado);
                // Once closed, there is nothing left to close, so a second close fails.
                Assert.Throws<InvalidOperationException>(() => caja.CerrarCaja(0, ""));
            }
        }

        [Fact]
        public void LaOrdenSeCobraAvanzaHastaListaYSeEntregaConSaldoYComision()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                int cliente = e.Cliente();
                var jabon = e.Servicio("Jabón", 15, stock: 10);
                e.App.CajaSrv.AbrirCaja(500, "");
                var neg = e.App.ConfiguracionSrv.ObtenerNegocio();
                neg.ComisionEstanciaDia = 10; neg.DiasTolerancia = 2;
                e.App.ConfiguracionSrv.GuardarNegocio(neg);

                var orden = new Orden { ClienteId = cliente, Descuento = 10, FechaEstimadaEntrega = DateTime.Today.AddDays(-5) };
                orden.Detalle.AddRange(new[] { Equipo.Renglon(jabon, 2), Equipo.Renglon(e.Servicio("Lavado por kilo", 100), 1) });
                e.App.OrdenSrv.CrearOrden(orden, 50, MetodoPago.Efectivo);
                Assert.Equal("000001", orden.Folio);
                Assert.Equal(120m, orden.Total);
                Assert.Equal(70m, orden.Saldo);
                Assert.Equal(8m, e.Existencia(jabon.Id));
                Assert.Equal(70m, e.App.ClienteSrv.Saldo(cliente));

                // Steps the order through each next status until `Siguiente` returns null. The
                // test expects that to land on `Terminada`, with six history entries recorded.
                for (var s = orden.Estatus.Siguiente(); s != null; s = orden.Estatus.Siguiente())
                    e.App.OrdenSrv.CambiarEstatus(orden, s.Value);
                Assert.Equal(EstatusOrden.Terminada, e.App.Ordenes.ObtenerPorId(orden.Id).Estatus);
                Assert.Equal(6, e.App.Ordenes.Historial(orden.Id).Count);

                e.App.CobroSrv.Abonar(orden, 30, MetodoPago.Tarjeta);
                Assert.Equal(40m, orden.Saldo);
                // Cinco días de retraso, dos de tolerancia: tres días a 10.
                Assert.Equal(30m, e.App.OrdenSrv.AplicarComisionEstancia(orden));
                Assert.Equal(70m, orden.Saldo);
                e.App.CobroSrv.Entregar(orden, 70, MetodoPago.Efectivo, false);

                var entregada = e.App.Ordenes.ObtenerPorId(orden.Id);
                Assert.True(entregada.Entregada);
                Assert.Equal(0m, entregada.Saldo);
                Assert.Equal(150m, entregada.Total);
                Assert.Equal(0m, e.App.ClienteSrv.Saldo(cliente));
                var arqueo = e.App.CajaSrv.CalcularArqueo();
                Assert.Equal(620m, arqueo.TotalEsperado); // 500 + 50 de anticipo + 70 al entregar
                // Card payments are reported apart and are not part of the expected cash.
                Assert.Equal(30m, arqueo.AbonosTarjeta);
            }
        }

        [Fact]
        public void LaOrdenRechazaCobroSinCajaCambiosDeOtraCajaYEntregaConSaldoSinPermiso()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.Sesion.CrearUsuario("Luis", "luis", "1234", 3, true); // Cajero
                int cliente = e.Cliente();
                var lavado = e.Servicio("Lavado por kilo", 100);
                // Without an open register, a cash payment on a new order is refused.
                Assert.Throws<InvalidOperationException>(() => e.Orden(cliente, 50, MetodoPago.Efectivo, Equipo.Renglon(lavado, 1)));
                Assert.Throws<InvalidOperationException>(() => e.Orden(cliente, 0, MetodoPago.Credito));
                e.App.CajaSrv.AbrirCaja(500, "");
                // Lo recibido de más es cambio: el pago llega sólo hasta el total.
                var orden = e.Orden(cliente, 150, MetodoPago.Efectivo, Equipo.Renglon(lavado, 1));
                Assert.Equal(100m, e.App.Cobros.PagosDeOrden(orden.Id).Single().Monto);
                orden = e.Orden(cliente, 0, MetodoPago.Credito, Equipo.Renglon(lavado, 1));
                // An order created without an estimated delivery date yields no storage commission
                // here.
                Assert.Equal(0m, e.App.OrdenSrv.AplicarComisionEstancia(orden));

                // A copy read before the status change. It is stale afterwards, so using it for a
                // later change or a delivery is refused.
                var vieja = e.App.Ordenes.ObtenerPorId(orden.Id);
                e.App.OrdenSrv.CambiarEstatus(orden, EstatusOrden.Lavado);
                Assert.Throws<InvalidOperationException>(() => e.App.OrdenSrv.CambiarEstatus(vieja, EstatusOrden.Planchado));

                e.App.Sesion.IniciarSesion("luis", "1234");
                // Delivering with a balance still owed fails when the last argument is false. When
                // it is true, the cashier role gets an authorization error instead. Neither
                // attempt changes the balance of 100.
                Assert.Throws<InvalidOperationException>(() => e.App.CobroSrv.Entregar(orden, 20, MetodoPago.Efectivo, false));
                Assert.Throws<UnauthorizedAccessException>(() => e.App.CobroSrv.Entregar(orden, 20, MetodoPago.Efectivo, true));
                Assert.Equal(100m, e.App.Ordenes.ObtenerMontos(orden.Id).Saldo);
                e.App.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave);
                // As administrator, delivering with 20 of 100 paid is allowed. The remaining 80
                // stays on the client's balance.
                e.App.CobroSrv.Entregar(orden, 20, MetodoPago.Efectivo, true);
                Assert.Equal(80m, e.App.ClienteSrv.Saldo(cliente));
                Assert.Throws<InvalidOperationException>(() => e.App.CobroSrv.Entregar(vieja, 80, MetodoPago.Efectivo, false));
                // A delivered order can no longer be cancelled.
                Assert.Throws<InvalidOperationException>(() => e.App.OrdenSrv.CambiarEstatus(orden, EstatusOrden.Cancelado));
            }
        }

        [Fact]
        public void LaCancelacionDevuelveLaExistenciaYQuitaElSaldo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                int cliente = e.Cliente();
                var jabon = e.Servicio("Jabón", 15, stock: 10);
                // Three soaps at 15 plus one ironing at 40 give 85 on credit, and soap stock drops
                // from 10 to 7.
                e.Orden(cliente, 0, MetodoPago.Credito, Equipo.Renglon(jabon, 3), Equipo.Renglon(e.Servicio("Planchado", 40), 1));
                Assert.Equal(7m, e.Existencia(jabon.Id));
                Assert.Equal(85m, e.App.ClienteSrv.Saldo(cliente));

                // Se cancela desde el tablero, que lista las órdenes sin sus renglones.
                var tablero = e.App.Ordenes.PendientesEntregaOCobro().Single();
                // Cancelling must restore stock even though the board's copy carries no detail
                // lines. It leaves the stock movements "venta" then "devolucion".
                e.App.OrdenSrv.CambiarEstatus(tablero, EstatusOrden.Cancelado);
                Assert.Equal(10m, e.Existencia(jabon.Id));
                Assert.Equal(0m, e.App.ClienteSrv.Saldo(cliente));
                Assert.Equal(new[] { "venta", "devolucion" },
                    e.App.InventarioSrv.Movimientos(jabon.Id, DateTime.Today, DateTime.Today.AddDays(1)).OrderBy(m => m.Id).Select(m => m.Tipo));
                // A cancelled order cannot be moved back to another status.
                Assert.Throws<InvalidOperationException>(() => e.App.OrdenSrv.CambiarEstatus(tablero, EstatusOrden.Recibido));
            }
        }
    }
}
