/*
 * Builds and prints a paged report of one maquila shipment: a header, a table with one row per
 * detail, totals, a consolidated summary and two signature lines. Imprimir sends it to whatever
 * printer the user picks. ExportarPdf first checks that the system PDF printer exists and asks for
 * a file name, then prints to that file. Crear wires a row counter shared between the BeginPrint
 * and PrintPage handlers. On each page, Dibujar draws rows starting from that counter and returns
 * where the next page must resume. Fila draws one table row and sizes its height to the text.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Impresión de la Relación de Envío a Maquila en CARTA. Se imprime a la impresora en
    /// papel; con "Microsoft Print to PDF" elegida en el diálogo de Windows se obtiene PDF.
    /// </summary>
    public static class RelacionCartaPrinter
    {
        /// <summary>Nombre de la impresora PDF del sistema operativo.</summary>
        const string ImpresoraPdf = "Microsoft Print to PDF";
        /// <summary>
        /// Imprimir con diálogo de impresora. La opción de PDF queda visible: se elige
        /// «Microsoft Print to PDF» y se guarda el archivo desde el diálogo de Windows.
        /// </summary>
        public static void Imprimir(IWin32Window owner, EnvioMaquila envio, ConfiguracionNegocio neg)
        {
            // Both objects are disposed when the method ends; because the dialog's Document is
            // doc, the printer chosen in the dialog is the one doc.Print uses.
            using var doc = Crear(envio, neg);
            using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            try { doc.Print(); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Imprimir relación"); }
        }

        /// <summary>
        /// Salida PDF directa: usa la impresora del sistema "Microsoft Print to PDF";
        /// pide el nombre y ubicación con el diálogo de guardar. No requiere complementos.
        /// </summary>
        public static void ExportarPdf(IWin32Window owner, EnvioMaquila envio, ConfiguracionNegocio neg)
        {
            // The installed printer name must match exactly; otherwise the user is sent to
            // Imprimir.
            bool existe = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>().Any(p => p == ImpresoraPdf);
            if (!existe)
            {
                MessageBox.Show(owner,
                    "No se encontró la impresora \"" + ImpresoraPdf + "\".\n" +
                    "Use Imprimir y elija una impresora PDF.", "Guardar PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Relacion_" + envio.Folio + ".pdf" };
            if (sfd.ShowDialog(owner) != DialogResult.OK) return;
            using var doc = Crear(envio, neg);
            doc.PrinterSettings.PrinterName = ImpresoraPdf;     // ignora la predeterminada del usuario
            // With PrintToFile and PrintFileName set, the output goes to the path chosen in the
            // save dialog instead of a second prompt.
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = sfd.FileName;
            try
            {
                doc.Print();
                MessageBox.Show(owner, "PDF generado:\n" + sfd.FileName, "Guardar PDF");
            }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Guardar PDF"); }
        }

        public static PrintDocument Crear(EnvioMaquila envio, ConfiguracionNegocio neg)
        {
            // Margins are in hundredths of an inch, so 60 is 0.6 inch on every side.
            var doc = new PrintDocument { DocumentName = "Relacion " + envio.Folio, DefaultPageSettings = { Margins = new Margins(60, 60, 60, 60) } };
            // Both lambdas capture this counter. BeginPrint resets it so that printing the same
            // document again starts at row 0, and each PrintPage stores the index where Dibujar
            // stopped.
            int fila = 0;
            doc.BeginPrint += (s, e) => fila = 0;
            doc.PrintPage += (s, e) => fila = Dibujar(e, envio, neg, fila);
            return doc;
        }

        private static int Dibujar(PrintPageEventArgs e, EnvioMaquila envio, ConfiguracionNegocio neg, int fila)
        {
            var g = e.Graphics;
            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float ancho = e.MarginBounds.Width;
            float limiteInferior = e.MarginBounds.Bottom;
            // Relative column widths are scaled to the printable width. They sum to 9.95, so with
            // a width of 730 the Prenda column gets 730 × 1.9 / 9.95 ≈ 139.4.
            var pesos = new[] { 0.8f, 1.4f, 1.0f, 1.9f, 0.8f, 0.7f, 1.5f, 1.05f, 0.8f };
            float suma = pesos.Sum();
            var anchos = pesos.Select(p => ancho * p / suma).ToArray();
            var encabezados = new[] { "Orden", "Cliente", "Tipo", "Prenda", "Color", "Cant.", "Observación", "Prometida", "Regresó" };
            var detalles = envio.Detalle;

            // Fonts and pens are created and disposed on every page.
            using var fTitulo = new Font("Segoe UI", 15f, FontStyle.Bold);
            using var fTexto = new Font("Segoe UI", 9.5f);
            using var fEtiqueta = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            using var fHead = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var fFila = new Font("Segoe UI", 8.5f);
            using var lapiz = new Pen(Color.Black, 0.8f);
            using var lapizSuave = new Pen(Color.LightGray, 0.5f);

            g.DrawString("RELACIÓN DE ENVÍO A MAQUILA   " + envio.Folio, fTitulo, Brushes.Black, x, y);
            y += 30;
            g.DrawString("De: " + neg.Nombre + (string.IsNullOrWhiteSpace(neg.Telefono) ? "" : "   Tel. " + neg.Telefono), fEtiqueta, Brushes.Black, x, y);
            g.DrawString("Para: " + (envio.DestinoNombre ?? "(sin destino)"), fEtiqueta, Brushes.Black, x + ancho / 2f, y);
            y += 20;
            g.DrawString("Fecha de envío: " + envio.FechaEnvio.ToString("dd/MM/yyyy HH:mm") + "     Envía: " + envio.UsuarioNombre + "     Estatus: " + envio.Estatus.Display(), fTexto, Brushes.Black, x, y);
            y += 18;
            if (!string.IsNullOrWhiteSpace(envio.Observaciones))
            {
                g.DrawString("Observaciones: " + envio.Observaciones, fTexto, Brushes.Black, new RectangleF(x, y, ancho, 34));
                y += 34;
            }
            // A nonzero starting row means this is a continuation page; the shipment header and
            // column headings are repeated on each page.
            if (fila > 0) { g.DrawString("(continuación)", fTexto, Brushes.DimGray, x, y); y += 16; }
            y += 6;
            Fila(g, fHead, encabezados, x, ref y, anchos, head: true);
            g.DrawLine(lapiz, x, y, x + ancho, y);
            y += 3;

            // This resets on every page, so the first row of a page always shows its order folio
            // and client again.
            string ordenAnterior = null;
            for (; fila < detalles.Count; fila++)
            {
                // The loop stops once the cursor is within 160 units of the bottom margin. It
                // returns the current index unprinted so the next page starts with that row.
                // Totals and signatures are drawn only after the last row.
                if (y > limiteInferior - 160) { e.HasMorePages = true; return fila; }   // reservo espacio para totales y firmas
                var d = detalles[fila];
                // A row shows the folio and client only when its folio differs from the row before
                // it.
                bool nuevaOrden = d.OrdenFolio != ordenAnterior;
                ordenAnterior = d.OrdenFolio;
                // A light line separates orders, but not above the very first row of the shipment.
                if (nuevaOrden && fila > 0)
                    g.DrawLine(lapizSuave, x, y, x + ancho, y);
                Fila(g, fFila, new[]
                {
                    nuevaOrden ? d.OrdenFolio : "",
                    nuevaOrden ? (d.ClienteNombre ?? "") : "",
                    d.Categoria ?? "",
                    d.Descripcion ?? "",
                    d.Color ?? "",
                    d.Cantidad.ToString("0.###") + " " + UnidadServicio.Display(d.Unidad),
                    d.Observacion ?? "",
                    d.FechaPrometida?.ToString("dd/MM HH:mm") ?? "",
                    d.Regresado ? (d.FechaRegreso?.ToString("dd/MM") ?? "Sí")
                        : (d.CantidadRegresada > 0 ? d.CantidadRegresada.ToString("0.###") + "/" + d.Cantidad.ToString("0.###") : ""),
                }, x, ref y, anchos, head: false);
            }
            g.DrawLine(lapiz, x, y, x + ancho, y);
            y += 6;
            // Orders are counted by distinct OrdenId over the whole shipment, not only the current
            // page.
            int ordenes = detalles.Select(d => d.OrdenId).Distinct().Count();
            g.DrawString("Órdenes: " + ordenes + "     Renglones: " + detalles.Count + "     Regresadas: " + detalles.Count(d => d.Regresado), fEtiqueta, Brushes.Black, x, y);
            y += 20;
            var consolidado = envio.Consolidado();
            if (consolidado.Count > 0)
            {
                g.DrawString("Consolidado: " + ConsolidadoMaquila.Resumen(consolidado, "   ·   "), fTexto, Brushes.Black, new RectangleF(x, y, ancho, 34));
                y += 34;
            }
            y += 10;
            // Each signature line spans 38% of the width, one at the left edge and one at the
            // right.
            float mitad = ancho * 0.38f;
            g.DrawLine(lapiz, x, y + 28, x + mitad, y + 28);
            g.DrawString("Entrega (" + neg.Nombre + ")", fTexto, Brushes.Black, x, y + 32);
            g.DrawLine(lapiz, x + ancho - mitad, y + 28, x + ancho, y + 28);
            g.DrawString("Recibe (" + (envio.DestinoNombre ?? "maquila") + ")", fTexto, Brushes.Black, x + ancho - mitad, y + 32);
            // Reaching this point means every row has been drawn, so this is the last page.
            e.HasMorePages = false;
            return fila;
        }

        /// <summary>Dibuja una fila de la tabla ajustando el alto al texto de Prenda y Observación.</summary>
        private static void Fila(Graphics g, Font font, string[] textos, float x0, ref float y, float[] anchos, bool head)
        {
            // The base row step is one line of the font plus 5 units of padding.
            float alto = font.GetHeight(g);
            float paso = alto + 5;
            if (!head)
            {
                // Prenda y Observación pueden ocupar hasta dos renglones.
                foreach (int i in new[] { 3, 6 })
                {
                    if (string.IsNullOrEmpty(textos[i])) continue;
                    // Measures the text wrapped to the column width minus 4 units of inner padding
                    // and caps it at two lines. With a line height of 14 and text needing 42, the
                    // step becomes min(42, 28) + 5 = 33.
                    float altoTexto = g.MeasureString(textos[i], font, (int)(anchos[i] - 4)).Height;
                    paso = Math.Max(paso, Math.Min(altoTexto, alto * 2f) + 5);
                }
            }
            float x = x0;
            for (int i = 0; i < textos.Length; i++)
            {
                // Only Prenda and Observación wrap, and LineLimit keeps partial lines out. Every
                // other cell stays on one line and is cut with an ellipsis.
                bool celdaCompleta = !head && (i == 3 || i == 6);    // Prenda y Observación envuelven texto
                using var formato = new StringFormat
                {
                    Alignment = i == 5 && !head ? StringAlignment.Far : StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = celdaCompleta ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap,
                };
                // Each cell is inset by 2 units on both sides, matching the 4 subtracted when
                // measuring.
                g.DrawString(textos[i] ?? "", font, Brushes.Black, new RectangleF(x + 2, y, anchos[i] - 4, paso), formato);
                x += anchos[i];
            }
            y += paso;
        }
    }
}
