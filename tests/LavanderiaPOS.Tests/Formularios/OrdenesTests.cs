/*
 * These tests cover taking in an order and what follows it on the real screens: customer search
 * and edit, the stage board, partial payments and delivery. Each test seeds data through Equipo
 * helpers and then drives one form. Modales supplies the queued steps for the windows that form
 * opens, in the order it opens them, and collects every MessageBox text. Assertions check both
 * what the screen shows and what the services return afterwards.
 */
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Controls;
using LavanderiaPOS.UI.Forms;
using Xunit;
using static LavanderiaPOS.Tests.Formularios.Modales;
using static LavanderiaPOS.Tests.Formularios.Pantalla;

namespace LavanderiaPOS.Tests.Formularios
{
    /// <summary>Recibir una orden y lo que sigue: clientes, tablero, abono y entrega.</summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class OrdenesTests
    {
        /// <summary>
        /// A step runs only when a non-MessageBox window opens. The queue therefore follows the
        /// screen's own sequence: customer search, new customer, a quantity dialog for each tile
        /// pressed, payment, and ticket sending.
        /// </summary>
        [Fact]
        public void SeRecibeUnaOrdenParaUnClienteNuevoConDosConceptosYSeCobraConSuTicket()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // An open register is needed for the sale to take a cash payment.
                e.App.CajaSrv.AbrirCaja(500, "");
                e.Servicio("Edredón", 120);
                // The second service goes in category 2, so reaching it means going back to the
                // category list.
                e.Servicio("Camisa", 25, categoria: 2);
                string ticket = null;
                using (var registro = new RegistroServicioForm(e.App))
                using (var modales = new Modales(
                    clientes => { Pulsar(clientes, "Nuevo"); Pulsar(clientes, "Seleccionar"); },
                    alta => { Escribir(alta, "María López", "5551234567"); Aceptar(alta); },
                    edredon => Aceptar(edredon),
                    camisa => { Escribir(camisa, "2"); Aceptar(camisa); },
                    cobro => { Escribir(cobro, null, "100"); Aceptar(cobro); },
                    envio => { ticket = Textos(envio).First(t => t.StartsWith("TICKET DE RECEPCIÓN")); Pulsar(envio, "No enviar"); }))
                {
                    Mostrar(registro);
                    // Finishing before a customer is chosen only warns, which becomes the first
                    // entry in Avisos without using up a step.
                    Pulsar(registro, "Finalizar venta");
                    Pulsar(registro, "Buscar / Nuevo");
                    Pulsar(registro, "Lavado");
                    // The tile is kept so that, after the category changes, the test can check it
                    // was disposed.
                    var mosaicoEdredon = Controles(registro).OfType<CatalogTile>().Single(t => t.Titulo == "Edredón");
                    foreach (var mosaico in new[] { "Edredón", "‹ Categorías", "Planchado", "Camisa" }) Pulsar(registro, mosaico);
                    // Los mosaicos que se quitan al cambiar de categoría se liberan.
                    Assert.True(mosaicoEdredon.IsDisposed);
                    // One item at 120 plus 2 × 25 gives a total of 170.
                    Assert.Contains("TOTAL  $170.00", Textos(registro));
                    Pulsar(registro, "Finalizar venta");
                    Assert.Null(modales.Falla);
                    // The first order gets folio 000001, and the balance is 170 - 100 paid = 70.
                    Assert.Equal(new[] { "Seleccione un cliente.", "Orden registrada con folio 000001\nSaldo: $70.00" }, modales.Avisos);
                    Assert.EndsWith("000001", ticket);
                }
                var orden = e.App.Ordenes.ObtenerPorFolio("000001");
                Assert.Equal(("María López", 170m, 70m), (orden.ClienteNombre, orden.Total, orden.Saldo));
                // Detail lines keep the order in which the tiles were pressed, each with its
                // quantity.
                Assert.Equal(new[] { ("Edredón", 1m), ("Camisa", 2m) }, orden.Detalle.Select(d => (d.Descripcion, d.Cantidad)));
            }
        }

        [Fact]
        public void SeBuscaAlClienteYSeCorrigeSuDireccion()
        {
            using (var e = new Equipo())
            {
                int ana = e.Cliente("Ana López");
                e.Cliente("Beto");
                using (var clientes = new ClientesForm(e.App))
                using (var modales = new Modales(
                    editar => { Escribir(editar, null, null, null, "Calle 5 #10"); Aceptar(editar); },
                    sinNombre => { Escribir(sinNombre, " "); Aceptar(sinNombre); sinNombre.Close(); }))
                {
                    Mostrar(clientes);
                    // Both seeded customers are listed before any filter is applied.
                    Assert.Equal(2, Filas(clientes).Count);
                    // The first box filters the list. A lowercase search still matches a name
                    // written with capitals.
                    Escribir(clientes, "lópez");
                    Assert.Equal("Ana López", Filas(clientes).Single().Cells[0].Value);
                    Pulsar(clientes, "Editar");
                    Assert.Null(modales.Falla);
                    // Column 2 of the row shows the address saved by the first edit.
                    Assert.Equal("Calle 5 #10", Filas(clientes)[0].Cells[2].Value);
                    // Lo que no se pudo guardar y se canceló no queda en el cliente de la fila.
                    Pulsar(clientes, "Editar");
                    Assert.Equal("El nombre del cliente es obligatorio.", modales.Avisos.Single());
                    // The Cliente in the row's Tag must still hold the old name after the
                    // cancelled edit.
                    Assert.Equal("Ana López", ((Cliente)Filas(clientes)[0].Tag).Nombre);
                    Assert.Null(modales.Falla);
                }
                // Reading back from the service confirms that only the first edit was stored.
                Assert.Equal(("Ana López", "Calle 5 #10"), (e.App.ClienteSrv.Obtener(ana).Nombre, e.App.ClienteSrv.Obtener(ana).Direccion));
            }
        }

        [Fact]
        public void ElTableroAvanzaLaOrdenHastaListaYMuestraSuHistorial()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // The order is taken on credit with no down payment, so it needs no open register.
                var orden = e.Orden(e.Cliente(), 0, MetodoPago.Credito, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                using (var procesos = new ProcesosForm(e.App))
                using (var modales = new Modales())
                {
                    Mostrar(procesos);
                    // Column 3 of the board shows the order's stage label.
                    Assert.Equal("Recibida", Filas(procesos)[0].Cells[3].Value);
                    Pulsar(procesos, "Avanzar etapa");
                    Assert.Equal("En proceso", Filas(procesos)[0].Cells[3].Value);
                    Pulsar(procesos, "Marcar listo");
                    // Advancing an order that is already ready only warns.
                    Pulsar(procesos, "Avanzar etapa");
                    Pulsar(procesos, "Historial");
                    Assert.Equal("La orden ya está lista para entregar.", modales.Avisos[0]);
                    // The history message ends with the last transition and the user who made it.
                    Assert.EndsWith("En proceso → Lista para entregar  (Dueña)", modales.Avisos[1]);
                }
                // The ready stage shown on screen is stored as EstatusOrden.Terminada.
                Assert.Equal(EstatusOrden.Terminada, e.App.Ordenes.ObtenerPorId(orden.Id).Estatus);
            }
        }

        [Fact]
        public void ElAbonoSePideConElFolioDeLaOrdenYBajaSuSaldo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.CajaSrv.AbrirCaja(500, "");
                // The total is 150 with 50 paid, leaving a balance of 100.
                var orden = e.Orden(e.Cliente(), 50, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 150), 1));
                using (var principal = new PrincipalForm(e.App))
                using (var modales = new Modales(
                    folio => { Escribir(folio, "1"); Pulsar(folio, "OK"); },
                    folio => { Escribir(folio, " *000001* "); Pulsar(folio, "OK"); },
                    abono => { Escribir(abono, "0"); Aceptar(abono); Escribir(abono, "30"); Aceptar(abono); },
                    envio => { Assert.Contains("TICKET DE ABONO   ·   000001", Textos(envio)); Pulsar(envio, "No enviar"); }))
                {
                    Mostrar(principal);
                    Pulsar(principal, "Abono");
                    Pulsar(principal, "Abono");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "No se encontró la orden 1.", "Ingrese un monto válido.", "Abono registrado. Saldo restante: $70.00" }, modales.Avisos);
                }
                Assert.Equal(70m, e.App.Ordenes.ObtenerMontos(orden.Id).Saldo);
            }
        }

        [Fact]
        public void LaEntregaBuscaPorClienteCobraElSaldoYEntregaLaOrden()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.CajaSrv.AbrirCaja(500, "");
                var orden = e.Orden(e.Cliente("María López"), 50, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 120), 1));
                using (var entrega = new EntregaForm(e.App))
                using (var modales = new Modales(envio => Pulsar(envio, "No enviar")))
                {
                    Mostrar(entrega);
                    // Null skips the first box, and the second searches by customer name.
                    Escribir(entrega, null, "maría");
                    Pulsar(entrega, "Buscar");
                    // The total is 120, with 50 paid and 70 outstanding.
                    Assert.Contains("Total: $120.00     Anticipo: $50.00     SALDO: $70.00", Textos(entrega));
                    Pulsar(entrega, "Entregar");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "Orden 000001 entregada correctamente." }, modales.Avisos);
                }
                Assert.True(e.App.Ordenes.ObtenerPorId(orden.Id).Entregada);
                // Expected cash is the 500 fund plus the 50 down payment plus the 70 balance paid
                // at delivery, which gives 620.
                Assert.Equal(620m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);
            }
        }
    }
}
