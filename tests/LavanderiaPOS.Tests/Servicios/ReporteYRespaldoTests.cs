/*
 * Runs two end-to-end scenarios on the application services of a fresh Equipo. In the first, one
 * day of activity is recorded: caja, orders, courtesy, maquila, commission, delivery and an
 * expense. Every available report is then checked to produce well-formed rows and a CSV whose
 * header matches its columns. In the second, a backup is taken and a foreign SQLite file is
 * refused. Restoring the backup must discard later changes.
 */
using System;
using System.IO;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel with each other.
    /// </summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class ReporteYRespaldoTests
    {
        [Fact]
        public void CadaReporteSeGeneraYSeExportaConLasFilasDelDia()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var neg = e.App.ConfiguracionSrv.ObtenerNegocio();
                // A nonzero daily commission with no tolerance days lets the overdue order created
                // below receive a commission.
                neg.ComisionEstanciaDia = 5; neg.DiasTolerancia = 0;
                e.App.ConfiguracionSrv.GuardarNegocio(neg);
                e.App.CajaSrv.AbrirCaja(500, "");
                int cliente = e.Cliente();
                // Stock 3 starts under the minimum of 5.
                var jabon = e.Servicio("Jabón", 15, stock: 3, minimo: 5);
                var saco = e.Servicio("Tintorería saco", 80, 3);

                // Una orden con descuento, cortesía y una prenda en maquila; otra con comisión, entregada.
                var pendiente = new Orden { ClienteId = cliente, Descuento = 10 };
                pendiente.Detalle.AddRange(new[] { Equipo.Renglon(saco, 2), Equipo.Renglon(jabon, 1) });
                e.App.OrdenSrv.CrearOrden(pendiente, 50, MetodoPago.Efectivo);
                e.App.CobroSrv.AplicarCortesia(pendiente, 5, "cliente frecuente");
                // Every line that PorEnviar lists is gathered by its detail id and sent in one
                // envio.
                e.App.MaquilaSrv.CrearEnvio(null, null, e.App.MaquilaSrv.PorEnviar().Select(p => p.OrdenDetalleId).ToList());
                var entregada = new Orden { ClienteId = cliente, FechaEstimadaEntrega = DateTime.Today.AddDays(-2) };
                entregada.Detalle.Add(Equipo.Renglon(jabon, 1));
                // The order is created with nothing paid on credit; 25 is charged by card later at
                // delivery.
                e.App.OrdenSrv.CrearOrden(entregada, 0, MetodoPago.Credito);
                e.App.OrdenSrv.AplicarComisionEstancia(entregada);
                e.App.CobroSrv.Entregar(entregada, 25, MetodoPago.Tarjeta, false);
                e.App.GastoSrv.Registrar(new Gasto { CategoriaGastoId = 4, Concepto = "Gas", Monto = 40, MetodoPago = MetodoPago.Efectivo });
                e.App.CajaSrv.CerrarCaja(510, "");

                // Every available report is generated for today only, and each must return rows,
                // so the activity above has to feed all of them.
                var reportes = e.App.ReporteSrv.Disponibles();
                Assert.Contains(reportes, r => r.Nombre == "Ganancias y cobros");
                Assert.Contains(reportes, r => r.Nombre == "Utilidad estimada");
                foreach (var d in reportes)
                {
                    var r = d.Generar(DateTime.Today, DateTime.Today);
                    Assert.True(r.Filas.Count > 0, d.Nombre + " no tiene filas");
                    // Each row must hold exactly one value per column.
                    Assert.All(r.Filas, f => Assert.Equal(r.Columnas.Count, f.Length));
                    var csv = Path.Combine(e.Carpeta, "reporte.csv");
                    ReporteExporter.ToCsv(r, csv);
                    // The first CSV line must equal the column titles joined by commas; a leading
                    // U+FEFF byte-order mark is stripped before comparing.
                    Assert.Equal(string.Join(",", r.Columnas.Select(c => c.Titulo)), File.ReadLines(csv).First().TrimStart('\uFEFF'));
                }
            }
        }

        [Fact]
        public void RespaldaYRestauraLaBaseYRechazaUnArchivoQueNoEsRespaldo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var respaldo = e.App.BackupSrv;
                // With no folder given yet, a backup is refused; passing a folder below also
                // stores it in the configuration.
                Assert.Throws<InvalidOperationException>(() => respaldo.Respaldar());
                e.Cliente("Antes del respaldo");
                var archivo = respaldo.Respaldar(Path.Combine(e.Carpeta, "respaldos"));
                Assert.True(File.Exists(archivo));
                Assert.Equal(Path.Combine(e.Carpeta, "respaldos"), respaldo.Configuracion().Carpeta);
                // UltimoRespaldo is nullable, so ?.Date turns a missing value into a failed
                // comparison instead of an exception.
                Assert.Equal(DateTime.Today, respaldo.Configuracion().UltimoRespaldo?.Date);
                // This client exists only after the backup, so restoring must remove it.
                e.Cliente("Después del respaldo");

                // Una base SQLite que no es de Mi Lavandería no se restaura.
                var ajeno = Path.Combine(e.Carpeta, "ajeno.db");
                // Builds a separate SQLite file through the same factory, holding one unrelated
                // table.
                using (var c = e.App.Factory.OpenConnectionTo(ajeno))
                using (var cmd = c.CreateCommand()) { cmd.CommandText = "CREATE TABLE notas(texto)"; cmd.ExecuteNonQuery(); }
                Assert.Throws<InvalidDataException>(() => respaldo.Restaurar(ajeno));
                // The refused restore must leave current data untouched: both clients are still
                // found.
                Assert.Equal(2, e.App.ClienteSrv.Buscar("respaldo").Count);

                respaldo.Restaurar(archivo);
                Assert.Equal(new[] { "Antes del respaldo" }, e.App.ClienteSrv.Buscar("respaldo").Select(c => c.Nombre));
                // The restored base still holds the admin account created at setup.
                Assert.NotNull(e.App.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
            }
        }
    }
}
