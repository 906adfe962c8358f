/*
 * Exercises the catalog-side screens through their real forms: products and categories, inventory
 * movements, expenses, suppliers, purchases with shared receiving, maquila relations and reports.
 * Each test builds a fresh Equipo, signs in and opens a form. It gives Modales a sequence of
 * handlers for the dialogs the form opens, in the order they appear, which type values, choose
 * items and accept. After pressing the form's buttons, the test checks that Falla stayed null and
 * compares the collected Avisos. It then reads grid rows and, where relevant, stored state such as
 * stock, exported files and the expected cash total.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// <summary>Productos y categorías, inventario, gastos, proveedores, compras, maquila y reportes desde sus pantallas.</summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class CatalogoTests
    {
        [Fact]
        public void ElProductoSeDaDeAltaEnUnaCategoriaNuevaYNoRepiteSuCodigo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                using (var productos = new ProductosForm(e.App))
                using (var modales = new Modales(
                    jabon =>
                    {
                        // Creating a category from the product dialog opens its own dialog, which
                        // the next handler in the list fills with name and order.
                        Pulsar(jabon, "+ Nueva");
                        Escribir(jabon, "Jabón", null, "15", null, null, "7501");
                        Controles(jabon).OfType<CheckBox>().First().Checked = true;
                        Aceptar(jabon);
                    },
                    categoria => { Escribir(categoria, "Productos", "4"); Aceptar(categoria); },
                    otro => { Escribir(otro, "Suavizante", null, null, null, null, "7501"); Aceptar(otro); otro.Close(); }))
                {
                    Mostrar(productos);
                    // The second Nuevo tries another product with the same barcode; it is refused
                    // with the only warning, and the grid still holds a single row.
                    Pulsar(productos, "Nuevo");
                    Pulsar(productos, "Nuevo");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "Ese código de barras ya está asignado a otro producto: Jabón.\nUse un código distinto." }, modales.Avisos);
                    // Columns 0, 1, 2 and 4 hold name, category, formatted price and the checked
                    // flag shown as Sí.
                    Assert.Equal(new object[] { "Jabón", "Productos", "$15.00", "Sí" }, new[] { 0, 1, 2, 4 }.Select(i => Filas(productos).Single().Cells[i].Value));
                }
                // The order typed in the category dialog (4) is what gets stored.
                Assert.Equal(4, e.App.CatalogoSrv.Categorias(true).Single(c => c.Nombre == "Productos").Orden);
            }
        }

        [Fact]
        public void ElInventarioRegistraEntradaSalidaYAjusteYMarcaLoBajo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // Stock 4 with minimum 3; after the movements the stock ends at 2.5, below the
                // minimum, which is what marks the row.
                var jabon = e.Servicio("Jabón", 15, stock: 4, minimo: 3);
                e.Servicio("Planchado", 20);
                using (var inventario = new InventarioForm(e.App))
                using (var modales = new Modales(
                    entrada => { Escribir(entrada, "0"); Aceptar(entrada); Escribir(entrada, "10", "Compra"); Aceptar(entrada); },
                    salida => { Escribir(salida, "3"); Aceptar(salida); },
                    ajuste => { Escribir(ajuste, "2.5"); Aceptar(ajuste); }))
                {
                    Mostrar(inventario);
                    // Column 2 shows stock; Single proves the service without stock tracking is
                    // not listed.
                    Assert.Equal("4", Filas(inventario).Single().Cells[2].Value);
                    // The entrada handler first types 0, refused with the invalid-quantity
                    // warning, then 10 with a note: 4 + 10 = 14.
                    Pulsar(inventario, "Entrada");
                    Assert.Equal("14", Filas(inventario)[0].Cells[2].Value);
                    // Salida takes 3 (14 → 11); the adjustment then sets the count to 2.5,
                    // recorded as a change of −8.5.
                    Pulsar(inventario, "Salida");
                    Pulsar(inventario, "Ajuste");
                    Assert.Equal("2.5", Filas(inventario)[0].Cells[2].Value);
                    // Low stock reuses the late-row background color.
                    Assert.Equal(Theme.FilaRetraso, Filas(inventario)[0].DefaultCellStyle.BackColor);
                    // The history comes back as one message, one movement per line; the check
                    // drops each line's first 16 characters and everything from its last double
                    // space on, keeping type, change and resulting stock.
                    Pulsar(inventario, "Movimientos");
                    Assert.Null(modales.Falla);
                    Assert.Equal("Cantidad inválida.", modales.Avisos[0]);
                    // Los tres caen en el mismo segundo: su orden en la lista no está dado.
                    Assert.Equal(new[] { "Ajuste  -8.5  →  2.5", "Entrada  10  →  14", "Salida  -3  →  11" },
                        modales.Avisos[1].Split('\n').Select(l => l.Substring(16, l.LastIndexOf("  ") - 16)).OrderBy(l => l));
                }
                Assert.Equal(2.5m, e.Existencia(jabon.Id));
            }
        }

        [Fact]
        public void ElGastoEnEfectivoSaleDeLaCajaYElDeTarjetaNo()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // The drawer starts at 500: the 40 cash expense comes out of it and the 100 card
                // expense does not, so 460 is expected.
                e.App.CajaSrv.AbrirCaja(500, "");
                using (var gastos = new GastosForm(e.App))
                using (var modales = new Modales(
                    efectivo => { Escribir(efectivo, "Garrafones", "40"); Aceptar(efectivo); },
                    tarjeta => { Escribir(tarjeta, "Renta", "abc"); Aceptar(tarjeta); Escribir(tarjeta, null, "100"); Elegir(tarjeta, "Tarjeta"); Aceptar(tarjeta); }))
                {
                    Mostrar(gastos);
                    Pulsar(gastos, "Nuevo gasto");
                    // The card handler first types "abc" as the amount, which gives the only
                    // warning, then 100 paid by card.
                    Pulsar(gastos, "Nuevo gasto");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "Monto inválido." }, modales.Avisos);
                    // The list total adds both methods: 40 + 100 = 140.
                    Assert.Contains("Total: $140.00", Textos(gastos));
                }
                Assert.Equal(460m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);
            }
        }

        [Fact]
        public void ElProveedorNuevoApareceEnLaListaYSeCorrige()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                using (var proveedores = new ProveedoresForm(e.App))
                using (var modales = new Modales(
                    alta => { Escribir(alta, "Químicos del Norte", "8112345678"); Aceptar(alta); },
                    editar => { Escribir(editar, null, null, "Rosa"); Aceptar(editar); }))
                {
                    Mostrar(proveedores);
                    Pulsar(proveedores, "Nuevo");
                    // Editar acts on the only row; null entries leave the first two fields as they
                    // were, and only the third is filled.
                    Pulsar(proveedores, "Editar");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new object[] { "Químicos del Norte", "8112345678", "Rosa" }, Filas(proveedores).Single().Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                }
            }
        }

        [Fact]
        public void LaCompraYLaRecepcionCompartidaLocalEntranAlInventarioYSalenDeLaCaja()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.CajaSrv.AbrirCaja(500, "");
                // The product gets stock 2 and a barcode so the shared receiving screen can find
                // it by scanning.
                var jabon = e.Servicio("Jabón", 15, stock: 2);
                jabon.CodigoBarras = "7501";
                e.App.CatalogoSrv.Actualizar(jabon);
                e.App.ProveedorSrv.Crear(new Proveedor { Nombre = "Jabones del Sur" });
                using (var compras = new ComprasForm(e.App))
                using (var modales = new Modales(
                    compra => { Elegir(compra, "Jabones del Sur"); Escribir(compra, "10", "2.5"); Pulsar(compra, "Agregar"); Aceptar(compra); },
                    recepcion =>
                    {
                        // Ningún proveedor viene elegido de antemano.
                        Assert.Equal(-1, Campo<ComboBox>(recepcion, "Proveedor de la factura").SelectedIndex);
                        // Picks the first supplier, the only one created.
                        Campo<ComboBox>(recepcion, "Proveedor de la factura").SelectedIndex = 0;
                        EscribirEn(recepcion, "Folio de factura", "F-100");
                        Pulsar(recepcion, "Abrir recepción");
                        // Scanning the barcode adds a line for the product; Editar partida then
                        // opens the quantity dialog (6) and the cost dialog, whose offered value
                        // is accepted.
                        EscribirEn(recepcion, "CodigoRecepcion", "7501");
                        Pulsar(recepcion, "Registrar escaneo");
                        Pulsar(recepcion, "Editar partida");
                        Elegir(recepcion, "Efectivo");
                        Pulsar(recepcion, "Confirmar factura");
                        // The earlier purchase took number 1, so this one is #2.
                        Assert.Equal("Compra #2 registrada. Inventario actualizado.", Campo<Label>(recepcion, "Resultado de captura").Text);
                        Pulsar(recepcion, "Cerrar");
                    },
                    cantidad => { Escribir(cantidad, "6"); Aceptar(cantidad); },
                    costo => Aceptar(costo)))
                {
                    Mostrar(compras);
                    Pulsar(compras, "Nueva compra");
                    Pulsar(compras, "Recepción compartida");
                    Assert.Null(modales.Falla);
                    Assert.Equal("Compra registrada. El inventario se actualizó.", modales.Avisos[0]);
                    // Both purchases are listed and sorted by text before comparing: 10 × 2.5 = 25
                    // from the first, and 15 for the 6 received at the accepted cost.
                    Assert.Equal(new[] { "$15.00", "$25.00" }, Filas(compras).Select(f => (string)f.Cells[2].Value).OrderBy(t => t));
                }
                // 2 + 10 + 6 = 18.
                Assert.Equal(18m, e.Existencia(jabon.Id));
                // Both purchases are paid in cash: 500 − 25 − 15 = 460.
                Assert.Equal(460m, e.App.CajaSrv.CalcularArqueo().TotalEsperado);
            }
        }

        [Fact]
        public void LaMaquilaEnviaAUnDestinoNuevoRegresaPorPartesCancelaYExportaSusRelaciones()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                // Three of one service and one of another, charged 0 on credit so nothing reaches
                // the drawer.
                e.Orden(e.Cliente(), 0, MetodoPago.Credito, Equipo.Renglon(e.Servicio("Saco", 80, 3), 3), Equipo.Renglon(e.Servicio("Jabón", 15), 1));
                var csv = Path.Combine(e.Carpeta, "relaciones.csv");
                using (var maquila = new MaquilaForm(e.App))
                using (var modales = new Modales(
                    destinos => { Escribir(destinos, "Tintorería Central", "5559876543"); Aceptar(destinos); destinos.Close(); },
                    envio => Pulsar(envio, "No enviar"),
                    relacion =>
                    {
                        Pulsar(relacion, "Registrar\nentrada");
                        Pulsar(relacion, "Cancelar\nrelación"); // sin efecto: ya hubo un regreso
                        Pulsar(relacion, "Regresó todo");
                        relacion.Close();
                    },
                    regreso => { Filas(regreso)[0].Cells["Recibir ahora"].Value = "1"; Pulsar(regreso, "Registrar entrada"); },
                    envio => Pulsar(envio, "No enviar"),
                    relacion => { Pulsar(relacion, "Cancelar\nrelación"); relacion.Close(); },
                    guardar => ElegirArchivo(guardar, csv)))
                {
                    Mostrar(maquila);
                    // The destinos handler adds a destination and closes the dialog, so it can be
                    // chosen on the next line.
                    Pulsar(maquila, "Destinos...");
                    Elegir(maquila, "Tintorería Central");
                    Pulsar(maquila, "Marcar todas");
                    Pulsar(maquila, "Generar relación");
                    // La segunda relación lleva el jabón, que sólo aparece con todas las categorías.
                    Controles(maquila).OfType<CheckBox>().First(c => c.Text.StartsWith("Mostrar todas")).Checked = true;
                    Pulsar(maquila, "Marcar todas");
                    Pulsar(maquila, "Generar relación");
                    // The second tab lists relations; clearing the open-only filter lets the
                    // returned and cancelled ones into the export.
                    Controles(maquila).OfType<TabControl>().Single().SelectedIndex = 1;
                    Controles(maquila).OfType<CheckBox>().First(c => c.Text.StartsWith("Solo relaciones abiertas")).Checked = false;
                    Pulsar(maquila, "Exportar CSV");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "Entrada registrada. Las cantidades restantes siguen pendientes.", "¿Cancelar la relación M-000002?\n\nLas prendas volverán a la lista \"Por enviar\"." },
                        modales.Avisos.Where(a => a.StartsWith("Entrada") || a.StartsWith("¿Cancelar")));
                }
                // Newest first after the header line: fields 0, 2, 6 and 7 show the cancelled
                // second relation at 0.00 and the first, fully returned, at 3.00.
                Assert.Equal(new[] { ("M-000002", "Tintorería Central", "0.00", "Cancelada"), ("M-000001", "Tintorería Central", "3.00", "Regresada") },
                    File.ReadAllLines(csv).Skip(1).Select(l => l.Split(',')).Select(f => (f[0], f[2], f[6], f[7])));
            }
        }

        [Fact]
        public void ElReporteSeVeEnTablaBarrasYPastelYSeExportaACsv()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.Orden(e.Cliente(), 0, MetodoPago.Credito, Equipo.Renglon(e.Servicio("Edredón", 120), 1), Equipo.Renglon(e.Servicio("Camisa", 25, 2), 2));
                var csv = Path.Combine(e.Carpeta, "reporte.csv");
                using (var reportes = new ReportesForm(e.App))
                using (var modales = new Modales(guardar => ElegirArchivo(guardar, csv)))
                {
                    Mostrar(reportes);
                    var lista = Controles(reportes).OfType<ListBox>().Single();
                    var grafica = Controles(reportes).OfType<ChartPanel>().Single();
                    // Reads the chart's private _datos and _tipo fields by reflection to check
                    // what it draws.
                    object Grafica(string campo) => typeof(ChartPanel).GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grafica);
                    lista.SelectedItem = lista.Items.Cast<object>().First(i => i.ToString() == "Ganancias y cobros");
                    Assert.False(Controles(reportes).Single(b => b.Text == "Barras").Enabled);
                    lista.SelectedItem = lista.Items.Cast<object>().First(i => i.ToString() == "Servicios más vendidos");
                    // Rows go by amount, 120 before 2 × 25 = 50, and end with a TOTAL row.
                    Assert.Equal(new object[] { "Edredón", "Camisa", "TOTAL" }, Filas(reportes).Select(r => r.Cells[0].Value));
                    Pulsar(reportes, "Barras");
                    Assert.True(grafica.Visible);
                    // The chart data leaves out the TOTAL row.
                    Assert.Equal(new[] { ("Edredón", 120m), ("Camisa", 50m) }, ((List<KeyValuePair<string, decimal>>)Grafica("_datos")).Select(d => (d.Key, d.Value)));
                    Assert.Equal(ChartPanel.Tipo.Barras, Grafica("_tipo"));
                    Pulsar(reportes, "Pastel");
                    Assert.Equal(ChartPanel.Tipo.Pastel, Grafica("_tipo"));
                    Pulsar(reportes, "Tabla");
                    Assert.False(grafica.Visible);
                    Pulsar(reportes, "Exportar CSV");
                    Assert.Null(modales.Falla);
                    Assert.Equal(new[] { "Exportado a:\n" + csv }, modales.Avisos);
                }
                // The CSV has a header and the data rows but, unlike the grid, no TOTAL row.
                Assert.Equal(new[] { "Servicio / producto,Cantidad,Importe", "Edredón,1,$120.00", "Camisa,2,$50.00" }, File.ReadAllLines(csv));
            }
        }
    }
}
