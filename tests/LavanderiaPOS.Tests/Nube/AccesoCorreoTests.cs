/*
 * Tests password recovery for the administrator against the cloud server started by
 * ServidorNubeFixture, first with an emailed six-digit code and then offline with an emergency
 * code. The account's email is verified first, and that verification yields the emergency codes.
 * Each reset is checked by which passwords still log in. The test ends by flushing pending notices
 * and reading the newest mailbox file for the address.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    /// <summary>
    /// The Nube collection injects the shared server fixture and keeps other tests from running
    /// while environment variables change.
    /// </summary>
    [Collection(ColeccionNube.Nombre)]
    public class AccesoCorreoTests
    {
        private readonly ServidorNubeFixture nube;
        public AccesoCorreoTests(ServidorNubeFixture nube) { this.nube = nube; }

        [Fact]
        public async Task RecuperaLaContrasenaConElCodigoDelCorreoYSinInternetConUnCodigoDeEmergencia()
        {
            const string correo = "recupera@lavanderia.test";
            using (var e = new Equipo())
            {
                e.Entrar();
                var acceso = e.App.CorreoAcceso;
                var verificacion = await acceso.BeginVerification(correo);
                var emergencia = (await acceso.Verify(verificacion.RequestId, nube.Codigo(correo))).EmergencyCodes;
                e.App.UsuarioActual = null;

                // Por correo: un código equivocado no cambia la contraseña; el del correo sí.
                var solicitud = await acceso.BeginReset(correo, 0);
                string codigo = nube.Codigo(correo);
                // Builds a wrong code that is never equal to the real one: 123456 becomes 123457,
                // and 999999 wraps to 0, which "D6" writes as 000000.
                string otro = ((int.Parse(codigo, CultureInfo.InvariantCulture) + 1) % 1000000).ToString("D6");
                await Assert.ThrowsAsync<InvalidOperationException>(() => acceso.Reset(solicitud.RequestId, otro, "nueva1", "nueva1"));
                // The old password still logging in shows the rejected code changed nothing.
                Assert.NotNull(e.App.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
                Assert.Equal(Equipo.Admin, (await acceso.Reset(solicitud.RequestId, codigo, "nueva1", "nueva1")).Username);
                Assert.Null(e.App.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
                Assert.NotNull(e.App.Sesion.IniciarSesion(Equipo.Admin, "nueva1"));

                // Sin internet: un código que no es de este equipo se rechaza; uno de los suyos sirve una sola vez.
                Assert.Throws<InvalidOperationException>(() => acceso.ResetOffline("AAAA-BBBB", "otra12", "otra12"));
                // The code is lowercased to check that case is ignored; reusing it just below must
                // fail because each code works only once.
                acceso.ResetOffline(emergencia[0].ToLowerInvariant(), "otra12", "otra12");
                Assert.NotNull(e.App.Sesion.IniciarSesion(Equipo.Admin, "otra12"));
                Assert.Throws<InvalidOperationException>(() => acceso.ResetOffline(emergencia[0], "otra34", "otra34"));

                // Con conexión, el aviso del cambio llega al servicio, que lo firma y avisa al correo.
                await acceso.FlushNotifications();
                // Sorting the names ordinally, as Codigo does, picks the newest notice for this
                // address.
                var aviso = Directory.GetFiles(Path.Combine(nube.Datos, "buzon"), "*-" + correo + ".txt").OrderBy(f => f, StringComparer.Ordinal).Last();
                Assert.Contains("se cambió con un código de emergencia", File.ReadAllText(aviso));
            }
        }
    }
}
