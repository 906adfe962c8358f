/*
 * Keeps at most one reception request durable per device and user, in a JSON file named from both.
 * The constructor reloads any request left pending; Registrar saves a new request with a fresh
 * operation ID before sending it, then hands off to Recuperar. Recuperar clears the file after a
 * reply or a rejection flagged OperationRejected; any other failure keeps the request, so a later
 * retry resends the same operation ID.
 */
using System;
using LavanderiaPOS.Services.RecepcionRed;
namespace LavanderiaPOS.UI.Forms
{
    internal sealed class RecepcionTerminal
    {
        private readonly Client cliente;
        private readonly string archivo;
        internal RecepcionTerminal(Client cliente, int usuarioId, string equipo)
        {
            this.cliente = cliente;
            // For example, equipo "caja1" and usuarioId 7 give "recepcion-caja1-7.json".
            archivo = "recepcion-" + equipo + "-" + usuarioId + ".json";
            Pendiente = EstadoRecepcion.Read<Request>(archivo);
        }
        internal Request Pendiente { get; private set; }
        internal int Registrar(string accion, RecepcionSolicitud datos)
        {
            // A new request is refused until the saved one is resent or cleared.
            if (Pendiente != null) throw new InvalidOperationException("Recupera primero el registro pendiente.");
            var nueva = new Request { Action = accion, Recepcion = datos, Operation = Guid.NewGuid().ToString("N") };
            // The request is written before sending, so a crash mid-send leaves it for Recuperar.
            EstadoRecepcion.Save(archivo, nueva);
            Pendiente = nueva;
            return Recuperar();
        }
        internal int Recuperar()
        {
            // The request is sent as read back after Wire encoding and decoding, not as the
            // Pendiente object itself.
            var operacion = Wire.Decode<Request>(Wire.Encode(Pendiente));
            try
            {
                int identificador = cliente.Send(operacion).OperationResult;
                Limpiar();
                return identificador;
            }
            catch (ServerRejectedException ex) when (ex.OperationRejected)
            {
                // A rejected operation is cleared before rethrowing, so it is not resent.
                Limpiar();
                throw;
            }
        }
        private void Limpiar()
        {
            EstadoRecepcion.Save<Request>(archivo, null);
            Pendiente = null;
        }
    }
}
