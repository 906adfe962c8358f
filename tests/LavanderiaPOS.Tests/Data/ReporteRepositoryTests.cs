/*
 * Builds a two-day period with orders, payments, abonos and a gasto placed on its edges and just
 * past them. It then checks that the sales-by-day and earnings reports count only what falls
 * inside the period and leave out cancelled orders. The current pending saldo is reported apart
 * from the period's collections.
 */
using System;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class ReporteRepositoryTests
    {
        [Fact]
        public void VentasPorDiaYGananciasSumanSoloLoDelPeriodo()
        {
            using (var db = new BaseTemporal())
            {
                var ordenes = new OrdenRepository(db.Factory);
                var cobros = new CobroRepository(db.Factory);
                int u = Alta.Usuario(db), cli = Alta.Cliente(db, "Ana");
                // fin is the last second of dia2, so it is inside the period. fin plus one second
                // falls on the next day and must be left out.
                DateTime dia1 = new DateTime(2024, 3, 10), dia2 = dia1.AddDays(1), fin = dia2.AddDays(1).AddSeconds(-1);
                int a = ordenes.Crear(Alta.Orden(cli, u, 100, 40, dia1.AddHours(9)));
                int b = ordenes.Crear(Alta.Orden(cli, u, 50, 50, dia1.AddHours(18)));
                int c = ordenes.Crear(Alta.Orden(cli, u, 200, 0, fin));
                var cancelada = Alta.Orden(cli, u, 999, 0, dia2.AddHours(12));
                cancelada.Estatus = EstatusOrden.Cancelado;
                ordenes.Crear(cancelada);
                ordenes.Crear(Alta.Orden(cli, u, 70, 0, fin.AddSeconds(1)));
                cobros.RegistrarPago(new Pago { OrdenId = a, UsuarioId = u, Monto = 40, MetodoPago = MetodoPago.Efectivo, Fecha = dia1.AddHours(9) });
                cobros.RegistrarPago(new Pago { OrdenId = b, UsuarioId = u, Monto = 50, MetodoPago = MetodoPago.Efectivo, Fecha = dia1.AddHours(18) });
                cobros.RegistrarAbono(new Abono { OrdenId = c, UsuarioId = u, Monto = 30, MetodoPago = MetodoPago.Tarjeta, Fecha = fin });
                cobros.RegistrarAbono(new Abono { OrdenId = c, UsuarioId = u, Monto = 15, MetodoPago = MetodoPago.Transferencia, Fecha = dia2 });
                cobros.RegistrarAbono(new Abono { OrdenId = c, UsuarioId = u, Monto = 500, MetodoPago = MetodoPago.Efectivo, Fecha = fin.AddSeconds(1) });
                new GastoRepository(db.Factory).Crear(new Gasto { Concepto = "Gas", Monto = 35, UsuarioId = u, Fecha = dia2.AddHours(8) });
                var reportes = new ReporteRepository(db.Factory);

                // Día, órdenes, total, cobrado (anticipo), saldo; sin la cancelada ni la del día 12.
                var filas = reportes.VentasPorDia(dia1, dia2).Filas
                    .Select(f => string.Join("|", f.Select(v => v is string ? v : Convert.ToDecimal(v).ToString("0.##")))).ToList();
                Assert.Equal(new[] { "2024-03-10|2|150|90|60", "2024-03-11|1|200|0|200" }, filas);

                var g = reportes.ResumenGanancias(dia1, dia2).Filas.ToDictionary(f => (string)f[0], f => (decimal)f[1]);
                // 350 is 150 + 200. Cash is the 40 and 50 payments, without the 500 abono one
                // second past the end, and card is the 30 abono at fin.
                Assert.Equal(350m, g["Ventas del periodo (órdenes registradas)"]);
                Assert.Equal(90m, g["Cobrado en efectivo (anticipos + abonos)"]);
                Assert.Equal(30m, g["Cobrado con tarjeta (anticipos + abonos)"]);
                // Its 120 is cash plus card only; the 15 transfer abono is not part of this line.
                Assert.Equal(85m, g["Utilidad estimada del periodo"]);                    // 120 − 35
                // The saldo line includes the 70 order dated after the period and excludes the
                // cancelled 999, because it reports the current saldo rather than the period's.
                Assert.Equal(330m, g["Saldo pendiente actual de la sucursal (separado de los cobros)"]); // 60 + 200 + 70

                // La utilidad estimada cuenta todos los métodos: 90 + 30 + 15 − 35.
                Assert.Equal(100m, (decimal)reportes.UtilidadEstimada(dia1, dia2).Filas.Last()[1]);
            }
        }
    }
}
