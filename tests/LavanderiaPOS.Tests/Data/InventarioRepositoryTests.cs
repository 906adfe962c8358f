/*
 * Follows one inventoried item through an entry, an exit and a count adjustment. At each step it
 * checks the stock returned, when the item shows as low, and the movement log for a time window.
 * It also checks that Inventariables() returns the item with its barcode and current stock.
 */
using System;
using System.Linq;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class InventarioRepositoryTests
    {
        [Fact]
        public void EntradaSalidaYAjusteLlevanLaExistenciaYSusMovimientos()
        {
            using (var db = new BaseTemporal())
            {
                var inventario = new InventarioRepository(db.Factory);
                int u = Alta.Usuario(db);
                int jabon = new CatalogoRepository(db.Factory).CrearServicio(new Servicio
                {
                    CategoriaId = 1, Nombre = "Jabón 1 kg", Precio = 45, Unidad = "pieza", EsInventariable = true,
                    Stock = 10, StockMinimo = 5, CodigoBarras = "7501234567890", Activo = true
                });

                // 10 in stock plus 5 gives 15. The exit on the next line passes a negative
                // quantity, so 15 − 12 = 3.
                Assert.Equal(15m, inventario.AplicarMovimiento(jabon, "entrada", 5, "compra", "F-1", u));
                Assert.Equal(3m, inventario.AplicarMovimiento(jabon, "salida", -12, "uso", null, u));
                // 3 is below StockMinimo 5, so the item is low; after the adjustment to 9 it no
                // longer is.
                Assert.Contains(inventario.Bajos(), s => s.Id == jabon);
                Assert.Equal(9m, inventario.AjustarExistencia(jabon, 9, "conteo", u));
                Assert.DoesNotContain(inventario.Bajos(), s => s.Id == jabon);

                var movs = inventario.Movimientos(jabon, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
                Assert.Equal(3, movs.Count);
                // The adjustment sets an absolute stock, and its movement records the difference:
                // 9 − 3 = 6.
                var ajuste = movs.Single(m => m.Tipo == "ajuste");
                Assert.Equal(6m, ajuste.Cantidad);
                Assert.Equal(9m, ajuste.ExistenciaResultante);

                // La búsqueda por código de barras de la recepción compartida lee Inventariables().
                var hallado = inventario.Inventariables().Single(s => s.CodigoBarras == "7501234567890");
                Assert.Equal(jabon, hallado.Id);
                Assert.Equal(9m, hallado.Stock);
            }
        }
    }
}
