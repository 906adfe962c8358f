using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dapper;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Red;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    [Collection(ColeccionNube.Nombre)]
    public class RespaldosNubeTests
    {
        private const string Clave = "clave-del-dueno";
        private readonly ServidorNubeFixture nube;
        private readonly string correo = "duena-" + Guid.NewGuid().ToString("N") + "@sol.mx";
        public RespaldosNubeTests(ServidorNubeFixture nube) { this.nube = nube; }

        /// <summary>La principal de Centro con dos copias confirmadas, pedidas a mano: la primera con un cliente, la segunda con dos.</summary>
        private async Task<CloudReply> CentroConDosCopias(Equipo e)
        {
            var dueno = await nube.Dueno("register", correo, Clave);
            e.Entrar();
            await e.App.Nube.Link(dueno, "Lavandería Sol", "Centro");
            // Sin copias automáticas: el tick de nube no se cruza con las pedidas.
            e.App.Nube.SetAutomaticSchedule(false, 15);
            e.Cliente("Cliente de la copia 1"); await e.App.Nube.Tick(true);
            e.Cliente("Cliente de la copia 2"); await e.App.Nube.Tick(true);
            return dueno;
        }

        private static string[] Clientes(System.Data.IDbConnection c) => c.Query<string>("SELECT nombre FROM clientes WHERE nombre LIKE '%copia%' ORDER BY nombre").ToArray();

        [Fact]
        public async Task RespaldaConElTickYAlPedirloConPausaYHorario()
        {
            var dueno = await nube.Dueno("register", correo, Clave);
            using (var e = new Equipo())
            {
                e.Entrar();
                var respaldos = e.App.Nube;
                await respaldos.Link(dueno, "Lavandería Sol", "Centro");
                Assert.Throws<ArgumentException>(() => respaldos.SetAutomaticSchedule(true, 2));
                respaldos.SetAutomaticSchedule(true, 5);
                Assert.Equal((true, 5), (respaldos.AutomaticEnabled, respaldos.AutomaticMinutes));

                // En pausa la copia queda en local, pendiente de envío.
                respaldos.SetCloudUploads(false);
                await respaldos.Tick(true);
                var enPausa = respaldos.Snapshot();
                Assert.StartsWith("Envíos de nube en pausa", enPausa.Stage);
                Assert.True(enPausa.Pending && File.Exists(enPausa.LocalPath));
                Assert.Empty(await respaldos.RemoteHistory());

                // Al reanudar, el tick periódico del programa la envía.
                respaldos.SetCloudUploads(true);
                var primera = (await ServidorNubeFixture.Esperar(() => respaldos.RemoteHistory(), h => h.Count > 0)).Single();
                Assert.Equal(BackupArchive.Digest(enPausa.LocalPath), primera.Sha256);

                // Respaldar ahora: otra copia confirmada al momento.
                e.Cliente("Después de la pausa");
                await respaldos.Tick(true);
                Assert.True(respaldos.Snapshot().UpToDate);
                Assert.Equal(2, (await respaldos.RemoteHistory()).Count);
            }
        }

        [Fact]
        public async Task ElHistorialMuestraLasCopiasConfirmadasYDescargaUnaVerificada()
        {
            using (var e = new Equipo())
            {
                // Un solo inicio de sesión, como CloudBackupForm: lo recuerda y quien lo pidió borra su token al terminar.
                var dueno = await CentroConDosCopias(e);
                e.App.CuentaNube.Remember(dueno);
                dueno.Token = null;
                // Como CloudStatusForm: consultar y después descargar, cada paso con el dueño recordado y borrando su token.
                var consulta = e.App.CuentaNube.Current();
                var historial = await e.App.Nube.RemoteHistory(consulta);
                consulta.Token = null;
                Assert.Equal(2, historial.Count);
                Assert.True(string.CompareOrdinal(historial[0].CreatedUtc, historial[1].CreatedUtc) > 0);

                // No escribe sobre un archivo que ya existe.
                var descarga = e.App.CuentaNube.Current();
                string destino = Path.Combine(e.Carpeta, "descarga.zip");
                File.WriteAllText(destino, "otro archivo");
                await Assert.ThrowsAsync<IOException>(() => new CloudBackupClient().Download(historial[1], descarga.Token, destino));
                Assert.Equal("otro archivo", File.ReadAllText(destino));
                File.Delete(destino);
                await new CloudBackupClient().Download(historial[1], descarga.Token, destino);
                var manifiesto = BackupArchive.Validate(destino, Path.Combine(e.Carpeta, "copia"));
                Assert.Equal(e.App.Nube.State().Branch.Id, manifiesto.BranchId);
                using (var c = e.App.Factory.OpenConnectionTo(Path.Combine(e.Carpeta, "copia", "lavanderia.db")))
                    Assert.Equal(new[] { "Cliente de la copia 1" }, Clientes(c));
            }
        }

        [Fact]
        public async Task RecuperaLaSucursalEnUnaComputadoraNuevaQueQuedaComoSuPrincipal()
        {
            using (var anterior = new Equipo())
            {
                await CentroConDosCopias(anterior);
                // La computadora nueva: un usuario sin datos y sin LAVANDERIAPOS_DB, como la encuentra el programa.
                string db = Environment.GetEnvironmentVariable("LAVANDERIAPOS_DB"), xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                string pc = Path.Combine(anterior.Carpeta, "pc-nueva");
                Environment.SetEnvironmentVariable("LAVANDERIAPOS_DB", null);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", pc);
                AppServices nueva = null;
                try
                {
                    // Lo que hace CloudRecoveryForm con la cuenta del dueño verificada y la copia elegida (la primera).
                    string destino = Path.GetDirectoryName(Path.GetFullPath(AppServices.RutaBaseDatosPredeterminada()));
                    var remoto = new CloudBackupClient();
                    var dueno = await nube.Dueno("login", correo, Clave);
                    var centro = (await remoto.Request("branches", dueno.Token)).Branches.Single();
                    var copia = (await remoto.Request("branches/" + centro.Id + "/backups", dueno.Token)).Backups.OrderBy(b => b.CreatedUtc).First();
                    string zip = Path.Combine(pc, "descarga.zip"), etapa = Path.Combine(pc, "etapa");
                    Directory.CreateDirectory(pc);
                    await remoto.Download(copia, dueno.Token, zip);
                    BackupPackageService.PrepareRestore(zip, etapa, dueno, centro);
                    var vinculo = await remoto.Request("branches/link", dueno.Token, new CloudLinkRequest { BranchId = centro.Id, DatabaseId = centro.DatabaseId, Machine = Environment.MachineName, ReplacePrimary = true });
                    CloudBackupService.ValidateLink(vinculo, dueno, centro.DatabaseId);
                    // Sólo en una carpeta vacía: una con datos no se sobrescribe.
                    Assert.True(CloudRecoveryForm.CanRestore(destino) && !CloudRecoveryForm.CanRestore(anterior.Carpeta));
                    Assert.Throws<InvalidOperationException>(() => BackupPackageService.InstallRestore(etapa, anterior.Carpeta));
                    BackupPackageService.InstallRestore(etapa, destino);
                    CloudBackupService.SaveState(destino, CloudBackupService.FromLink(vinculo, dueno));

                    // El programa abre la sucursal recuperada ya autorizada, y respalda.
                    nueva = new AppServices(new RedConfig());
                    Assert.NotNull(nueva.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
                    using (var c = nueva.Factory.OpenConnection()) Assert.Equal(new[] { "Cliente de la copia 1" }, Clientes(c));
                    Assert.Equal((centro.Id, 2), (nueva.Nube.State().Branch.Id, nueva.Nube.State().Branch.Generation));
                    await nueva.Nube.Tick(true);
                    Assert.True(nueva.Nube.Snapshot().UpToDate);
                }
                finally
                {
                    nueva?.Detener();
                    Environment.SetEnvironmentVariable("LAVANDERIAPOS_DB", db);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                }
                // La computadora anterior dejó de ser la principal.
                await Assert.ThrowsAsync<InvalidOperationException>(() => anterior.App.Nube.Tick(true));
            }
        }
    }
}
