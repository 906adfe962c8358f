/*
 * Builds receipt-style TicketDocument objects from orders, payments, cash-register closings and
 * outsourced-shipment lists, then prints them through the Windows print system or renders them to
 * a preview bitmap. Every builder appends TicketLine entries top to bottom: order tickets start
 * from Cabecera (which calls EncabezadoNegocio) and most end with PieYBarras, which sets the
 * barcode and cash-drawer options. Imprimir measures the finished document to size the paper, and
 * OnPrintPage then draws the logo, the lines and the barcode across PrintPage events. The drawing
 * helpers are shared between printing, preview and measurement, so their spacing constants must
 * stay in step with MedirAltoCentesimas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Services.Tickets
{
    /// <summary>
    /// Construye un TicketDocument a partir de una orden y lo imprime con
    /// System.Drawing.Printing. Usa la impresora TÉRMICA del equipo como cualquier
    /// periférico Windows (driver instalado). Ancho derivado de ConfiguracionTicket.Tamano.
    /// </summary>
    public class TicketRenderer
    {
        /// <summary>
        /// Document being printed by the current Imprimir call; OnPrintPage reads it because the
        /// PrintPage event carries no reference to it.
        /// </summary>
        private TicketDocument _doc;
        /// <summary>
        /// Index of the next line to draw, kept between PrintPage events so a long ticket resumes
        /// on the next page where the previous one stopped; Imprimir resets it to 0 before each
        /// job.
        /// </summary>
        private int _indice;

        /// <summary>Grupo al que pertenecen las líneas de políticas (para omitirlas al reimprimir).</summary>
        public const string GrupoPoliticas = "politicas";

        /// <summary>Fuente usada para todo el texto del ticket.</summary>
        private const string FuenteTicket = "Segoe UI";

        /// <summary>
        /// Builds the reception ticket: header, item detail, totals, optional payment method,
        /// promised delivery date, home-service notice, policies and then the footer with the
        /// barcode, in that fixed order.
        /// </summary>
        public TicketDocument Recepcion(Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk, List<PoliticaServicio> politicas, bool reimpresion = false)
        {
            // Cabecera creates the document and sets paper width, printer and title, so every
            // later line is appended after the business header and customer data.
            var doc = Cabecera(orden, neg, tk, "TICKET DE RECEPCIÓN");
            // On reprints a small centered line with the current date and time goes right under
            // the header, so the copy can be told apart from the original.
            if (reimpresion)
                doc.Add(TicketLine.Texto2("** REIMPRESIÓN " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " **", TicketAlign.Center, false, 7f));
            DetalleConceptos(doc, orden);
            Totales(doc, orden);
            // The payment-method line appears only when the order has one recorded; orders without
            // it skip straight to the separator.
            if (orden.MetodoPago.HasValue)
                doc.Add(TicketLine.DosCol("Forma de pago:", orden.MetodoPago.Value.Display(), false, 8f));
            doc.Add(TicketLine.Sep());
            if (orden.FechaEstimadaEntrega.HasValue)
                doc.Add(TicketLine.Texto2("ENTREGA: " + orden.FechaEstimadaEntrega.Value.ToString("dd/MM/yyyy HH:mm"), TicketAlign.Center, true, 9f));
            if (orden.RequiereDomicilio)
                doc.Add(TicketLine.Texto2("** SERVICIO A DOMICILIO **", TicketAlign.Center, true, 8f));
            // Policies go before PieYBarras, so they print above the custom message and the footer
            // text.
            Politicas(doc, tk, politicas);
            PieYBarras(doc, orden, neg, tk);
            return doc;
        }

        /// <summary>
        /// Payment receipt: it shows the amount and method passed in, plus the balance that
        /// orden.Saldo holds at the time of the call, so the caller decides whether the payment is
        /// already reflected in it.
        /// </summary>
        public TicketDocument Pago(Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk, decimal monto, string metodo)
        {
            var doc = Cabecera(orden, neg, tk, "TICKET DE PAGO");
            doc.Add(TicketLine.DosCol("Pago recibido:", monto.ToString("$0.00"), true, 9f));
            doc.Add(TicketLine.DosCol("Método:", metodo, false, 8f));
            doc.Add(TicketLine.DosCol("Saldo:", orden.Saldo.ToString("$0.00"), true, 8f));
            PieYBarras(doc, orden, neg, tk);
            return doc;
        }

        /// <summary>
        /// Same layout as Pago with different labels; the balance shown is whatever orden.Saldo
        /// holds when this is called.
        /// </summary>
        public TicketDocument Abono(Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk, decimal monto, string metodo)
        {
            var doc = Cabecera(orden, neg, tk, "TICKET DE ABONO");
            doc.Add(TicketLine.DosCol("Abono:", monto.ToString("$0.00"), true, 9f));
            doc.Add(TicketLine.DosCol("Método:", metodo, false, 8f));
            doc.Add(TicketLine.DosCol("Saldo restante:", orden.Saldo.ToString("$0.00"), true, 8f));
            PieYBarras(doc, orden, neg, tk);
            return doc;
        }

        /// <summary>
        /// Cash-closing ticket: it builds its own document instead of using Cabecera because no
        /// order is involved, and it never calls PieYBarras, so it sets no barcode and leaves the
        /// drawer fields untouched.
        /// </summary>
        public TicketDocument Corte(CajaCorte corte, ConfiguracionNegocio neg, ConfiguracionTicket tk, string cajero)
        {
            var doc = new TicketDocument { AnchoMm = tk.Tamano, Impresora = tk.ImpresoraPredeterminada, Titulo = "CORTE DE CAJA" };
            EncabezadoNegocio(doc, neg, tk);
            doc.Add(TicketLine.Texto2("CORTE DE CAJA", TicketAlign.Center, true, 11f));
            doc.Add(TicketLine.Texto2(DateTime.Now.ToString("dd/MM/yyyy HH:mm"), TicketAlign.Center, false, 8f));
            doc.Add(TicketLine.Texto2("Cajero: " + cajero, TicketAlign.Center, false, 8f));
            doc.Add(TicketLine.Sep());
            doc.Add(TicketLine.DosCol("Fondo inicial:", corte.FondoInicial.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Ventas efectivo:", corte.VentasEfectivo.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Ventas tarjeta:", corte.VentasTarjeta.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Ventas crédito:", corte.VentasCredito.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Abonos:", corte.Abonos.ToString("$0.00"), false, 8f));
            // The cash/card breakdown of installment payments is printed only when at least one of
            // the two is positive; with both at zero only the "Abonos" total shows.
            if (corte.AbonosEfectivo > 0 || corte.AbonosTarjeta > 0)
            {
                doc.Add(TicketLine.DosCol("   en efectivo:", corte.AbonosEfectivo.ToString("$0.00"), false, 8f));
                doc.Add(TicketLine.DosCol("   con tarjeta:", corte.AbonosTarjeta.ToString("$0.00"), false, 8f));
            }
            doc.Add(TicketLine.DosCol("Cortesías:", corte.Cortesias.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Descuentos:", corte.Descuentos.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("Gastos:", corte.Gastos.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.Sep());
            // The three reconciliation figures come straight from CajaCorte and are only formatted
            // here, not computed.
            doc.Add(TicketLine.DosCol("Esperado en caja:", corte.TotalEsperado.ToString("$0.00"), true, 9f));
            doc.Add(TicketLine.DosCol("Efectivo contado:", corte.EfectivoContado.ToString("$0.00"), true, 9f));
            doc.Add(TicketLine.DosCol("Diferencia:", corte.Diferencia.ToString("$0.00"), true, 9f));
            doc.Add(TicketLine.Espacio());
            doc.Add(TicketLine.Texto2("____________________", TicketAlign.Center, false, 8f));
            doc.Add(TicketLine.Texto2("Firma", TicketAlign.Center, false, 8f));
            return doc;
        }

        /// <summary>
        /// "RELACIÓN DE ENVÍO A MAQUILA" — ticket de tu sucursal para imprimir y firmar
        /// cuando un envío a maquila/tintorería sale con sus piezas. Desglosa por orden,
        /// agrupa categorías y muestra el consolidado. Solo lectura: no sella el envío.
        /// </summary>
        public TicketDocument RelacionMaquila(EnvioMaquila envio, ConfiguracionNegocio neg, ConfiguracionTicket tk)
        {
            // Like Corte, this builds the document directly because it covers many orders rather
            // than one.
            var doc = new TicketDocument { AnchoMm = tk.Tamano, Impresora = tk.ImpresoraPredeterminada, Titulo = "RELACIÓN DE ENVÍO A MAQUILA" };
            EncabezadoNegocio(doc, neg, tk);
            doc.Add(TicketLine.Texto2("RELACIÓN DE ENVÍO", TicketAlign.Center, true, 11f));
            doc.Add(TicketLine.Texto2("A MAQUILA / TINTORERÍA", TicketAlign.Center, true, 8.5f));
            doc.Add(TicketLine.DosCol("Relación:", envio.Folio, true, 10f));
            doc.Add(TicketLine.DosCol("Fecha:", envio.FechaEnvio.ToString("dd/MM/yyyy HH:mm"), false, 8f));
            if (!string.IsNullOrWhiteSpace(envio.DestinoNombre))
                doc.Add(TicketLine.Texto2("Destino: " + envio.DestinoNombre, TicketAlign.Left, true, 8f));
            if (!string.IsNullOrWhiteSpace(envio.UsuarioNombre))
                doc.Add(TicketLine.Texto2("Envía: " + envio.UsuarioNombre, TicketAlign.Left, false, 8f));
            // The status line is printed only when the shipment is in a state other than Enviado.
            if (envio.Estatus != EstatusEnvio.Enviado)
                doc.Add(TicketLine.Texto2("Estatus: " + envio.Estatus.Display(), TicketAlign.Left, true, 8f));
            if (!string.IsNullOrWhiteSpace(envio.Observaciones))
                doc.Add(TicketLine.Texto2("Obs: " + envio.Observaciones, TicketAlign.Left, false, 7.5f));
            doc.Add(TicketLine.Sep());

            // Detalle por orden: una cabecera por orden y sus renglones (ya vienen ordenados por OrdenId).
            int ordenesN = 0, renglonesN = 0;
            // Starts at -1 so the first detail row always opens an order header; grouping depends
            // on rows for the same OrdenId being consecutive, otherwise an order would get a
            // repeated header and be counted twice in ordenesN.
            int ultimaOrden = -1;
            foreach (var d in envio.Detalle)
            {
                // A change of OrdenId starts a new order block; e.g. rows with ids 5,5,7 give two
                // headers and ordenesN = 2.
                if (d.OrdenId != ultimaOrden)
                {
                    ultimaOrden = d.OrdenId;
                    ordenesN++;
                    // renglonesN > 0 means a previous block exists, so a blank line separates
                    // orders but none is added before the first one.
                    if (renglonesN > 0) doc.Add(TicketLine.Espacio());
                    doc.Add(TicketLine.Texto2("Orden " + d.OrdenFolio + " · " + d.ClienteNombre, TicketAlign.Left, true, 8.5f));
                    if (d.FechaPrometida.HasValue)
                        doc.Add(TicketLine.Texto2("   entrega " + d.FechaPrometida.Value.ToString("dd/MM HH:mm"), TicketAlign.Left, false, 7f));
                }
                // Optional parts are joined only when present; e.g. Categoria "Edredón",
                // Descripcion "Matrimonial", Color "azul" and no note give "· Edredón ·
                // Matrimonial · azul".
                string concepto = "· " + (string.IsNullOrWhiteSpace(d.Categoria) ? "" : d.Categoria + " · ") + d.Descripcion
                                  + (string.IsNullOrWhiteSpace(d.Color) ? "" : " · " + d.Color)
                                  + (string.IsNullOrWhiteSpace(d.Observacion) ? "" : " (" + d.Observacion + ")");
                // Quantity is printed with up to three decimals and no trailing zeros ("0.###"),
                // so 2.500 becomes "2.5", and returned rows are tagged "[regresó]".
                string cant = d.Cantidad.ToString("0.###") + " " + UnidadServicio.Display(d.Unidad) + (d.Regresado ? " [regresó]" : "");
                doc.Add(TicketLine.DosCol(concepto, cant, false, 8f));
                // The received/pending line is added only for rows not marked as returned that
                // have some quantity back, i.e. partial returns.
                if (!d.Regresado && d.CantidadRegresada > 0m)
                    doc.Add(TicketLine.Texto2("   Recibidas: " + d.CantidadRegresada.ToString("0.###") + "; pendientes: "
                        + d.CantidadPendiente.ToString("0.###") + " " + UnidadServicio.Display(d.Unidad), TicketAlign.Left, false, 7f));
                renglonesN++;
            }

            doc.Add(TicketLine.Sep());
            doc.Add(TicketLine.DosCol("Órdenes:", ordenesN.ToString(), false, 8f));
            doc.Add(TicketLine.DosCol("Renglones:", renglonesN.ToString(), false, 8f));
            // The consolidated section and its separator are skipped entirely when Consolidado()
            // returns no entries.
            var consolidado = envio.Consolidado();
            if (consolidado.Count > 0)
            {
                doc.Add(TicketLine.Sep());
                doc.Add(TicketLine.Texto2("CONSOLIDADO", TicketAlign.Center, true, 8.5f));
                foreach (var c in consolidado)
                    doc.Add(TicketLine.DosCol(c.Categoria, c.CantidadTexto + " (" + c.Renglones + " rengl.)", false, 8f));
            }

            // Two blank lines before each signature rule leave room to sign by hand.
            doc.Add(TicketLine.Espacio());
            doc.Add(TicketLine.Espacio());
            doc.Add(TicketLine.Texto2("______________________", TicketAlign.Center, false, 8f));
            doc.Add(TicketLine.Texto2("Entrega", TicketAlign.Center, false, 7.5f));
            doc.Add(TicketLine.Espacio());
            doc.Add(TicketLine.Espacio());
            doc.Add(TicketLine.Texto2("______________________", TicketAlign.Center, false, 8f));
            // The receiver label falls back to "maquila" when the destination name is null.
            doc.Add(TicketLine.Texto2("Recibe (" + (envio.DestinoNombre ?? "maquila") + ")", TicketAlign.Center, false, 7.5f));
            // This ticket never sets a barcode, and the drawer is disabled explicitly so printing
            // it does not open the cash drawer.
            doc.AbrirCajon = false;
            return doc;
        }

        /// <summary>
        /// Shared start for every order ticket: it creates the document from the ticket
        /// configuration, adds the business header, then the title, folio, reception date and
        /// customer, closed by a separator.
        /// </summary>
        private TicketDocument Cabecera(Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk, string titulo)
        {
            var doc = new TicketDocument { AnchoMm = tk.Tamano, Impresora = tk.ImpresoraPredeterminada, Titulo = titulo };
            EncabezadoNegocio(doc, neg, tk);
            doc.Add(TicketLine.Texto2(titulo, TicketAlign.Center, true, 10f));
            doc.Add(TicketLine.DosCol("Folio:", orden.Folio, true, 9f));
            doc.Add(TicketLine.DosCol("Fecha:", orden.FechaRecepcion.ToString("dd/MM/yyyy HH:mm"), false, 8f));
            doc.Add(TicketLine.Texto2("Cliente: " + orden.ClienteNombre, TicketAlign.Left, false, 8f));
            // The phone line is omitted when the customer phone is null or empty.
            if (!string.IsNullOrEmpty(orden.ClienteTelefono))
                doc.Add(TicketLine.Texto2("Tel: " + orden.ClienteTelefono, TicketAlign.Left, false, 8f));
            doc.Add(TicketLine.Sep());
            return doc;
        }

        /// <summary>
        /// Writes the business name, address and phone, each only when not blank, and records the
        /// logo path only when logos are enabled and the file exists at this moment; the logo
        /// itself is drawn later by DibujarLogo, not added as a line.
        /// </summary>
        private void EncabezadoNegocio(TicketDocument doc, ConfiguracionNegocio neg, ConfiguracionTicket tk)
        {
            if (tk.MostrarLogo && !string.IsNullOrEmpty(neg.LogoPath) && File.Exists(neg.LogoPath))
                doc.LogoPath = neg.LogoPath;
            if (!string.IsNullOrWhiteSpace(neg.Nombre))
                doc.Add(TicketLine.Texto2(neg.Nombre, TicketAlign.Center, true, 11f));
            if (!string.IsNullOrWhiteSpace(neg.Direccion))
                doc.Add(TicketLine.Texto2(neg.Direccion, TicketAlign.Center, false, 7f));
            if (!string.IsNullOrWhiteSpace(neg.Telefono))
                doc.Add(TicketLine.Texto2("Tel: " + neg.Telefono, TicketAlign.Center, false, 7f));
            doc.Add(TicketLine.Sep());
        }

        /// <summary>
        /// Two-column item list with a bold CONCEPTO/IMPORTE heading; each row's left text wraps
        /// inside the left column and its amount is drawn right-aligned on the same row.
        /// </summary>
        private void DetalleConceptos(TicketDocument doc, Orden orden)
        {
            doc.Add(TicketLine.DosCol("CONCEPTO", "IMPORTE", true, 7.5f));
            foreach (var d in orden.Detalle)
            {
                // Cantidad y unidad DESPUÉS de la descripción.
                string concepto = d.Descripcion + (string.IsNullOrWhiteSpace(d.Color) ? "" : " · " + d.Color)
                                  + (string.IsNullOrWhiteSpace(d.Observacion) ? "" : " (" + d.Observacion + ")")
                                  + "  " + d.Cantidad.ToString("0.###") + UnidadServicio.Display(d.Unidad);
                // The quantity follows the description with two spaces and the unit text straight
                // after the number, e.g. "Camisa · blanca  3" plus the unit display; amounts use
                // "$0.00", so 45.5 prints as "$45.50".
                doc.Add(TicketLine.DosCol(concepto, d.Importe.ToString("$0.00"), false, 8f));
            }
            doc.Add(TicketLine.Sep());
        }

        private void Totales(TicketDocument doc, Orden orden)
        {
            doc.Add(TicketLine.DosCol("Subtotal:", orden.Subtotal.ToString("$0.00"), false, 8f));
            // Discount and stay fee rows appear only when positive; the discount is shown with a
            // leading minus sign added to the formatted amount.
            if (orden.Descuento > 0) doc.Add(TicketLine.DosCol("Descuento:", "-" + orden.Descuento.ToString("$0.00"), false, 8f));
            if (orden.ComisionEstancia > 0) doc.Add(TicketLine.DosCol("Comisión estancia:", orden.ComisionEstancia.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("TOTAL:", orden.Total.ToString("$0.00"), true, 10f));
            doc.Add(TicketLine.DosCol("Anticipo/Pago:", orden.Anticipo.ToString("$0.00"), false, 8f));
            doc.Add(TicketLine.DosCol("SALDO:", orden.Saldo.ToString("$0.00"), true, 9f));
        }

        /// <summary>
        /// Adds the policies block only when the configuration enables it and the list is non-null
        /// and non-empty; each of its lines, including the separator and title, is tagged with
        /// GrupoPoliticas so they can be picked out of the document later.
        /// </summary>
        private void Politicas(TicketDocument doc, ConfiguracionTicket tk, List<PoliticaServicio> politicas)
        {
            if (!tk.MostrarPoliticas || politicas == null || politicas.Count == 0) return;
            doc.Add(ConGrupo(TicketLine.Sep(), GrupoPoliticas));
            doc.Add(ConGrupo(TicketLine.Texto2("POLÍTICAS", TicketAlign.Center, true, 7f), GrupoPoliticas));
            foreach (var p in politicas)
                doc.Add(ConGrupo(TicketLine.Texto2(p.Texto, TicketAlign.Left, false, 6.5f), GrupoPoliticas));
        }

        /// <summary>
        /// Sets the group on the line it receives and returns that same line, so it can wrap a
        /// TicketLine factory call inside doc.Add.
        /// </summary>
        private static TicketLine ConGrupo(TicketLine l, string grupo) { l.Grupo = grupo; return l; }

        /// <summary>
        /// Common footer: a blank line, the barcode set to the order folio, the optional custom
        /// message and footer text, and the drawer settings copied from the ticket configuration.
        /// </summary>
        private void PieYBarras(TicketDocument doc, Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk)
        {
            doc.Add(TicketLine.Espacio());
            // The barcode is not a TicketLine; it is drawn after all lines by DibujarBarras, and
            // MedirAltoCentesimas reserves its height separately.
            doc.CodigoBarras = orden.Folio;
            if (!string.IsNullOrWhiteSpace(tk.MensajePersonalizado))
                doc.Add(TicketLine.Texto2(tk.MensajePersonalizado, TicketAlign.Center, false, 7.5f));
            if (!string.IsNullOrWhiteSpace(tk.PieTicket))
                doc.Add(TicketLine.Texto2(tk.PieTicket, TicketAlign.Center, false, 7f));
            doc.AbrirCajon = tk.AbrirCajon;
            doc.CajonPin = tk.CajonPin;
        }

        /// <summary>
        /// Imprime el documento en la impresora indicada usando el driver del equipo.
        /// Ancho físico: 80 mm → ~72 mm imprimibles, 58 mm → ~48 mm.
        /// El alto de la página se ajusta al contenido medido.
        /// </summary>
        public void Imprimir(TicketDocument doc)
        {
            // These fields must be set before pd.Print(), because OnPrintPage reads them during
            // the print job.
            _doc = doc;
            _indice = 0;
            using (var pd = new PrintDocument())
            {
                pd.DocumentName = doc.Titulo ?? "Ticket";
                if (!string.IsNullOrEmpty(doc.Impresora)) pd.PrinterSettings.PrinterName = doc.Impresora;
                // Any AnchoMm other than "58" is treated as 80 mm paper; 72 mm printable is
                // 72/25.4*100 = 283 hundredths of an inch, and 48 mm gives 188.
                int anchoTicketCent = (int)((doc.AnchoMm == "58" ? 48 : 72) / 25.4 * 100);
                // Paper length follows the measured content plus 16 hundredths; e.g. content
                // measuring 524 hundredths gives a 540-hundredth page.
                int altoTicketCent = MedirAltoCentesimas(doc, anchoTicketCent) + 16;
                pd.DefaultPageSettings.PaperSize = new PaperSize("Ticket", anchoTicketCent, altoTicketCent);
                // Margins of 8 hundredths of an inch on each side; RenderImagen and
                // MedirAltoCentesimas assume the same margin as 7.68 px at 96 dpi.
                pd.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
                pd.OriginAtMargins = true;
                pd.PrintPage += OnPrintPage;
                pd.Print();
            }
            // The drawer is opened only after the print call returns and only when a printer name
            // is set, because RawPrinterHelper needs a printer name.
            if (doc.AbrirCajon && !string.IsNullOrEmpty(doc.Impresora))
                RawPrinterHelper.AbrirCajon(doc.Impresora, doc.CajonPin);
        }

        /// <summary>
        /// Draws as many lines as fit on the current page and reports whether another page is
        /// needed; the logo goes only on the first page, and the barcode is drawn only once all
        /// lines are done.
        /// </summary>
        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            float x = e.MarginBounds.Left, w = e.MarginBounds.Width, y = e.MarginBounds.Top;
            float bottom = e.MarginBounds.Bottom;

            if (_indice == 0) DibujarLogo(g, _doc.LogoPath, x, ref y, w);

            while (_indice < _doc.Lineas.Count)
            {
                DibujarLinea(g, _doc.Lineas[_indice], x, ref y, w);
                _indice++;
                // A page break is requested when lines remain and y has come within 40 units of
                // the bottom margin; the current page returns early, and the next event resumes at
                // _indice.
                if (_indice < _doc.Lineas.Count && y > bottom - 40f) { e.HasMorePages = true; return; }
            }

            DibujarBarras(g, _doc.CodigoBarras, x, ref y, w);
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws the logo centered, at most 60% of the usable width and never wider than the image,
        /// keeping its aspect ratio; e.g. width 256 and a 400×200 image give about 154×77, and y
        /// then advances by h + 4.
        /// </summary>
        private static void DibujarLogo(Graphics g, string logoPath, float x, ref float y, float ancho)
        {
            if (string.IsNullOrEmpty(logoPath) || !File.Exists(logoPath)) return;
            try
            {
                using (var img = Image.FromFile(logoPath))
                {
                    float w = Math.Min(ancho * 0.6f, img.Width);
                    float h = img.Height * (w / img.Width);
                    g.DrawImage(img, x + (ancho - w) / 2f, y, w, h);
                    y += h + 4f;
                }
            }
            catch { }
        }

        /// <summary>
        /// Dibuja una línea. Con DosColumnas usa StringFormat Near/Far: la descripción a la
        /// izquierda (62 % del ancho) y el importe pegado a la derecha en el MISMO renglón.
        /// </summary>
        private static void DibujarLinea(Graphics g, TicketLine l, float x, ref float y, float ancho)
        {
            // A blank line and a separator each advance y by 6; the separator is drawn 2 units
            // below the current y.
            if (l.Salto) { y += 6f; return; }
            if (l.Separador)
            {
                using (var lp = new Pen(Color.Black, 0.6f)) g.DrawLine(lp, x, y + 2f, x + ancho, y + 2f);
                y += 6f; return;
            }
            var style = l.Bold ? FontStyle.Bold : FontStyle.Regular;
            using (var font = new Font(FuenteTicket, l.SizePt, style))
            {
                if (l.DosColumnas)
                {
                    using (var left = new StringFormat { Alignment = StringAlignment.Near })
                    using (var right = new StringFormat { Alignment = StringAlignment.Far })
                    {
                        float colW = ancho * 0.62f;
                        // Row height comes from the left text wrapped in 62% of the width; the
                        // right column gets the remaining 38% and is not measured, so a long
                        // amount is clipped to the left column's height.
                        float h = g.MeasureString(l.ColIzq ?? "", font, (int)colW).Height;
                        g.DrawString(l.ColIzq ?? "", font, Brushes.Black, new RectangleF(x, y, colW, h + 2f), left);
                        g.DrawString(l.ColDer ?? "", font, Brushes.Black, new RectangleF(x + colW, y, ancho * 0.38f, h + 2f), right);
                        // The extra 2 units of spacing after each text row match the + 2f that
                        // MedirAltoCentesimas adds per line.
                        y += h + 2f;
                    }
                }
                else
                {
                    var sf = new StringFormat
                    {
                        Alignment = l.Align == TicketAlign.Center ? StringAlignment.Center
                            : l.Align == TicketAlign.Right ? StringAlignment.Far
                            : StringAlignment.Near
                    };
                    using (sf)
                    {
                        // Single-column text wraps to the full usable width, and the measured
                        // height sets both the drawing box and how far y advances.
                        var size = g.MeasureString(l.Texto ?? "", font, (int)ancho);
                        g.DrawString(l.Texto ?? "", font, Brushes.Black, new RectangleF(x, y, ancho, size.Height + 2f), sf);
                        y += size.Height + 2f;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the Code39 barcode in a box 80% wide and 36 high, centered, then the code in text
        /// 40 below its top; together with the 4-unit gap this is the 60 that MedirAltoCentesimas
        /// reserves.
        /// </summary>
        private static void DibujarBarras(Graphics g, string codigo, float x, ref float y, float ancho)
        {
            if (string.IsNullOrEmpty(codigo)) return;
            y += 4f;
            Code39.Dibujar(g, codigo, new RectangleF(x + ancho * 0.1f, y, ancho * 0.8f, 36f));
            y += 40f;
            using (var f = new Font(FuenteTicket, 8f, FontStyle.Bold))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(codigo, f, Brushes.Black, new RectangleF(x, y, ancho, 16f), sf);
        }

        /// <summary>
        /// Renderiza el ticket a una imagen bitmap escalada para previsualizar en la pantalla
        /// de ajustes. El ancho sigue el tamaño configurado (80/58 mm) y el alto se calcula
        /// midiendo el contenido real, para mostrar fielmente cómo saldrá impreso.
        /// escala: factor de magnificación de la imagen (el ancho/alto físico sigue siendo el del tamaño).
        /// </summary>
        public Bitmap RenderImagen(TicketDocument doc, float escala = 1.7f)
        {
            // Same width and height rule as Imprimir, so the preview has the proportions of the
            // printed page.
            int anchoCent = (int)((doc.AnchoMm == "58" ? 48 : 72) / 25.4 * 100);
            int altoCent = MedirAltoCentesimas(doc, anchoCent) + 16;
            // Pixeles "naturales" del ticket a 96 dpi (mismo cálculo que usa MedirAltoCentesimas).
            float anchoDoc = anchoCent / 100f * 96f;
            float margenDoc = 7.68f; // margen de 8 centésimas de pulgada a 96 dpi
            float ancho = anchoDoc - margenDoc * 2f;
            int w = (int)(anchoDoc * escala);
            // The bitmap is scaled by escala, e.g. 271.7 × 1.7 ≈ 461 px wide; the ScaleTransform
            // below applies the same factor, so drawing code keeps working in unscaled units.
            int h = (int)(altoCent / 100f * 96f * escala);
            // Both sides are kept at 8 px or more so the Bitmap constructor never gets a zero or
            // negative size.
            if (w < 8) w = 8;
            if (h < 8) h = 8;
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.ScaleTransform(escala, escala);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                float x = margenDoc, y = margenDoc;
                // Unlike OnPrintPage, the preview draws every line on one image with no page
                // breaks.
                DibujarLogo(g, doc.LogoPath, x, ref y, ancho);
                foreach (var l in doc.Lineas) DibujarLinea(g, l, x, ref y, ancho);
                DibujarBarras(g, doc.CodigoBarras, x, ref y, ancho);
            }
            return bmp;
        }

        /// <summary>
        /// Mide el alto real del ticket en centésimas de pulgada (100 = 1 pulgada) para
        /// definir el tamaño de página: el largo de papel se ajusta al contenido.
        /// Acumula exactamente lo mismo que dibuja: logo + líneas (medidas igual que en
        /// DibujarLinea: 2 columnas usa el alto de la col. izquierda + 2) + código de barras.
        /// </summary>
        private int MedirAltoCentesimas(TicketDocument doc, int anchoCent)
        {
            // A 1×1 bitmap supplies a Graphics object only for MeasureString; nothing is drawn on
            // it.
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                g.PageUnit = GraphicsUnit.Pixel; // px ≈ pulgadas*96 bajo la resolución de impresora

                // Usable width in pixels, e.g. 188 hundredths for 58 mm gives 180.48 − 15.36 =
                // 165.12 px; the 32 px floor keeps the wrapping width positive.
                float ancho = anchoCent / 100f * 96f - 7.68f * 2f; // ancho útil en px
                if (ancho < 32f) ancho = 32f;
                float alto = 0f;

                // Logo (si se va a imprimir)
                if (!string.IsNullOrEmpty(doc.LogoPath) && File.Exists(doc.LogoPath))
                {
                    try
                    {
                        using (var img = Image.FromFile(doc.LogoPath))
                        {
                            float w = Math.Min(ancho * 0.6f, img.Width);
                            float h = img.Height * (w / img.Width);
                            alto += h + 4f; // + hueco
                        }
                    }
                    catch { }
                }

                // Líneas
                foreach (var l in doc.Lineas)
                {
                    if (l.Salto) { alto += 6f; continue; }
                    if (l.Separador) { alto += 6f; continue; }

                    var style = l.Bold ? FontStyle.Bold : FontStyle.Regular;
                    using (var font = new Font(FuenteTicket, l.SizePt, style))
                    {
                        // Two-column lines are measured by their left text in 62% of the width,
                        // exactly as DibujarLinea sizes the row.
                        string texto = l.DosColumnas ? (l.ColIzq ?? "") : (l.Texto ?? "");
                        // En 2 columnas mide con el ancho de la col. izquierda (donde rinde la descripción).
                        float anchoTxt = l.DosColumnas ? ancho * 0.62f : ancho;
                        var size = g.MeasureString(texto, font, (int)anchoTxt);
                        alto += size.Height + 2f;
                    }
                }

                // Código de barras (si aplica): 4 (hueco) + 36 (barras) + 16 (texto folio) + 4 de margen = 60
                if (!string.IsNullOrEmpty(doc.CodigoBarras))
                    alto += 60f;

                // Pixels are converted back to hundredths of an inch; e.g. 480 px becomes 500 + 24
                // = 524.
                int resultCent = (int)(alto / 96f * 100) + 24; // margen superior+inferior del ticket
                // Results under 60 hundredths are raised to 60 so even an empty ticket gets a
                // non-trivial page length.
                return resultCent < 60 ? 60 : resultCent;
            }
        }

        /// <summary>
        /// Delivery receipt: it repeats the item detail and totals, adds any amount collected at
        /// delivery, and stamps the current time as the delivery time.
        /// </summary>
        public TicketDocument Entrega(Orden orden, ConfiguracionNegocio neg, ConfiguracionTicket tk,
            decimal cobroEntrega = 0m, string metodoCobro = null)
        {
            var doc = Cabecera(orden, neg, tk, "COMPROBANTE DE ENTREGA");
            DetalleConceptos(doc, orden);
            Totales(doc, orden);
            // The collection line appears only for a positive amount, and the method is appended
            // after a space only when it is not blank, e.g. "$120.00 Efectivo".
            if (cobroEntrega > 0m)
                doc.Add(TicketLine.DosCol("Cobro al entregar:", cobroEntrega.ToString("$0.00") + (string.IsNullOrWhiteSpace(metodoCobro) ? "" : " " + metodoCobro), true, 8f));
            doc.Add(TicketLine.Sep());
            doc.Add(TicketLine.Texto2("ENTREGADO: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), TicketAlign.Center, true, 9f));
            // The pending-balance warning is added only while the order still has a positive
            // Saldo.
            if (orden.Saldo > 0) doc.Add(TicketLine.Texto2("SALDO PENDIENTE: " + orden.Saldo.ToString("$0.00"), TicketAlign.Center, true, 8f));
            PieYBarras(doc, orden, neg, tk);
            return doc;
        }
    }
}
