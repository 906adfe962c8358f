/*
 * Checks the documents TicketRenderer builds for a sale, a cash cut and a maquila shipment list.
 * They go to the configured printer, their TicketTexto text has a fixed 30-character layout for
 * the 80 size, and the receipt carries the folio as a Code 39 barcode. A second test checks which
 * documents ask to open the cash drawer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services.Tickets;
using Xunit;

namespace LavanderiaPOS.Tests.Dispositivos
{
    /// <summary>
    /// Lo que llega a la impresora: el documento que arma TicketRenderer (su texto es el del PDF de la
    /// impresora PDF) y la orden de abrir el cajón que Imprimir manda después del ticket.
    /// </summary>
    public class ImpresionTests
    {
        /// <summary>
        /// Shared fixtures: the ticket settings name the PDF printer and turn on the drawer with
        /// pin 1, which the drawer test relies on.
        /// </summary>
        private static readonly ConfiguracionNegocio Negocio = new ConfiguracionNegocio { Nombre = "Lavandería Sol", Telefono = "5550001111" };
        private static readonly ConfiguracionTicket Ticket = new ConfiguracionTicket
        { Tamano = "80", ImpresoraPredeterminada = "PDF", PieTicket = "Gracias por su visita", AbrirCajon = true, CajonPin = 1 };

        private static Orden Venta()
        {
            var o = new Orden { Folio = "000045", ClienteNombre = "Ana López", ClienteTelefono = "5512345678", FechaRecepcion = new DateTime(2025, 3, 4, 10, 30, 0),
                Subtotal = 145, Total = 145, Anticipo = 145, Saldo = 0, MetodoPago = MetodoPago.Efectivo };
            o.Detalle.Add(new OrdenDetalle { Descripcion = "Lavado por kilo", Cantidad = 3, Unidad = "kg", Importe = 90 });
            o.Detalle.Add(new OrdenDetalle { Descripcion = "Planchado camisa", Cantidad = 5, Unidad = "pieza", Importe = 55 });
            return o;
        }

        [Fact]
        public void ElTicketElCorteYLaRelacionDeMaquilaVanALaImpresoraElegidaConSuTexto()
        {
            var r = new TicketRenderer();
            var ticket = r.Recepcion(Venta(), Negocio, Ticket, new List<PoliticaServicio>());
            var corte = r.Corte(new CajaCorte { FondoInicial = 500, VentasEfectivo = 145, TotalEsperado = 645, EfectivoContado = 640, Diferencia = -5 }, Negocio, Ticket, "Dueña");
            var envio = new EnvioMaquila { Folio = "M-0007", FechaEnvio = new DateTime(2025, 3, 4, 12, 0, 0), DestinoNombre = "Tintorería Norte", Estatus = EstatusEnvio.Enviado };
            envio.Detalle.Add(new EnvioMaquilaDetalle { OrdenId = 45, OrdenFolio = "000045", ClienteNombre = "Ana López", Categoria = "Trajes", Descripcion = "Saco", Cantidad = 2, Unidad = "pieza" });
            var relacion = r.RelacionMaquila(envio, Negocio, Ticket);

            foreach (var doc in new[] { ticket, corte, relacion }) Assert.Equal("PDF", doc.Impresora);
            // The barcode text is the order's folio.
            Assert.Equal("000045", ticket.CodigoBarras);
            // Titles are wrapped in *, aligned blocks sit between ``` lines, pieza prints as pza,
            // and each label and amount pair is padded to 30 characters.
            Assert.Equal(string.Join("\n",
                "*Lavandería Sol*", "Tel: 5550001111", "------------------------------", "*TICKET DE RECEPCIÓN*",
                "```", "Folio:                  000045", "Fecha:        04/03/2025 10:30", "```",
                "Cliente: Ana López", "Tel: 5512345678", "------------------------------",
                "```", "CONCEPTO               IMPORTE", "Lavado por kilo  3kg    $90.00", "Planchado camisa  5pza  $55.00", "```",
                "------------------------------",
                "```", "Subtotal:              $145.00", "TOTAL:                 $145.00", "Anticipo/Pago:         $145.00",
                "SALDO:                   $0.00", "Forma de pago:        Efectivo", "```", "------------------------------", "",
                "Gracias por su visita"), TicketTexto.Generar(ticket));
            var textoCorte = TicketTexto.Generar(corte);
            Assert.Contains("*CORTE DE CAJA*", textoCorte);
            Assert.Contains("Cajero: Dueña", textoCorte);
            Assert.Contains("Esperado en caja:      $645.00", textoCorte);
            // A negative difference prints with the sign before the currency symbol, so −5 becomes
            // -$5.00.
            Assert.Contains("Diferencia:             -$5.00", textoCorte);
            var textoRelacion = TicketTexto.Generar(relacion);
            Assert.Contains("Relación:               M-0007", textoRelacion);
            // The shipment list heads each order's lines with its folio and client.
            Assert.Contains("*Orden 000045 · Ana López*", textoRelacion);
            Assert.Contains("Recibe (Tintorería Norte)", textoRelacion);

            // El código de barras del ticket abre y cierra con el carácter * de Code 39: angosto, ancho, angosto, angosto,
            // ancho, angosto, ancho, angosto, angosto. "*1*" son 48 módulos: en 480 px, 10 px el angosto y 30 el ancho.
            using (var lienzo = new Bitmap(480, 10))
            using (var g = Graphics.FromImage(lienzo))
            {
                g.Clear(Color.White);
                Code39.Dibujar(g, "1", new RectangleF(0, 0, 480, 10));
                // Run-length scan of row 5: the list starts with pixel 0's run. Each next pixel
                // either extends the current run when it has the same darkness (red below 128) or
                // starts a new run.
                var elementos = new List<int> { 1 };
                for (int x = 1; x < lienzo.Width; x++)
                    if (lienzo.GetPixel(x, 5).R < 128 == lienzo.GetPixel(x - 1, 5).R < 128) elementos[elementos.Count - 1]++;
                    else elementos.Add(1);
                // Runs over 20 px are wide (30 px) and the rest are narrow (10 px).
                var patron = string.Concat(elementos.Select(ancho => ancho > 20 ? 'w' : 'n'));
                // Three characters of 9 elements, each followed by a narrow gap, give 30 runs, so
                // the end character starts at index 20.
                Assert.Equal(30, patron.Length);
                Assert.Equal(("nwnnwnwnn", "nwnnwnwnn"), (patron.Substring(0, 9), patron.Substring(20, 9)));
            }
        }

        [Fact]
        public void ElTicketDeUnaVentaAbreElCajonDeSuImpresoraConElPinElegidoYElCorteNo()
        {
            var r = new TicketRenderer();
            var venta = r.Recepcion(Venta(), Negocio, Ticket, null);
            // Recepcion takes the drawer flag and pin from the ticket settings, and it accepts a
            // null policy list.
            Assert.True(venta.AbrirCajon);
            Assert.Equal(1, venta.CajonPin);
            Assert.Equal("PDF", venta.Impresora);
            // The cut does not open the drawer even though AbrirCajon is on. A sale does not open
            // it when the settings leave AbrirCajon unset.
            Assert.False(r.Corte(new CajaCorte(), Negocio, Ticket, "Dueña").AbrirCajon);
            Assert.False(r.Recepcion(Venta(), Negocio, new ConfiguracionTicket { ImpresoraPredeterminada = "PDF" }, null).AbrirCajon);
        }
    }
}
