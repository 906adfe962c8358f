/*
 * These tests drive the real setup, login, main-window and cash-cut screens. Each test builds a
 * fresh Equipo, opens a form and uses the Pantalla and Modales helpers to type, press and answer
 * dialogs, then checks both the visible texts and the state held in e.App. Modales answers modal
 * windows in the order they appear. It records each MessageBox text in Avisos and answers it with
 * Respuesta, so the queued step lambdas must match the order in which the screen opens its other
 * windows.
 */
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;
using static LavanderiaPOS.Tests.Formularios.Modales;
using static LavanderiaPOS.Tests.Formularios.Pantalla;

namespace LavanderiaPOS.Tests.Formularios
{
    /// <summary>
    /// Modales scans the process-wide Application.OpenForms, so tests that ran at the same time
    /// could answer each other's dialogs. Sharing one named collection makes xUnit run them one
    /// after another.
    /// </summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class InicioYCajaTests
    {
        [Fact]
        public void ElAsistenteCreaAlAdministradorYElNegocioYEntraALaVentanaPrincipal()
        {
            using (var e = new Equipo())
            using (var asistente = new AsistenteInicialForm(e.App))
            {
                Mostrar(asistente);
                // Escribir fills text boxes in the order they were added, here name, user,
                // password and confirmation. The two passwords differ so the first Continue is
                // rejected.
                Escribir(asistente, "Ana Admin", "ana", "clave1", "clave2");
                Pulsar(asistente, "ContinuarInicial");
                Assert.Contains("Las contraseñas no coinciden.", Textos(asistente));
                // Null skips a box, so only the confirmation is retyped to match the password.
                Escribir(asistente, null, null, null, "clave1");
                // The first press accepts the user step. The second reaches the business step with
                // its name still empty, which produces the checked message.
                Pulsar(asistente, "ContinuarInicial");
                Pulsar(asistente, "ContinuarInicial");
                Assert.Contains("Escribe el nombre del negocio.", Textos(asistente));
                EscribirEn(asistente, "NombreNegocioInicial", "Lavandería Sol");
                Pulsar(asistente, "ContinuarInicial");
                // The services step is skipped, so setup finishes without creating any catalogue
                // entries.
                Pulsar(asistente, "OmitirServicios");

                Assert.Equal(DialogResult.OK, asistente.DialogResult);
                Assert.True(asistente.AutenticadoEnEstaInstalacion);
                // The user created by the wizard is the one left logged in, with the administrator
                // role.
                Assert.Equal("Administrador", e.App.UsuarioActual.RolNombre);
                using (var principal = new PrincipalForm(e.App))
                {
                    Assert.Contains("Mi Lavandería · Lavandería Sol", Textos(principal));
                    // Setup never opens a cash register, so the status text must report it closed.
                    Assert.Contains(Textos(principal), t => t.StartsWith("Usuario: Ana Admin") && t.Contains("Caja cerrada"));
                }
            }
        }

        [Fact]
        public void ElLoginRechazaLaClaveErroneaPideCodigoASoporteYEntraYLaVentanaCierraSesion()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // Entrar logs in the admin, and clearing UsuarioActual leaves the login screen to
                // start from a logged-out state.
                e.App.UsuarioActual = null;
                string codigo = null;
                // Respuesta = No answers the recovery question with No. Per the comment below,
                // that picks provider-assisted recovery, whose form is handled by the single
                // queued step.
                using (var login = new LoginForm(e.App))
                using (var modales = new Modales(recuperar =>
                {
                    Pulsar(recuperar, "Generar código");
                    // The request code shown on the recovery form is captured so it can be
                    // compared with the service afterwards.
                    codigo = Campo<TextBox>(recuperar, "Código de solicitud").Text;
                    recuperar.Close();
                }) { Respuesta = DialogResult.No })
                {
                    Mostrar(login);
                    Escribir(login, Equipo.Admin, "otra");
                    Aceptar(login);
                    Assert.Contains("Usuario o contraseña incorrectos. Revise sus datos o use Recuperar contraseña.", Textos(login));
                    // A rejected password must leave no user logged in.
                    Assert.Null(e.App.UsuarioActual);
                    // «No» a la pregunta: recuperación con ayuda del proveedor, para el usuario escrito.
                    Pulsar(login, "Recuperar mi acceso · correo o ayuda");
                    Assert.Null(modales.Falla);
                    // The code displayed to the user must be the same request the recovery service
                    // holds as active.
                    Assert.Equal(e.App.RecuperacionSrv.SolicitudActiva(), codigo);
                    // Null keeps the typed user name, and only the password is corrected.
                    Escribir(login, null, Equipo.Clave);
                    Aceptar(login);
                    Assert.Equal(DialogResult.OK, login.DialogResult);
                    Assert.Equal(Equipo.Admin, e.App.UsuarioActual.NombreUsuario);
                }
                using (var principal = new PrincipalForm(e.App))
                {
                    Mostrar(principal);
                    Pulsar(principal, "Cerrar sesión");
                    // Closing the session both sets CerroSesion and hides the window.
                    Assert.True(principal.CerroSesion && !principal.Visible);
                }
            }
        }

        [Fact]
        public void LaVentanaPrincipalPideAbrirLaCajaYLaAbreConSuFondo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                using (var principal = new PrincipalForm(e.App))
                using (var modales = new Modales(apertura => { Escribir(apertura, "quinientos"); Aceptar(apertura); Escribir(apertura, "500"); Aceptar(apertura); }))
                {
                    Mostrar(principal);
                    // With no open register, starting an order only warns, which becomes the first
                    // entry in Avisos.
                    Pulsar(principal, "Nueva orden");
                    Pulsar(principal, "Abrir caja");
                    Pulsar(principal, "Abrir caja");
                    Assert.Null(modales.Falla);
                    // The warning about starting an order comes first, then the rejection of the
                    // non-numeric fund. A valid fund produces no further MessageBox.
                    Assert.Equal(new[] { "Abre la caja antes de continuar.", "Ingrese un fondo inicial válido." }, modales.Avisos);
                    Assert.Equal(500m, e.App.CajaSrv.CajaAbierta().FondoInicial);
                    Assert.Contains(Textos(principal), t => t.Contains("Caja abierta"));
                }
            }
        }

        [Fact]
        public void ElCorteMuestraLoEsperadoRegistraUnRetiroYCierraConLaDiferencia()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // Opens the register with a 500 fund and then records a 120 cash order. The
                // expected cash is therefore 500 + 120 = 620.
                e.App.CajaSrv.AbrirCaja(500, "");
                e.Orden(e.Cliente(), 120, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                using (var corte = new CorteCajaForm(e.App))
                using (var modales = new Modales(retiro => { Escribir(retiro, "Retiro a caja fuerte", "200"); Aceptar(retiro); }))
                {
                    Mostrar(corte);
                    Assert.Contains("$620.00", Textos(corte));
                    // The queued step records a 200 withdrawal, so expected cash drops to 620 -
                    // 200 = 420.
                    Pulsar(corte, "Registrar gasto / retiro");
                    Assert.Contains("$420.00", Textos(corte));
                    // Counting 400 against the expected 420 gives a difference of 400 - 420 = -20.
                    Escribir(corte, "400");
                    Assert.Contains("-$20.00", Textos(corte));
                    Aceptar(corte);
                    Assert.Null(modales.Falla);
                    // The confirmation question gets the default Yes, and then the closing message
                    // reports the same difference.
                    Assert.Equal(new[] { "¿Cerrar la caja? Esta acción no se puede deshacer.", "Caja cerrada. Diferencia: -$20.00" }, modales.Avisos);
                    Assert.False(e.App.HayCajaAbierta);
                }
            }
        }
    }
}
