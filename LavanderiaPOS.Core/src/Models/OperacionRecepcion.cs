namespace LavanderiaPOS.Core.Models
{
    /// <summary>
    /// Lo que vuelve a nube sobre una recepción ya transferida.
    /// El cuerpo es el del pedido,
    /// sin el proveedor: el puerta lo completa con el
    /// que enlazó esta recepción.
    /// </summary>
    public sealed class OperacionRecepcion
    {
        /// <summary>El identificador que el equipo nombró a esta recepción
        /// (su enlace).</summary>
        public string Equipo { get; set; }

        /// <summary>Comprar, Cancelar o ReemplazarPreciosConfirmados.</summary>
        public string Operacion { get; set; }

        /// <summary>Nueva, Actualizacion o Eliminacion.</summary>
        public string Accion { get; set; }

        /// <summary>El texto que firma el usuario, la revisión partida arriba.</summary>
        public string Contenido { get; set; }

        /// <summary>
        /// A plain int, so a sender that omits it arrives as 0, never null.
        /// </summary>
        public int UsuarioId { get; set; }
    }
}
