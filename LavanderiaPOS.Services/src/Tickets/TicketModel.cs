/*
 * Plain data model for a receipt. TicketLine describes one printed row: text, a separator, a blank
 * line or a left/right column pair. TicketDocument collects those rows along with the width,
 * title, Code 39 value, logo path, printer name and cash-drawer settings.
 */
using System.Collections.Generic;

namespace LavanderiaPOS.Services.Tickets
{
    public class TicketLine
    {
        public string Texto { get; set; }
        public TicketAlign Align { get; set; } = TicketAlign.Left;
        public bool Bold { get; set; }
        public bool Separador { get; set; }
        public bool Salto { get; set; }
        public string Grupo { get; set; }
        /// <summary>
        /// Point size defaults to 8, the same default the factory methods use.
        /// </summary>
        public float SizePt { get; set; } = 8f;

        // 2 columnas alineadas (izq a la izquierda, der a la derecha)
        public string ColIzq { get; set; }
        public string ColDer { get; set; }
        public bool DosColumnas { get; set; }

        public static TicketLine Texto2(string t, TicketAlign a = TicketAlign.Left, bool bold = false, float size = 8f)
            => new TicketLine { Texto = t, Align = a, Bold = bold, SizePt = size };
        public static TicketLine Sep() => new TicketLine { Separador = true };
        public static TicketLine Espacio() => new TicketLine { Salto = true };
        /// <summary>
        /// Each factory sets only the flag for its own kind of row; nothing stops a caller from
        /// setting several flags by hand.
        /// </summary>
        public static TicketLine DosCol(string izq, string der, bool bold = false, float size = 8f)
            => new TicketLine { DosColumnas = true, ColIzq = izq, ColDer = der, Bold = bold, SizePt = size };
    }

    public class TicketDocument
    {
        public string AnchoMm { get; set; } = "80";
        public string Titulo { get; set; }
        /// <summary>
        /// The list is get-only and created with the object, so it is never null.
        /// </summary>
        public List<TicketLine> Lineas { get; } = new List<TicketLine>();
        public string CodigoBarras { get; set; }             // Código 39
        public string LogoPath { get; set; }
        public string Impresora { get; set; }
        public bool AbrirCajon { get; set; }
        public int CajonPin { get; set; }                    // pin del cajón (0 o 1)

        /// <summary>
        /// Returns the same document so calls can be chained, for example
        /// doc.Add(TicketLine.Sep()).Add(TicketLine.Espacio()).
        /// </summary>
        public TicketDocument Add(TicketLine l) { Lineas.Add(l); return this; }
    }
}
