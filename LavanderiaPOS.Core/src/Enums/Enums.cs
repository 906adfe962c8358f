namespace LavanderiaPOS.Core.Enums
{
    // ============================================================
    //  Enumeraciones del punto de venta
    // ============================================================
    // EstatusOrden, MetodoPago y EstatusEnvio se guardan por nombre
    // (ToString / Enum.TryParse): cada valor conserva un solo nombre.

    /// <summary>
    /// Etapas de una orden, en el orden en que avanza. Terminada es "lista para entregar".
    /// </summary>
    public enum EstatusOrden
    {
        Recibido,
        EnProceso,
        Maquila,
        Lavado,
        Planchado,
        Terminada,
        Entregado,
        Cancelado
    }

    /// <summary>Efectivo = 0 y Tarjeta = 1, como los botones de cobro.</summary>
    public enum MetodoPago
    {
        Efectivo = 0,
        Tarjeta = 1,
        Transferencia = 2,
        Credito = 3,
        Cortesia = 4
    }

    /// <summary>Estado de una relación de maquila.</summary>
    public enum EstatusEnvio
    {
        Enviado,
        Parcial,
        Regresado,
        Cancelado
    }

    /// <summary>
    /// Se guarda como 'ingreso' o 'egreso': todo lo que no es Ingreso sale de la caja.
    /// </summary>
    public enum TipoMovimientoCaja
    {
        Ingreso,
        Salida,
        Gasto
    }

    /// <summary>Modo de red del equipo. El valor por omisión es el equipo único.</summary>
    public enum ModoRed
    {
        UnicoEquipo = 0,
        Servidor = 1,
        Terminal = 2
    }

    public static class EnumExtensions
    {
        public static string Display(this EstatusOrden e)
        {
            switch (e)
            {
                case EstatusOrden.Recibido: return "Recibida";
                case EstatusOrden.EnProceso: return "En proceso";
                case EstatusOrden.Maquila: return "En maquila";
                case EstatusOrden.Lavado: return "Lavado";
                case EstatusOrden.Planchado: return "Planchado";
                case EstatusOrden.Terminada: return "Lista para entregar";
                case EstatusOrden.Entregado: return "Entregada";
                case EstatusOrden.Cancelado: return "Cancelada";
                default: return e.ToString();
            }
        }

        /// <summary>
        /// La etapa que sigue en el tablero; null cuando la orden ya está lista para entregar
        /// (o entregada o cancelada).
        /// </summary>
        public static EstatusOrden? Siguiente(this EstatusOrden e)
        {
            if (e >= EstatusOrden.Terminada) return null;
            return e + 1;
        }

        public static string Display(this MetodoPago m)
        {
            switch (m)
            {
                case MetodoPago.Efectivo: return "Efectivo";
                case MetodoPago.Tarjeta: return "Tarjeta";
                case MetodoPago.Transferencia: return "Transferencia";
                case MetodoPago.Credito: return "Crédito";
                case MetodoPago.Cortesia: return "Cortesía";
                default: return m.ToString();
            }
        }

        public static string Display(this EstatusEnvio e)
        {
            switch (e)
            {
                case EstatusEnvio.Enviado: return "Enviada";
                case EstatusEnvio.Parcial: return "Regreso parcial";
                case EstatusEnvio.Regresado: return "Regresada";
                case EstatusEnvio.Cancelado: return "Cancelada";
                default: return e.ToString();
            }
        }

        /// <summary>Abierta mientras tenga prendas por regresar: Enviado o Parcial.</summary>
        public static bool Abierto(this EstatusEnvio e)
        {
            return e == EstatusEnvio.Enviado || e == EstatusEnvio.Parcial;
        }
    }
}
