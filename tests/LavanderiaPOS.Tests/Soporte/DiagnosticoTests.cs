/*
 * Checks the diagnostic report that DatabaseSupport.Diagnose builds from a database file path. Two
 * accounts are inserted the same way the program's hasher would store them. The report must show
 * integrity, compatibility, per-account lines, a warning for the disabled account and table
 * counts. A path that does not exist must raise an IOException without creating a file.
 */
using System.IO;
using Dapper;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Services;
using LavanderiaPOS.Soporte;
using Xunit;

namespace LavanderiaPOS.Tests.Soporte
{
    public class DiagnosticoTests
    {
        /// <summary>Una cuenta como la crea SesionService.CrearUsuario: huella y sal de PasswordHasher.</summary>
        private static int Crear(BaseTemporal db, string nombre, string usuario, int rolId, bool activo)
        {
            // A real hash and salt let the report describe the credential as "formato válido".
            PasswordHasher.CrearHash("Clave-Segura1", out var hash, out var salt);
            return new UsuarioRepository(db.Factory).Crear(new Usuario
            { Nombre = nombre, NombreUsuario = usuario, PasswordHash = hash, Salt = salt, RolId = rolId, Activo = activo });
        }

        [Fact]
        public void InformaCuentasYConteosDeLaBaseDelProgramaYRechazaUnaRutaInexistente()
        {
            using (var db = new BaseTemporal())
            {
                // Role id 1 shows as Administrador and 3 as Cajero in the expected report lines.
                int admin = Crear(db, "Ana López", "ana", 1, true);
                int cajero = Crear(db, "Beto Ruiz", "beto", 3, false);

                var d = DatabaseSupport.Diagnose(db.Ruta);
                var texto = d.Text();

                Assert.Equal("ok", d.Integrity);
                Assert.True(d.Compatible);
                Assert.Contains($"ID {admin} | Usuario: ana | Nombre: Ana López | Rol: Administrador | Activa | Credencial: formato válido", texto);
                Assert.Contains($"ID {cajero} | Usuario: beto | Nombre: Beto Ruiz | Rol: Cajero | Desactivada | Credencial: formato válido", texto);
                Assert.Contains("• Cuenta desactivada: beto.", texto);
                // Only the two accounts made here exist, so the users count is 2.
                Assert.Contains("usuarios: 2", texto);
                using (var c = db.Factory.OpenConnection())
                    foreach (var t in new[] { "clientes", "ordenes", "categorias", "servicios" })
                        Assert.Contains(t + ": " + c.ExecuteScalar<long>("SELECT COUNT(*) FROM " + t), texto);

                var falta = Path.Combine(db.Carpeta, "no-existe.db");
                var ex = Assert.Throws<IOException>(() => DatabaseSupport.Diagnose(falta));
                Assert.Equal("No existe la base seleccionada. No se creará una nueva.", ex.Message);
                // The failed diagnosis must not leave a new empty database behind.
                Assert.False(File.Exists(falta));
            }
        }
    }
}
