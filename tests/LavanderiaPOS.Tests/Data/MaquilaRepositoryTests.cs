/*
 * Tests the maquila flow for order lines whose service is in category 3: listing what is pending
 * to send, creating a numbered shipment, registering partial and full returns, and cancelling. The
 * status moves from Enviado to Parcial to Regresado as pieces come back. A line cannot go into a
 * second shipment while its first one is live, and it returns to the pending list when that
 * shipment is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class MaquilaRepositoryTests
    {
        /// <summary>Una orden con dos prendas de Tintorería (categoría de maquila) y una de Lavado.</summary>
        private static Orden OrdenConPrendas(BaseTemporal db, out int usuario)
        {
            var catalogo = new CatalogoRepository(db.Factory);
            // The two category 3 lines are the ones listed for maquila; the category 1 lavado line
            // is there to be left out.
            int tinto = catalogo.CrearServicio(new Servicio { CategoriaId = 3, Nombre = "Tintorería saco", Unidad = "pieza", Activo = true });
            int lavado = catalogo.CrearServicio(new Servicio { CategoriaId = 1, Nombre = "Lavado por kilo", Unidad = "kg", Activo = true });
            usuario = Alta.Usuario(db);
            var ordenes = new OrdenRepository(db.Factory);
            int id = ordenes.Crear(Alta.Orden(Alta.Cliente(db, "Ana"), usuario, 100, 0, default(DateTime),
                Alta.Renglon("Saco", 3, tinto), Alta.Renglon("Vestido", 1, tinto), Alta.Renglon("Ropa de color", 4.5m, lavado, "kg")));
            return ordenes.ObtenerPorId(id);
        }

        [Fact]
        public void ElRegresoParcialDejaLaRelacionParcialConLoPendiente()
        {
            using (var db = new BaseTemporal())
            {
                var maquila = new MaquilaRepository(db.Factory);
                var orden = OrdenConPrendas(db, out int u);
                Assert.Equal(new[] { "Saco", "Vestido" }, maquila.PendientesPorEnviar("").Select(p => p.Descripcion).OrderBy(x => x));
                // With the second argument true the lavado line is listed too, giving all three.
                Assert.Equal(3, maquila.PendientesPorEnviar("", true).Count);

                var envio = maquila.CrearEnvio(new EnvioMaquila { UsuarioId = u },
                    maquila.PendientesPorEnviar("").Select(p => p.OrdenDetalleId).ToList());
                Assert.Equal("M-000001", envio.Folio);
                Assert.Equal(EstatusEnvio.Enviado, envio.Estatus);
                // Piezas adds the quantities sent: 3 sacos + 1 vestido = 4.
                Assert.Equal(4m, envio.Piezas);
                Assert.Empty(maquila.PendientesPorEnviar(""));

                var saco = envio.Detalle.Single(d => d.Descripcion == "Saco");
                // Only 3 sacos went out, so returning 4 throws. Returning 1 is accepted and the
                // call yields 1.
                Assert.Throws<InvalidOperationException>(() => maquila.RegistrarCantidades(envio.Id,
                    new List<RegresoMaquilaCantidad> { new RegresoMaquilaCantidad { DetalleId = saco.Id, Cantidad = 4 } }, u, DateTime.Now));
                Assert.Equal(1, maquila.RegistrarCantidades(envio.Id,
                    new List<RegresoMaquilaCantidad> { new RegresoMaquilaCantidad { DetalleId = saco.Id, Cantidad = 1 } }, u, DateTime.Now));

                envio = maquila.ObtenerEnvio(envio.Id);
                Assert.Equal(EstatusEnvio.Parcial, envio.Estatus);
                Assert.Equal(1m, envio.PiezasRegresadas);
                // 3 sent − 1 returned leaves 2 sacos pending, so both lines still count as in
                // maquila for the order.
                Assert.Equal(2m, envio.Detalle.Single(d => d.Id == saco.Id).CantidadPendiente);
                Assert.Equal(2, maquila.PrendasEnMaquila(orden.Id).Count);
                // Once a piece has come back the shipment can no longer be cancelled.
                Assert.False(maquila.CancelarEnvio(envio.Id));
                // Un regreso con lo regresado ya desfasado se rechaza.
                Assert.Throws<InvalidOperationException>(() => maquila.RegistrarCantidades(envio.Id,
                    new List<RegresoMaquilaCantidad> { new RegresoMaquilaCantidad { DetalleId = saco.Id, Cantidad = 1 } }, u, DateTime.Now));

                // With a null list MarcarRegreso closes out what is still pending. It reports 2,
                // matching the two lines that still had pieces out, and brings PiezasRegresadas to
                // 4.
                Assert.Equal(2, maquila.MarcarRegreso(envio.Id, null, u, DateTime.Now));
                envio = maquila.ObtenerEnvio(envio.Id);
                Assert.Equal(EstatusEnvio.Regresado, envio.Estatus);
                Assert.NotNull(envio.FechaRegreso);
                Assert.Equal(4m, envio.PiezasRegresadas);
                // Three return records: the partial saco return plus the two lines closed at once.
                Assert.Equal(3, maquila.HistorialRegresos(envio.Id).Count);
                Assert.Empty(maquila.PrendasEnMaquila(orden.Id));
            }
        }

        [Fact]
        public void UnaPrendaDeRelacionCanceladaPuedeEnviarseOtraVez()
        {
            using (var db = new BaseTemporal())
            {
                var maquila = new MaquilaRepository(db.Factory);
                var orden = OrdenConPrendas(db, out int u);
                var saco = new List<int> { orden.Detalle[0].Id };
                var envio = maquila.CrearEnvio(new EnvioMaquila { UsuarioId = u }, saco);
                // The saco is already in a live shipment, so a second shipment with it throws.
                Assert.Throws<InvalidOperationException>(() => maquila.CrearEnvio(new EnvioMaquila { UsuarioId = u }, saco));

                Assert.True(maquila.CancelarEnvio(envio.Id));
                // Cancelling succeeds only the first time; a second call on the cancelled shipment
                // returns false.
                Assert.False(maquila.CancelarEnvio(envio.Id));
                Assert.Equal(EstatusEnvio.Cancelado, maquila.ObtenerEnvio(envio.Id).Estatus);
                Assert.Contains(maquila.PendientesPorEnviar(""), p => p.OrdenDetalleId == saco[0]);

                var otra = maquila.CrearEnvio(new EnvioMaquila { UsuarioId = u }, saco);
                // The cancelled shipment keeps M-000001, so the new one takes the next folio.
                Assert.Equal("M-000002", otra.Folio);
                Assert.Equal(EstatusEnvio.Enviado, otra.Estatus);
                // Only the new shipment's saco counts as in maquila, not the cancelled one.
                Assert.Single(maquila.PrendasEnMaquila(orden.Id));
            }
        }
    }
}
