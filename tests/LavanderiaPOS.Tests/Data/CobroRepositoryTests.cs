/*
 * Checks that CobroRepository keeps one receivable per order and that a later upsert replaces its
 * saldo. Pending lists must leave out cancelled orders, other clients and zero balances.
 */
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class CobroRepositoryTests
    {
        [Fact]
        public void LlevaUnaCuentaPorCobrarPorOrdenYSoloListaLasPendientes()
        {
            using (var db = new BaseTemporal())
            {
                var ordenes = new OrdenRepository(db.Factory);
                var cobros = new CobroRepository(db.Factory);
                int u = Alta.Usuario(db), cli = Alta.Cliente(db, "Ana");
                int id = ordenes.Crear(Alta.Orden(cli, u, 200, 20));
                var cancelada = Alta.Orden(cli, u, 50);
                cancelada.Estatus = EstatusOrden.Cancelado;
                int idCancelada = ordenes.Crear(cancelada);

                cobros.UpsertCuentaPorCobrar(id, cli, 180);
                // Second upsert on the same order: the single listed row now holds 80, not 180 and
                // not their sum.
                cobros.UpsertCuentaPorCobrar(id, cli, 80);
                // The cancelled order's receivable is upserted but must not be listed.
                cobros.UpsertCuentaPorCobrar(idCancelada, cli, 50);
                var cuenta = cobros.CuentasPendientes(cli).Single();
                Assert.Equal(id, cuenta.OrdenId);
                Assert.Equal(80m, cuenta.Saldo);
                Assert.Empty(cobros.CuentasPendientes(Alta.Cliente(db, "Beto")));

                // A zero saldo drops the order from the pending list, checked here without a
                // client filter.
                cobros.UpsertCuentaPorCobrar(id, cli, 0);
                Assert.Empty(cobros.CuentasPendientes());
            }
        }
    }
}
