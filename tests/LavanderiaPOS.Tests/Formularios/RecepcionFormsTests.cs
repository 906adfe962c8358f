/*
 * This test drives goods reception through the same request handler the main register uses,
 * calling it in-process. A product is created from a scanned code, becomes a reception line, and
 * has that line's quantity changed. The new-product form and the quantity dialog are opened for
 * real. The test checks that each form rejects bad input with the same message or rule as the
 * handler and stays open until the input is valid. Finally, the result is read back through the
 * handler and the catalogue service.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services.RecepcionRed;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;

namespace LavanderiaPOS.Tests.Formularios
{
    /// <summary>
    /// Forms from this class go into the process-wide Application.OpenForms, which the timer below
    /// scans. Sharing the collection keeps other form tests from running at the same time.
    /// </summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class RecepcionFormsTests
    {
        [Fact]
        public void EnLaRecepcionSeDaDeAltaUnProductoConSuCodigoYSeCambiaLaCantidadDeSuPartida()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                int proveedor = e.App.ProveedorSrv.Crear(new Proveedor { Nombre = "Químicos del Norte", Activo = true });
                // Lo que envía la recepción compartida de la caja principal (ComprasForm → RecepcionCompartidaForm).
                Func<Request, Response> enviar = new RecepcionCompartidaService(e.App).Local;
                // Each mutating call sends a new GUID as its Operation, so no two calls share an
                // operation id. The method returns the handler's OperationResult.
                int Registrar(string accion, RecepcionSolicitud datos)
                    => enviar(new Request { Action = accion, Recepcion = datos, Operation = Guid.NewGuid().ToString("N") }).OperationResult;
                RecepcionCompartida Leer(int id) => enviar(new Request { Action = "reception-get", Recepcion = new RecepcionSolicitud { Id = id } }).Recepcion;
                // Opening a reception for the new supplier with a folio returns the reception with
                // its Id, which later requests refer to.
                var recepcion = enviar(new Request { Action = "reception-open", Recepcion = new RecepcionSolicitud { ProveedorId = proveedor, Folio = "F-200" } }).Recepcion;

                // The handler's rejection of a blank product name is kept so the form's message
                // can be compared with it.
                var sinNombre = Assert.Throws<ServerRejectedException>(() => Registrar("reception-product-new", new RecepcionSolicitud
                { Id = recepcion.Id, Alta = new Servicio { Nombre = " ", CodigoBarras = "7501234567890", CategoriaId = 1, Unidad = "pieza" } }));
                int producto;
                // The form gets the scanned code and the category list that the handler returns.
                using (var alta = new AltaRecepcionForm("7501234567890", enviar(new Request { Action = "reception-categories" }).Categories))
                {
                    Pantalla.Mostrar(alta);
                    Pantalla.Aceptar(alta);
                    Assert.Equal(sinNombre.Message, Pantalla.Campo<Label>(alta, "Aviso").Text);
                    // The empty form shows the handler's message and stays open with DialogResult
                    // None.
                    Assert.Equal(DialogResult.None, alta.DialogResult);

                    Pantalla.Campo<TextBox>(alta, "Nombre del producto").Text = "Suavizante 1 L";
                    Pantalla.Campo<ComboBox>(alta, "Categoría").SelectedIndex = 0;
                    Pantalla.Campo<TextBox>(alta, "Precio de venta").Text = "45";
                    Pantalla.Aceptar(alta);
                    Assert.Equal(DialogResult.OK, alta.DialogResult);
                    // The product built by the form is sent to the handler, which returns the new
                    // catalogue id.
                    producto = Registrar("reception-product-new", new RecepcionSolicitud { Id = recepcion.Id, Alta = alta.Producto });
                }
                var nuevo = e.App.CatalogoSrv.Obtener(producto);
                Assert.Equal(("Suavizante 1 L", "7501234567890", "pieza", 45m), (nuevo.Nombre, nuevo.CodigoBarras, nuevo.Unidad, nuevo.Precio));
                recepcion = Leer(recepcion.Id);
                var linea = Assert.Single(recepcion.Partidas);
                // The new product enters the reception as a line with quantity 0.
                Assert.Equal((producto, 0m), (linea.ServicioId, linea.Cantidad));

                // NumeroRecepcionForm.Pedir es modal: un reloj de la ventana escribe en ella mientras está abierta.
                string aviso = null;
                bool abiertaTrasRechazo = false;
                Exception falla = null;
                decimal? cantidad;
                // Pedir blocks until its window closes, so a WinForms timer fills the window in
                // while it is open.
                using (var reloj = new Timer { Interval = 50 })
                {
                    reloj.Tick += (s, a) =>
                    {
                        var pedir = Application.OpenForms.OfType<NumeroRecepcionForm>().FirstOrDefault(f => f.Visible);
                        if (pedir == null) return;
                        // Stopping on the first tick that finds the window keeps the steps from
                        // running twice.
                        reloj.Stop();
                        try
                        {
                            var valor = Pantalla.Campo<TextBox>(pedir, "Cantidad en piezas");
                            valor.Text = "doce";
                            Pantalla.Aceptar(pedir);
                            aviso = string.Join("|", Pantalla.Textos(pedir));
                            // After the rejected text, the dialog must still be visible and have
                            // no result.
                            abiertaTrasRechazo = pedir.Visible && pedir.DialogResult == DialogResult.None;
                            valor.Text = "12";
                            Pantalla.Aceptar(pedir);
                        }
                        catch (Exception ex) { falla = ex; pedir.Close(); }
                    };
                    reloj.Start();
                    cantidad = NumeroRecepcionForm.Pedir(null, "Cantidad recibida", "Cantidad en piezas", linea.Cantidad);
                }
                Assert.Null(falla);
                Assert.Contains("Escribe un número igual o mayor que cero.", aviso);
                Assert.True(abiertaTrasRechazo);
                Assert.Equal(12m, cantidad);

                Registrar("reception-line", new RecepcionSolicitud
                { Id = recepcion.Id, Revision = recepcion.Revision, ServicioId = linea.ServicioId, Cantidad = cantidad.Value, CostoUnitario = linea.CostoUnitario });
                Assert.Equal(12m, Assert.Single(Leer(recepcion.Id).Partidas).Cantidad);
            }
        }
    }
}
