/*
 * Drives the activation window against the real license service. It checks the trial or expired
 * text, the machine code in its read-only box and the Cerrar button, then checks that a made-up
 * key is rejected while the window stays open. Next it overwrites the locally stored license state
 * with a line that lacks a valid signature and builds a fresh service so that state is reread. The
 * startup variant must then report an expired trial with a clock-change message and offer Salir.
 * Pantalla gives the form tests their way to walk controls, read labels, find fields by accessible
 * name and press the accept button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Services.Licensing;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;

namespace LavanderiaPOS.Tests.Formularios
{
    [Collection(ColeccionEquipo.Nombre)]
    public class ActivacionFormTests
    {
        [Fact]
        public void MuestraLaLicenciaYElCodigoRechazaUnaClaveInventadaYUnEstadoAlteradoBloqueaElInicio()
        {
            using (var e = new Equipo())
            {
                var licencia = new LicenseService();
                // With false the window opens outside startup and its cancel button reads Cerrar;
                // the startup variant below, built with true, reads Salir.
                using (var form = new ActivacionForm(licencia, false))
                {
                    Pantalla.Mostrar(form);
                    var estado = licencia.Estado();
                    var textos = Pantalla.Textos(form);
                    // En esta máquina la demo puede haber empezado en otra corrida: las copias de la máquina se comparten.
                    if (estado.Estado == EstadoLicencia.Demo)
                    {
                        Assert.Contains("Versión de prueba", textos);
                        Assert.Contains("Días de prueba restantes: " + estado.DiasDemoRestantes, textos);
                    }
                    else Assert.Contains("Periodo de prueba terminado", textos);
                    Assert.Contains(estado.Mensaje, textos);
                    // The machine code is the only read-only text box; Single throws if there is
                    // none or more than one.
                    var codigo = Pantalla.Controles(form).OfType<TextBox>().Single(t => t.ReadOnly).Text;
                    // Five groups of six uppercase letters or digits, joined by hyphens.
                    Assert.Matches(new Regex("^[A-Z0-9]{6}(-[A-Z0-9]{6}){4}$"), codigo);
                    Assert.Equal("Cerrar", ((Button)form.CancelButton).Text);

                    // The key is typed with surrounding spaces; even so it must fail with the
                    // invalid-key message, not some other error.
                    Pantalla.Campo<TextBox>(form, "Clave de activación").Text = "  LAV-2024-XK93-PLQ7-0001  ";
                    Pantalla.Aceptar(form);
                    Assert.Equal("La clave no es válida. Revise que la haya copiado completa.", Pantalla.Campo<Label>(form, "Resultado de la activación").Text);
                    // A rejected key leaves the form shown and sets no dialog result.
                    Assert.True(form.Visible);
                    Assert.Equal(DialogResult.None, form.DialogResult);
                }

                // Solo se altera la copia de LocalApplicationData, que es de este equipo de prueba (XDG_DATA_HOME):
                // con una copia que no trae la firma del programa, el inicio pide activar.
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS", "estado.dat"),
                    "20200101000000|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|firma-inventada");
                // A new service instance is built after the write, so its state comes from the
                // altered file.
                var alInicio = new LicenseService();
                Assert.Equal(EstadoLicencia.DemoVencida, alInicio.Estado().Estado);
                using (var form = new ActivacionForm(alInicio, true))
                {
                    Pantalla.Mostrar(form);
                    var textos = Pantalla.Textos(form);
                    Assert.Contains("Periodo de prueba terminado", textos);
                    Assert.Contains("Se detectó un cambio de fecha del sistema. Active el producto para continuar.", textos);
                    Assert.Equal("Salir", ((Button)form.CancelButton).Text);
                }
            }
        }
    }

    /// <summary>Lo que ve y toca quien usa una ventana: sus controles, los textos que muestra y su botón de aceptar.</summary>
    internal static class Pantalla
    {
        /// <summary>
        /// Walks the control tree depth-first, yielding each child before its descendants, so
        /// controls inside panels and tab pages are found too.
        /// </summary>
        public static IEnumerable<Control> Controles(Control c) => c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Controles(h)));

        /// <summary>
        /// Only Label texts count as shown texts; text boxes and buttons are left out.
        /// </summary>
        public static List<string> Textos(Control c) => Controles(c).OfType<Label>().Select(l => l.Text).ToList();

        /// <summary>
        /// Fields are matched by AccessibleName, not visible text; Single throws when zero or
        /// several controls of that type share the name.
        /// </summary>
        public static T Campo<T>(Control c, string nombre) where T : Control => Controles(c).OfType<T>().Single(x => x.AccessibleName == nombre);

        /// <summary>
        /// DoEvents lets the shown form process its pending messages before the test reads it.
        /// </summary>
        public static void Mostrar(Form form) { form.Show(); Application.DoEvents(); }

        /// <summary>
        /// The click goes through the form's AcceptButton, so the form must have one; DoEvents then
        /// processes what the click posted.
        /// </summary>
        public static void Aceptar(Form form) { ((Button)form.AcceptButton).PerformClick(); Application.DoEvents(); }
    }
}
