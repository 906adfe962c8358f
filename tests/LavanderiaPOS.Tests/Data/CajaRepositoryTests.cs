/*
 * Drives the cash-register cycle on a temporary database: two openings on different terminals, one
 * order whose payments, abonos, courtesy and cash movements hang off the first opening, the arqueo
 * computed from those records, and the cut that closes the first opening. Whatever is recorded on
 * the second opening must stay out of the first one's totals, and closing the first must leave the
 * second open.
 */
using System;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class CajaRepositoryTests
    {
        [Fact]
        public void ElArqueoSumaLoDelTurnoYElCorteCierraLaCaja()
        {
            using (var db = new BaseTemporal())
            {
                var caja = new CajaRepository(db.Factory);
                var cobros = new CobroRepository(db.Factory);
                int u = Alta.Usuario(db), cli = Alta.Cliente(db, "Ana");
                int ap = caja.Abrir(new CajaApertura { UsuarioId = u, FondoInicial = 500, Equipo = "CAJA1" });
                // A second opening on another terminal gives the arqueo something to exclude and
                // lets the test check that closing CAJA1 leaves CAJA2 open.
                int otra = caja.Abrir(new CajaApertura { UsuarioId = u, FondoInicial = 1000, Equipo = "CAJA2" });
                Assert.Equal(ap, caja.AperturaAbierta("CAJA1").Id);

                // Orden del turno: total 280 tras descuento 20, anticipo 100 en efectivo, queda saldo 180.
                var nueva = Alta.Orden(cli, u, 280, 100);
                nueva.AperturaCajaId = ap; nueva.Subtotal = 300; nueva.Descuento = 20;
                int id = new OrdenRepository(db.Factory).Crear(nueva);
                cobros.RegistrarPago(new Pago { OrdenId = id, AperturaCajaId = ap, UsuarioId = u, Monto = 100, MetodoPago = MetodoPago.Efectivo, EsAnticipo = true });
                cobros.RegistrarPago(new Pago { OrdenId = id, AperturaCajaId = ap, UsuarioId = u, Monto = 50, MetodoPago = MetodoPago.Tarjeta });
                cobros.RegistrarAbono(new Abono { OrdenId = id, AperturaCajaId = ap, UsuarioId = u, Monto = 300, MetodoPago = MetodoPago.Efectivo });
                cobros.RegistrarAbono(new Abono { OrdenId = id, AperturaCajaId = ap, UsuarioId = u, Monto = 40, MetodoPago = MetodoPago.Tarjeta });
                // Recorded on the other opening, so the 999 must not show up in any figure of the
                // first arqueo.
                cobros.RegistrarPago(new Pago { OrdenId = id, AperturaCajaId = otra, UsuarioId = u, Monto = 999, MetodoPago = MetodoPago.Efectivo });
                cobros.RegistrarCortesia(new Cortesia { OrdenId = id, AperturaCajaId = ap, UsuarioId = u, Monto = 30, Motivo = "cliente frecuente" });
                caja.RegistrarMovimiento(new CajaMovimiento { AperturaId = ap, UsuarioId = u, Tipo = TipoMovimientoCaja.Ingreso, Concepto = "cambio", Monto = 100 });
                caja.RegistrarMovimiento(new CajaMovimiento { AperturaId = ap, UsuarioId = u, Tipo = TipoMovimientoCaja.Gasto, Concepto = "jabón", Monto = 250 });
                Assert.Equal(2, caja.ListarMovimientos(ap).Count);

                // Abonos 340 is 300 cash plus 40 card, whatever the method. VentasCredito 180 is
                // the order's 280 − 100 saldo, which the abonos registered through CobroRepository
                // do not lower. The 30 courtesy and 20 discount are reported but are not
                // subtracted from the expected cash.
                var c = caja.CalcularArqueo(ap);
                Assert.Equal(100m, c.VentasEfectivo);
                Assert.Equal(50m, c.VentasTarjeta);      // el abono con tarjeta va sólo en Abonos
                Assert.Equal(340m, c.Abonos);
                Assert.Equal(180m, c.VentasCredito);
                Assert.Equal(20m, c.Descuentos);
                Assert.Equal(250m, c.Gastos);
                Assert.Equal(30m, c.Cortesias);
                Assert.Equal(750m, c.TotalEsperado);     // 500 + 100 + 300 + 100 − 250

                // The test fills in the counted cash and the difference itself (740 − 750 = −10)
                // before saving, and the stored cut reads back with those values.
                c.UsuarioId = u; c.EfectivoContado = 740; c.Diferencia = -10;
                caja.GuardarCorteYCerrar(c);
                Assert.Null(caja.AperturaAbierta("CAJA1"));
                Assert.Equal(otra, caja.AperturaAbierta("CAJA2").Id);
                var corte = caja.ObtenerCorte(ap);
                Assert.Equal(750m, corte.TotalEsperado);
                Assert.Equal(-10m, corte.Diferencia);
                Assert.False(caja.ObtenerApertura(ap).Abierta);
            }
        }
    }
}
