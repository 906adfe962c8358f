/*
 * Settings objects for the business, the printed ticket and backups, plus service policy texts.
 * AccionTicket limits the ticket action to one of five known words. Several properties have
 * initial values, so a new object already has currency "MXN", an 80 mm ticket, WhatsApp area code
 * "52", the "preguntar" action and image copying switched on.
 */
using System;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Configuración del negocio, del ticket y del respaldo
    // ============================================================

    public class ConfiguracionNegocio
    {
        public string Nombre { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string LogoPath { get; set; }
        public string Moneda { get; set; } = "MXN";
        /// <summary>Comisión por cada día de estancia pasada la tolerancia.</summary>
        public decimal ComisionEstanciaDia { get; set; }
        public int DiasTolerancia { get; set; }
        public decimal ComisionTarjetaPct { get; set; }
    }

    public class ConfiguracionTicket
    {
        /// <summary>Ancho del papel en milímetros: "80" o "58".</summary>
        public string Tamano { get; set; } = "80";
        public string PieTicket { get; set; }
        public bool MostrarLogo { get; set; }
        public bool MostrarPoliticas { get; set; }
        public string ImpresoraPredeterminada { get; set; }
        public bool AbrirCajon { get; set; }
        public int CajonPin { get; set; }
        public string MensajePersonalizado { get; set; }
        public string WhatsAppLada { get; set; } = "52";
        public string WhatsAppPlantilla { get; set; }
        /// <summary>Uno de <see cref="AccionTicket.Todas"/>.</summary>
        public string TicketAccion { get; set; } = "preguntar";
        public bool WhatsAppCopiarImagen { get; set; } = true;
    }

    public class ConfiguracionRespaldo
    {
        public string Carpeta { get; set; }
        public bool AutoDiario { get; set; }
        public DateTime? UltimoRespaldo { get; set; }
    }

    public class PoliticaServicio
    {
        public int Id { get; set; }
        public string Texto { get; set; }
        public int Orden { get; set; }
        public bool Activo { get; set; }
    }

    /// <summary>Qué hacer con el ticket al terminar una operación.</summary>
    public static class AccionTicket
    {
        /// <summary>
        /// Normalizar checks membership against this array. A word added here is accepted from then
        /// on, but Display shows it as "Preguntar cada vez" until it gets its own case.
        /// </summary>
        public static readonly string[] Todas = { "preguntar", "imprimir", "whatsapp", "ambos", "ninguno" };

        /// <summary>El valor en minúsculas si es conocido; si no, "preguntar".</summary>
        public static string Normalizar(string accion)
        {
            // Trim and lowercase first, so " WhatsApp " becomes "whatsapp" and is kept. Null
            // becomes "", which is not in Todas, so it gives "preguntar".
            string a = (accion ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(Todas, a) >= 0 ? a : "preguntar";
        }

        public static string Display(string accion)
        {
            // Because of this normalizing, unknown actions, null and "preguntar" itself all reach
            // the default text.
            switch (Normalizar(accion))
            {
                case "imprimir": return "Imprimir el ticket";
                case "whatsapp": return "Enviar por WhatsApp";
                case "ambos": return "Imprimir y enviar por WhatsApp";
                case "ninguno": return "No hacer nada";
                default: return "Preguntar cada vez";
            }
        }
    }
}
