/*
 * Builds the minimal data that the data tests need through the program's repositories: it saves a
 * user and a client and returns their ids, and it builds orders and lines in memory for the caller
 * to save.
 */
using System;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Tests.Data
{
    /// <summary>Altas mínimas que las pruebas de datos necesitan, hechas con los repositorios como el programa.</summary>
    internal static class Alta
    {
        public static int Usuario(BaseTemporal db) =>
            new UsuarioRepository(db.Factory).Crear(new Usuario
            { Nombre = "Cajera", NombreUsuario = "cajera", PasswordHash = "h", Salt = "s", RolId = 1, Activo = true });

        public static int Cliente(BaseTemporal db, string nombre) =>
            new ClienteRepository(db.Factory).Crear(new Cliente { Nombre = nombre, Telefono = "5551234567" });

        /// <summary>Una orden Recibida sin descuento: total = subtotal, saldo = total − anticipo.</summary>
        public static Orden Orden(int clienteId, int usuarioId, decimal total, decimal anticipo = 0,
            DateTime fecha = default(DateTime), params OrdenDetalle[] renglones)
        {
            // Saldo is derived from the arguments: total 100 with anticipo 30 gives Saldo 70.
            // Subtotal equals Total because the order has no discount.
            var o = new Orden
            {
                ClienteId = clienteId, UsuarioRegistroId = usuarioId, FechaRecepcion = fecha,
                Estatus = EstatusOrden.Recibido, Subtotal = total, Total = total,
                Anticipo = anticipo, Saldo = total - anticipo, MetodoPago = MetodoPago.Efectivo
            };
            o.Detalle.AddRange(renglones);
            return o;
        }

        /// <summary>
        /// Every line costs 10 per unit, so Importe is 10 × cantidad; for example, 2.5 units give
        /// 25.
        /// </summary>
        public static OrdenDetalle Renglon(string descripcion, decimal cantidad, int? servicioId = null, string unidad = "pieza") =>
            new OrdenDetalle
            {
                ServicioId = servicioId, Descripcion = descripcion, Cantidad = cantidad, Unidad = unidad,
                PrecioUnitario = 10, Importe = 10 * cantidad
            };
    }
}
