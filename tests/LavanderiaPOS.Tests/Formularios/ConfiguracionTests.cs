/*
 * Drives the configuration screens and the support center through their forms. It covers business
 * and ticket settings with a preview, user accounts, the network mode choice, the activity log,
 * local backup and restore, and the help portal. As in the catalog tests, each test signs in on a
 * fresh Equipo, answers the dialogs a form opens with Modales handlers, and checks collected
 * messages, grid rows and stored settings. The support test instead puts a stub opener first on
 * PATH and waits for the file that opener writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Services.Red;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;
using static LavanderiaPOS.Tests.Formularios.Modales;
using static LavanderiaPOS.Tests.Formularios.Pantalla;

namespace LavanderiaPOS.Tests.Formularios
{
    /// <summary>Configuración (negocio, tickets, usuarios, bitácora, respaldo local) y el centro de soporte.</summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class ConfiguracionTests
    {
        [Fact]
        public void DesdeConfiguracionSeGuardanElNegocioYElTicketYSeVeSuVistaPrevia()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                Size vista = Size.Empty;
                using (var configuracion = new ConfiguracionForm(e.App))
                using (var modales = new Modales(
                    negocio => { Escribir(negocio, null, "Av. Juárez 100", "5550001111", null, null, "diez"); Aceptar(negocio); Escribir(negocio, null, null, null, null, null, "10"); Aceptar(negocio); },
                    ticket => { Escribir(ticket, null, "Vuelva pronto"); Pulsar(ticket, "Vista previa"); Aceptar(ticket); },
                    previa => { vista = Controles(previa).OfType<PictureBox>().Single().Image.Size; previa.Close(); }))
                {
                    Mostrar(configuracion);
                    // The negocio handler first types "diez" as the daily commission, which gives
                    // the single warning, then 10; null entries keep the stored name and other
                    // fields.
                    Pulsar(configuracion, "Datos del negocio");
                    // The preview opened from the ticket dialog is answered by the third handler,
                    // which records the image size before closing it.
                    Pulsar(configuracion, "Tickets e impresión");
                    Assert.Null(modales.Falla);
                    Assert.Single(modales.Avisos);
                }
                var negocioGuardado = e.App.ConfiguracionSrv.ObtenerNegocio();
                Assert.Equal(("Lavandería Sol", "Av. Juárez 100", "5550001111", 10m), (negocioGuardado.Nombre, negocioGuardado.Direccion, negocioGuardado.Telefono, negocioGuardado.ComisionEstanciaDia));
                Assert.Equal("Vuelva pronto", e.App.ConfiguracionSrv.ObtenerTicket().MensajePersonalizado);
                // The rendered ticket image is taller than wide.
                Assert.True(vista.Height > vista.Width);
            }
        }

        [Fact]
        public void ElAdministradorDaDeAltaAUnCajeroConSuRolYLoDesactiva()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                using (var usuarios = new UsuariosForm(e.App))
                using (var modales = new Modales(alta => { Escribir(alta, "Luis Pérez", "luis", "12"); Elegir(alta, "Cajero"); Aceptar(alta); Escribir(alta, null, null, "1234"); Aceptar(alta); }))
                {
                    Mostrar(usuarios);
                    // The first attempt uses a two-character password and is refused; the handler
                    // then types 1234 and accepts again.
                    Pulsar(usuarios, "Nuevo");
                    var luis = Filas(usuarios).Single(r => (string)r.Cells[1].Value == "luis");
                    Assert.Equal(new object[] { "Luis Pérez", "luis", "Cajero", "Activa" }, luis.Cells.Cast<DataGridViewCell>().Take(4).Select(c => c.Value));
                    // Making the row current is what points Desactivar at this account.
                    luis.DataGridView.CurrentCell = luis.Cells[0];
                    Pulsar(usuarios, "Desactivar");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "La contraseña debe tener al menos 4 caracteres.", "¿Desea desactivar la cuenta 'luis'?\n\nLa cuenta no podrá iniciar sesión." }, modales.Avisos);
                    Assert.Equal("Desactivada", Filas(usuarios).Single(r => (string)r.Cells[1].Value == "luis").Cells[3].Value);
                }
                // A deactivated account cannot sign in: IniciarSesion returns null.
                Assert.Null(e.App.Sesion.IniciarSesion("luis", "1234"));
            }
        }

        [Fact]
        public void AlElegirDeNuevoTerminalSeConservaElServidorGuardado()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // A terminal setup with a saved server is stored before the form opens.
                RedConfigStore.Guardar(new RedConfig { Modo = ModoRed.Terminal, ServidorManual = "127.0.0.1", EquipoNombre = "CAJA2" });
                // OnClick is protected on Control, so it is called by reflection to click the
                // label directly.
                var clic = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                using (var multicaja = new MulticajaConfigForm(e.App))
                using (var modales = new Modales(modo =>
                {
                    // El primer clic en Terminal muestra el servidor; el segundo confirma.
                    var terminal = Controles(modo).OfType<Label>().First(l => l.Text == "Terminal (caja secundaria)");
                    clic.Invoke(terminal, new object[] { EventArgs.Empty });
                    clic.Invoke(terminal, new object[] { EventArgs.Empty });
                }))
                {
                    Mostrar(multicaja);
                    Pulsar(multicaja, "Cambiar modo…");
                    Assert.Null(modales.Falla);
                }
                // Choosing Terminal again keeps the saved server instead of clearing it.
                Assert.Equal((ModoRed.Terminal, "127.0.0.1"), (RedConfigStore.Cargar().Modo, RedConfigStore.Cargar().ServidorManual));
            }
        }

        [Fact]
        public void LaBitacoraMuestraLasAccionesDelPeriodoConSuUsuario()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.Orden(e.Cliente(), 0, MetodoPago.Credito, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                using (var bitacora = new BitacoraForm(e.App))
                {
                    Mostrar(bitacora);
                    // Column 2 holds the action and column 1 the user who did it.
                    Assert.Contains(Filas(bitacora), f => (string)f.Cells[2].Value == "Registro de orden" && (string)f.Cells[1].Value == "Dueña");
                    // Both date pickers move two days back, so the filtered period leaves out
                    // today's order.
                    foreach (var fecha in Controles(bitacora).OfType<DateTimePicker>()) fecha.Value = DateTime.Today.AddDays(-2);
                    Pulsar(bitacora, "Filtrar");
                    Assert.Empty(Filas(bitacora));
                }
            }
        }

        [Fact]
        public void ElRespaldoLocalSeHaceEnLaCarpetaElegidaYAlRestaurarloElProgramaSeCierra()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                var carpeta = Directory.CreateDirectory(Path.Combine(e.Carpeta, "usb")).FullName;
                e.Cliente("Antes del respaldo");
                using (var respaldo = new LocalBackupForm(e.App))
                using (var modales = new Modales(abrir => ElegirArchivo(abrir, Directory.GetFiles(carpeta).Single())))
                {
                    Mostrar(respaldo);
                    // The destination folder is typed into the form before backing up.
                    Escribir(respaldo, carpeta);
                    Pulsar(respaldo, "Respaldar ahora");
                    e.Cliente("Después del respaldo");
                    // The open dialog picks the single file the backup wrote; the client added
                    // after that backup must be gone once it is restored.
                    Pulsar(respaldo, "Restaurar");
                    // La salida corre en el ciclo de mensajes cuando ya no queda ningún diálogo abierto.
                    for (var hasta = DateTime.Now.AddSeconds(5); respaldo.Visible && DateTime.Now < hasta;) Application.DoEvents();
                    // One more pass processes anything posted after the window hid.
                    Application.DoEvents();
                    Assert.Null(modales.Falla);
                    Assert.Equal("Respaldo creado:\n" + Directory.GetFiles(carpeta).Single(), modales.Avisos[0]);
                    Assert.StartsWith("Base restaurada.", modales.Avisos.Last());
                    Assert.False(respaldo.Visible);
                }
                // Only the client created before the backup remains after the restore.
                Assert.Equal(new[] { "Antes del respaldo" }, e.App.ClienteSrv.Buscar("respaldo").Select(c => c.Nombre));
            }
        }

        [Fact]
        public void ElCentroDeSoporteAbreElPortalDeAyuda()
        {
            var anotadas = Path.Combine(Path.GetTempPath(), "xdg-" + Guid.NewGuid().ToString("N") + ".log");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stub folder is found five levels above the test binaries' folder.
            var xdg = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/xdg-open"));
            Environment.SetEnvironmentVariable("PATH", xdg + Path.PathSeparator + path);
            // The variable names the log file that the stub fills with the address it was asked to
            // open.
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_XDG_OPEN", anotadas);
            try
            {
                using (var e = new Equipo())
                using (var soporte = new CentroSoporteForm(e.App))
                using (var modales = new Modales())
                {
                    Mostrar(soporte);
                    Pulsar(soporte, "Abrir chat de soporte");
                    // The opener runs as a separate process, so the test polls for its file for up
                    // to 10 seconds.
                    for (var hasta = DateTime.Now.AddSeconds(10); !File.Exists(anotadas) && DateTime.Now < hasta;) System.Threading.Thread.Sleep(100);
                    Assert.Empty(modales.Avisos);
                    Assert.StartsWith("https://soporte.ayudapos.example/ayuda/", File.ReadAllText(anotadas));
                }
            }
            finally
            {
                // PATH and the variable are restored and the log deleted even when an assertion
                // fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("LAVANDERIAPOS_XDG_OPEN", null);
                File.Delete(anotadas);
            }
        }
    }
}
