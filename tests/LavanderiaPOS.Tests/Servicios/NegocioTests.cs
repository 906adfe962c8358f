/*
 * Checks the catalogue and bookkeeping services through a fresh `Equipo` per test. These cover
 * clients, catalogue, suppliers, purchases, expenses, inventory and outsourced work. Several tests
 * open a cash register first. Cash purchases and expenses must then appear in its expected total,
 * while card or transfer ones must not. Date-range queries use today through tomorrow, so they
 * catch only rows created during the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    /// <summary>Clientes, catálogo, proveedores, compras, gastos, inventario y maquila por sus servicios.</summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class NegocioTests
    {
        private static readonly DateTime Hoy = DateTime.Today, Manana = DateTime.Today.AddDays(1);

        [Fact]
        public void DaDeAltaBuscaYCorrigeClientes()
        {
            using (var e = new Equipo())
            {
                var clientes = e.App.ClienteSrv;
                // A name of only spaces counts as empty and is refused.
                Assert.Throws<InvalidOperationException>(() => clientes.Crear(new Cliente { Nombre = "  " }));
                int ana = e.Cliente("Ana López");
                e.Cliente("Beto");
                // The search matches part of the name regardless of case, and a later search
                // matches part of the phone.
                var c = clientes.Buscar("lópez").Single();
                Assert.Equal(ana, c.Id);
                c.Telefono = "5559990000";
                clientes.Actualizar(c);
                Assert.Equal(ana, clientes.Buscar("9990").Single().Id);
                c.Nombre = "";
                Assert.Throws<InvalidOperationException>(() => clientes.Actualizar(c));
                // A refused update leaves the stored name unchanged.
                Assert.Equal("Ana López", clientes.Obtener(ana).Nombre);
            }
        }

        [Fact]
        public void ElCatalogoGuardaCategoriasServiciosPreciosYCodigos()
        {
            using (var e = new Equipo())
            {
                var catalogo = e.App.CatalogoSrv;
                int cat = catalogo.CrearCategoria(new Categoria { Nombre = "Edredones", Color = "#000000", Orden = 9, Activo = true });
                var s = e.Servicio("Edredón matrimonial", 180, cat);
                s.CodigoBarras = "7501";
                s.Precio = 200;
                catalogo.Actualizar(s);
                Assert.Equal(200m, catalogo.PorCodigoBarras("7501").Precio);
                // The second argument is an id to exclude. The code exists only on this service
                // itself, so excluding it gives false. Passing 0, as for a new service, gives
                // true.
                Assert.False(catalogo.CodigoBarrasExiste("7501", s.Id));
                Assert.True(catalogo.CodigoBarrasExiste("7501", 0));

                var individual = e.Servicio("Edredón individual", 150, cat);
                individual.Activo = false;
                catalogo.Actualizar(individual);
                // The inactive service is left out of the category's list.
                Assert.Equal(new[] { "Edredón matrimonial" }, catalogo.Servicios(cat).Select(x => x.Nombre));
                var categoria = catalogo.ObtenerCategoria(cat);
                categoria.Activo = false;
                catalogo.ActualizarCategoria(categoria);
                Assert.DoesNotContain(catalogo.Categorias(), x => x.Id == cat);
                // Inactive categories are hidden by default and shown when `false` is passed.
                Assert.Contains(catalogo.Categorias(false), x => x.Id == cat);
            }
        }

        [Fact]
        public void LosProveedoresSeDanDeAltaYDeBaja()
        {
            using (var e = new Equipo())
            {
                var proveedores = e.App.ProveedorSrv;
                Assert.Throws<InvalidOperationException>(() => proveedores.Crear(new Proveedor { Nombre = "" }));
                int id = proveedores.Crear(new Proveedor { Nombre = "Químicos del Norte", Activo = true });
                var p = proveedores.Listar().Single();
                p.Activo = false;
                proveedores.Actualizar(p);
                Assert.Empty(proveedores.Listar());
                Assert.Equal(id, proveedores.Listar(false).Single().Id);
            }
        }

        [Fact]
        public void LaCompraEntraAlInventarioYLaDeEfectivoSaleDeLaCaja()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.Sesion.CrearUsuario("Luis", "luis", "1234", 3, true); // Cajero
                var jabon = e.Servicio("Jabón", 15, stock: 2);
                int prov = e.App.ProveedorSrv.Crear(new Proveedor { Nombre = "Químicos del Norte", Activo = true });
                e.App.CajaSrv.AbrirCaja(500, "");
                // A purchase with no detail lines is refused.
                Assert.Throws<InvalidOperationException>(() => e.App.CompraSrv.Registrar(new Compra { ProveedorId = prov }));

                var compra = new Compra { ProveedorId = prov, MetodoPago = MetodoPago.Efectivo };
                compra.Detalle.Add(new CompraDetalle { ServicioId = jabon.Id, Descripcion = "Jabón", Cantidad = 10, CostoUnitario = 2.5m });
                compra.Detalle.Add(new CompraDetalle { Descripcion = "Ganchos", Cantidad = 3, CostoUnitario = 4 });
                int id = e.App.CompraSrv.Registrar(compra);
                // The total is 10 × 2.5 + 3 × 4 = 37. Only the line with a `ServicioId` adds stock
                // (2 + 10 = 12). Paid in cash, it leaves 500 − 37 = 463 expected in the register.
                Assert.Equal(37m, e.App.CompraSrv.Obtener(id).Total);
                Assert.Equal(12m, e.Existencia(jabon.Id));
                Assert.Equal(463m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);

                var tarjeta = new Compra { ProveedorId = prov, MetodoPago = MetodoPago.Tarjeta };
                tarjeta.Detalle.Add(new CompraDetalle { ServicioId = jabon.Id, Descripcion = "Jabón", Cantidad = 1, CostoUnitario = 3 });
                e.App.CompraSrv.Registrar(tarjeta);
                // A card purchase still adds stock, but the expected cash stays at 463.
                Assert.Equal(13m, e.Existencia(jabon.Id));
                Assert.Equal(463m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);
                Assert.Equal(new[] { 37m, 3m }, e.App.CompraSrv.Listar(Hoy, Manana).OrderBy(c => c.Id).Select(c => c.Total));

                e.App.Sesion.IniciarSesion("luis", "1234");
                // The cashier role may not register purchases.
                Assert.Throws<UnauthorizedAccessException>(() => e.App.CompraSrv.Registrar(tarjeta));
            }
        }

        [Fact]
        public void ElGastoEnEfectivoSaleDeLaCajaAbierta()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var gastos = e.App.GastoSrv;
                // Expenses with a zero amount or a blank concept are refused.
                Assert.Throws<InvalidOperationException>(() => gastos.Registrar(new Gasto { Concepto = "Luz", Monto = 0 }));
                Assert.Throws<InvalidOperationException>(() => gastos.Registrar(new Gasto { Concepto = " ", Monto = 10 }));
                // Recorded before any register is open, so it creates no cash movement but still
                // counts toward the total.
                gastos.Registrar(new Gasto { CategoriaGastoId = 2, Concepto = "Luz de mayo", Monto = 300, MetodoPago = MetodoPago.Efectivo });
                var apertura = e.App.CajaSrv.AbrirCaja(500, "");
                gastos.Registrar(new Gasto { CategoriaGastoId = 4, Concepto = "Gas", Monto = 120, MetodoPago = MetodoPago.Efectivo });
                gastos.Registrar(new Gasto { CategoriaGastoId = 1, Concepto = "Renta", Monto = 4000, MetodoPago = MetodoPago.Transferencia });

                // 300 + 120 + 4000 = 4420 across all payment methods.
                Assert.Equal(4420m, gastos.Total(Hoy, Manana));
                Assert.Equal(new[] { "Gas", "Luz", "Renta" }, gastos.Listar(Hoy, Manana).Select(g => g.CategoriaNombre).OrderBy(n => n));
                // Only the cash expense made while the register was open becomes a movement. That
                // leaves 500 − 120 = 380 expected.
                var mov = e.App.Caja.ListarMovimientos(apertura.Id).Single();
                Assert.Equal(120m, mov.Monto);
                Assert.Equal(380m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);
            }
        }

        [Fact]
        public void ElInventarioRegistraEntradasSalidasAjustesYAvisaLoBajo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var inv = e.App.InventarioSrv;
                var suavizante = e.Servicio("Suavizante", 30, stock: 4, minimo: 3);
                e.Servicio("Planchado", 20);
                // Only services created with a stock value are listed as inventoried.
                Assert.Equal(new[] { "Suavizante" }, inv.Inventariables().Select(s => s.Nombre));
                // The entry is given as −5 yet raises stock from 4 to 9, so the quantity is taken
                // as 5.
                Assert.Equal(9m, inv.Entrada(suavizante.Id, -5, "Reposición"));
                Assert.Equal(7m, inv.Salida(suavizante.Id, 2, "Merma"));
                Assert.Empty(inv.Bajos());
                // `Ajustar` sets the stock to the counted value. At 3, equal to the minimum, the
                // service now appears as low.
                Assert.Equal(3m, inv.Ajustar(suavizante.Id, 3, "Conteo físico"));
                Assert.Equal(suavizante.Id, inv.Bajos().Single().Id);
                Assert.Equal(new[] { "entrada", "salida", "ajuste" },
                    inv.Movimientos(suavizante.Id, Hoy, Manana).OrderBy(m => m.Id).Select(m => m.Tipo));
            }
        }

        [Fact]
        public void LaMaquilaEnviaRegresaPorCantidadYCancelaSoloSinRegresos()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var maquila = e.App.MaquilaSrv;
                var saco = e.Servicio("Tintorería saco", 80, 3);
                // The two dry-cleaning lines, quantities 3 and 1, count as pending to send.
                // Passing true as the second argument widens the list to all three lines.
                var orden = e.Orden(e.Cliente(), 0, MetodoPago.Credito, Equipo.Renglon(saco, 3), Equipo.Renglon(saco, 1),
                    Equipo.Renglon(e.Servicio("Lavado por kilo", 25), 2));
                Assert.Equal(2, maquila.PorEnviar().Count);
                Assert.Equal(3, maquila.PorEnviar(null, true).Count);
                Assert.Throws<InvalidOperationException>(() => maquila.CrearEnvio(null, null, new List<int>()));

                int destino = maquila.GuardarDestino(new DestinoMaquila { Nombre = "Tintorería Central", Activo = true });
                var ids = maquila.PorEnviar().Select(p => p.OrdenDetalleId).ToList();
                // One shipment per line, so the order has two garments out.
                var envio = maquila.CrearEnvio(destino, "urgente", ids.Take(1).ToList());
                var otro = maquila.CrearEnvio(destino, null, ids.Skip(1).ToList());
                Assert.Equal("Tintorería Central", envio.DestinoNombre);
                Assert.Equal(2, maquila.PrendasFuera(orden.Id).Count);

                var prenda = envio.Detalle.Single();
                // Returning 1 of the 3 pieces leaves the shipment partial. A shipment with any
                // return can no longer be cancelled.
                maquila.RegistrarCantidades(envio.Id, new List<RegresoMaquilaCantidad> { new RegresoMaquilaCantidad { DetalleId = prenda.Id, Cantidad = 1 } });
                Assert.Equal(EstatusEnvio.Parcial, maquila.Obtener(envio.Id).Estatus);
                Assert.Throws<InvalidOperationException>(() => maquila.Cancelar(envio.Id, "error"));
                // Marking the return completes the remaining pieces. A second call is refused, and
                // the history holds the partial and the final return.
                Assert.Equal(1, maquila.MarcarRegreso(envio.Id, null));
                Assert.Throws<InvalidOperationException>(() => maquila.MarcarRegreso(envio.Id, null));
                Assert.Equal(EstatusEnvio.Regresado, maquila.Obtener(envio.Id).Estatus);
                Assert.Equal(2, maquila.HistorialRegresos(envio.Id).Count);

                maquila.Cancelar(otro.Id, "se envió por error");
                Assert.Equal(new[] { envio.Id }, maquila.Envios(false).Where(x => x.Estatus != EstatusEnvio.Cancelado).Select(x => x.Id));
                Assert.Empty(maquila.Envios(true));
                // Cancelling the other shipment puts its line back in the pending list.
                Assert.Single(maquila.PorEnviar());
            }
        }
    }
}
