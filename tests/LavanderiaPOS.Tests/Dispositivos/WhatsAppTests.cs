/*
 * Checks the ticket sent over WhatsApp from start to finish. A cash order is charged and then
 * reloaded from the store the way the dashboard reloads it. It is rendered as a reception ticket
 * and turned into a greeting message, a normalized phone number and a WhatsApp Web address. The
 * test asserts that the address carries that number and, once unescaped, exactly the same message
 * text.
 */
using System;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Tickets;
using LavanderiaPOS.Tests.Servicios;
using LavanderiaPOS.UI.Forms;
using Xunit;

namespace LavanderiaPOS.Tests.Dispositivos
{
    [Collection(ColeccionEquipo.Nombre)]
    public class WhatsAppTests
    {
        [Fact]
        public void ElTicketPorWhatsAppLlevaElNumeroDelClienteYElTextoDelTicket()
        {
            using (var e = new Equipo())
            {
                e.Entrar();
                e.App.CajaSrv.AbrirCaja(500, "");
                var cobrada = e.Orden(e.Cliente("Ana"), 145, MetodoPago.Efectivo, Equipo.Renglon(e.Servicio("Edredón", 145), 1));
                // Como al reenviar el ticket desde el tablero: la orden guardada, con su cliente.
                var orden = e.App.Ordenes.ObtenerPorId(cobrada.Id);
                var tk = e.App.ConfiguracionSrv.ObtenerTicket();
                var doc = new TicketRenderer().Recepcion(orden, e.App.ConfiguracionSrv.ObtenerNegocio(), tk, e.App.ConfiguracionSrv.Politicas());

                var mensaje = EnviarTicketForm.ConstruirMensaje(e.App, doc, orden, tk);
                // The spaced local number comes out as bare digits with the ticket's configured
                // prefix in front, as the expected value below shows.
                var telefono = WhatsAppLauncher.NormalizarTelefono("55 1234 5678", tk.WhatsAppLada);
                var direccion = WhatsAppLauncher.UriNavegador(telefono, mensaje);

                Assert.StartsWith("Hola Ana, gracias por su preferencia. Le compartimos su ticket de *Lavandería Sol*.\n\n", mensaje);
                Assert.Contains("Folio:", mensaje);
                Assert.Contains(orden.Folio, mensaje);
                Assert.Contains("Edredón  1pza", mensaje);
                Assert.Contains("TOTAL:                 $145.00", mensaje);
                Assert.Equal("525512345678", telefono);
                // Spaces and commas in the message appear percent-encoded (%20, %2C) in the text
                // parameter.
                Assert.StartsWith("https://web.whatsapp.com/send?phone=525512345678&text=Hola%20Ana%2C%20", direccion);
                // Everything after "&text=" (six characters skipped) is decoded back and must
                // equal the message, so accents, spaces and line breaks survive the escaping.
                Assert.Equal(mensaje, Uri.UnescapeDataString(direccion.Substring(direccion.IndexOf("&text=", StringComparison.Ordinal) + 6)));
            }
        }
    }
}
