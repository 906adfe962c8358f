/*
 * Exercises the session and recovery services of a fresh Equipo. The first test completes
 * first-run setup and checks login failures and the current user. It also covers role listing,
 * user creation rules, password update and deactivation, and then permission checks for a cajero.
 * The second test creates a recovery request for the admin. It shows that a reset carrying bytes
 * that are not the expected signature is refused and leaves both password and request unchanged.
 */
using System;
using System.Linq;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    [Collection(ColeccionEquipo.Nombre)]
    public class SesionTests
    {
        [Fact]
        public void EntraConSuClaveYSusPermisosYElAdministradorManejaUsuarios()
        {
            using (var e = new Equipo())
            {
                var sesion = e.App.Sesion;
                // First-run setup creates the admin account with the shared user name and password
                // used by later logins.
                new FirstRunService(e.App.Factory).Completar("Dueña", Equipo.Admin, Equipo.Clave, "Lavandería Sol", "", "", null);
                // A wrong password returns null and sets no current user.
                Assert.Null(sesion.IniciarSesion(Equipo.Admin, "otra"));
                Assert.Null(e.App.UsuarioActual);
                var admin = sesion.IniciarSesion(Equipo.Admin, Equipo.Clave);
                Assert.Same(admin, e.App.UsuarioActual);
                Assert.Equal("Administrador", admin.RolNombre);

                var cajero = sesion.ListarRoles().Single(r => r.Nombre == "Cajero");
                // Exactly these three roles are expected to exist after setup.
                Assert.Equal(new[] { "Administrador", "Cajero", "Encargado" }, sesion.ListarRoles().Select(r => r.Nombre).OrderBy(n => n));
                // A three-character password is refused, while four characters are accepted on the
                // next line.
                Assert.Throws<ArgumentException>(() => sesion.CrearUsuario("Luis", "luis", "123", cajero.Id, true));
                int id = sesion.CrearUsuario("Luis", "luis", "1234", cajero.Id, true);
                // " LUIS" collides with "luis", so the duplicate check ignores surrounding spaces
                // and letter case.
                Assert.Throws<InvalidOperationException>(() => sesion.CrearUsuario("Otro Luis", " LUIS", "1234", cajero.Id, true));

                // Sin contraseña nueva conserva la anterior; con ella, sólo vale la nueva.
                var luis = sesion.ListarUsuarios().Single(u => u.Id == id);
                luis.Nombre = "Luis Pérez";
                // A null password keeps the stored one, as the login with "1234" right after
                // shows.
                sesion.ActualizarUsuario(luis, null);
                // Login also trims the user name and ignores case; it leaves Luis as the current
                // user.
                Assert.Equal("Luis Pérez", sesion.IniciarSesion(" Luis ", "1234").Nombre);
                // Logs the admin back in, because a cajero may not manage users.
                sesion.IniciarSesion(Equipo.Admin, Equipo.Clave);
                sesion.ActualizarUsuario(sesion.ListarUsuarios().Single(u => u.Id == id), "abcd");
                Assert.Null(sesion.IniciarSesion("luis", "1234"));

                // Deactivating the admin account is refused.
                Assert.Throws<InvalidOperationException>(() => sesion.CambiarEstadoUsuario(admin.Id, false));
                sesion.CambiarEstadoUsuario(id, false);
                Assert.Null(sesion.IniciarSesion("luis", "abcd"));
                sesion.CambiarEstadoUsuario(id, true);

                // El cajero abre caja, pero no administra usuarios.
                Assert.NotNull(sesion.IniciarSesion("luis", "abcd"));
                Assert.True(sesion.TienePermiso("caja.abrir"));
                Assert.False(sesion.TienePermiso("usuarios.crear"));
                // ExigirPermiso throws instead of returning false.
                Assert.Throws<UnauthorizedAccessException>(() => sesion.ExigirPermiso("reportes.utilidad"));
                Assert.Throws<UnauthorizedAccessException>(() => sesion.CrearUsuario("Eva", "eva", "1234", cajero.Id, true));
                e.App.UsuarioActual = null;
                // With no current user, even a permission the cajero has is denied.
                Assert.False(sesion.TienePermiso("caja.abrir"));
            }
        }

        [Fact]
        public void PideCodigoASoporteYRechazaUnaAutorizacionQueSoporteNoFirmo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var recuperacion = e.App.RecuperacionSrv;
                // No request is active until one is created.
                Assert.Null(recuperacion.SolicitudActiva());
                // A reset with no active request is refused before the code is checked.
                Assert.Throws<InvalidOperationException>(() => recuperacion.Restablecer("ABCDE", "nueva1"));
                // A request for a user name that does not exist is refused.
                Assert.Throws<InvalidOperationException>(() => recuperacion.CrearSolicitud("nadie"));

                var codigo = recuperacion.CrearSolicitud(Equipo.Admin);
                Assert.Equal(codigo, recuperacion.SolicitudActiva());

                // La misma solicitud con 64 bytes que no son la firma del fabricante.
                var solicitud = Base32Crockford.Decodificar(codigo);
                // Appends bytes 1 through 64 to the real request bytes in place of a signature.
                var inventada = solicitud.Concat(Enumerable.Range(1, 64).Select(i => (byte)i)).ToArray();
                var ex = Assert.Throws<InvalidOperationException>(() =>
                    recuperacion.Restablecer(Base32Crockford.Agrupar(Base32Crockford.Codificar(inventada), 5), "nueva1"));
                Assert.Contains("autorización no es válida", ex.Message);
                // The real code with a three-character password still fails on password length.
                Assert.Throws<ArgumentException>(() => recuperacion.Restablecer(codigo, "123"));

                // After the refused resets, the old password still works, the new one does not,
                // and the request stays active.
                Assert.NotNull(e.App.Sesion.IniciarSesion(Equipo.Admin, Equipo.Clave));
                Assert.Null(e.App.Sesion.IniciarSesion(Equipo.Admin, "nueva1"));
                Assert.Equal(codigo, recuperacion.SolicitudActiva());
            }
        }
    }
}
