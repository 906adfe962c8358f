/*
 * Tests DatabaseInitializer on two kinds of SQLite file. The file BaseTemporal prepares must
 * already hold every listed table and the configuracion_negocio row with id 1. A file from another
 * application must be rejected with InvalidDataException and left as it was.
 */
using System.IO;
using System.Linq;
using Dapper;
using LavanderiaPOS.Data;
using Xunit;

namespace LavanderiaPOS.Tests.Data
{
    public class DatabaseInitializerTests
    {
        [Fact]
        public void CreaLaBaseNuevaYVuelveACorrerSobreElMismoArchivo()
        {
            using (var db = new BaseTemporal())
            {
                // On a file that is already initialized EnsureCreated returns false, and the
                // checks that follow confirm the schema and the default business row are in place.
                Assert.False(new DatabaseInitializer(db.Factory).EnsureCreated());
                using (var c = db.Factory.OpenConnection())
                {
                    var tablas = c.Query<string>("SELECT name FROM sqlite_master WHERE type='table'").ToList();
                    foreach (var t in new[] { "usuarios", "roles", "permisos", "ordenes", "orden_detalle", "pagos", "abonos",
                        "caja_aperturas", "caja_cortes", "envios_maquila", "envio_maquila_detalle", "app_estado",
                        "configuracion_negocio", "configuracion_ticket", "configuracion_respaldo" })
                        Assert.Contains(t, tablas);
                    Assert.Equal(1, c.ExecuteScalar<int>("SELECT count(*) FROM configuracion_negocio WHERE id=1"));
                }
            }
        }

        [Fact]
        public void RechazaUnArchivoDeOtraAplicacionSinTocarlo()
        {
            using (var db = new BaseTemporal())
            {
                var ajena = new SqliteConnectionFactory(Path.Combine(db.Carpeta, "otra.db"));
                using (var c = ajena.OpenConnection())
                    c.Execute("CREATE TABLE usuarios (id INTEGER PRIMARY KEY, correo TEXT)");

                Assert.Throws<InvalidDataException>(() => new DatabaseInitializer(ajena).EnsureCreated());
                // After the rejection the file still holds only that one table, so nothing was
                // created in it.
                using (var c = ajena.OpenConnection())
                    Assert.Equal(new[] { "usuarios" }, c.Query<string>("SELECT name FROM sqlite_master WHERE type='table'"));
            }
        }
    }
}
