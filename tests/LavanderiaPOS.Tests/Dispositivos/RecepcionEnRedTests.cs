/*
 * Runs a network reception end to end. A main installation turns on its reception server with a
 * seeded certificate, and a second register pairs using the link the server issues and logs in.
 * The register then opens a supplier reception, scans one barcode three times and confirms it as a
 * purchase. The result is checked on the main side as stock and a purchase record.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services.RecepcionRed;
using LavanderiaPOS.Tests.Servicios;
using Xunit;

namespace LavanderiaPOS.Tests.Dispositivos
{
    /// <summary>
    /// Belongs to the ColeccionEquipo collection, so xUnit does not run it in parallel with other
    /// tests in that collection.
    /// </summary>
    [Collection(ColeccionEquipo.Nombre)]
    public class RecepcionEnRedTests
    {
        /// <summary>
        /// El certificado de la principal, sembrado como lo guarda el programa (Mono no sabe crearlo):
        /// un PFX de openssl que Mono lee (recepcion-prueba.pfx, junto a esta prueba).
        /// </summary>
        private static byte[] Certificado([CallerFilePath] string aqui = "")
            => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(aqui), "recepcion-prueba.pfx"));

        [Fact]
        public void UnaCajaVinculadaEntraEscaneaYConfirmaLaRecepcionEnLaPrincipal()
        {
            using (var principal = new Equipo())
            {
                principal.Entrar();
                int proveedor = principal.App.ProveedorSrv.Crear(new Proveedor { Nombre = "Químicos del Norte", Activo = true });
                var jabon = new Servicio { CategoriaId = 1, Nombre = "Jabón líquido 5 L", CodigoBarras = "7501000000011", Precio = 0, Unidad = "pieza",
                    Activo = true, EsInventariable = true, Stock = 2 };
                jabon.Id = principal.App.CatalogoSrv.Crear(jabon);
                // Seeded under principal.cert before ConfigurarRecepcionEnRed turns the server on.
                EstadoRecepcion.Save("principal.cert", Certificado());
                principal.App.ConfigurarRecepcionEnRed(true);

                // The link is a base64 payload decoded with Wire. The test gives it a fresh
                // terminal id so the register pairs as a new device.
                var vinculo = Wire.Decode<VinculoRecepcion>(Convert.FromBase64String(principal.App.ServidorRecepcion.Vinculo("127.0.0.1")));
                vinculo.Equipo = Guid.NewGuid().ToString("N");
                var caja = new Client(vinculo);
                var par = caja.Send(new Request { Action = "pair", Code = vinculo.Codigo, Name = "Caja 2" });
                // Keeps the pairing token in the link object the Client was built from.
                vinculo.Token = par.Token;
                Assert.Equal(principal.App.Equipo, par.Name);
                Assert.Equal("Caja 2", Assert.Single(principal.App.ServidorRecepcion.Equipos()).Nombre);

                Assert.True(caja.Send(new Request { Action = "login", Name = Equipo.Admin, Password = Equipo.Clave }).CanUseReception);
                var recepcion = caja.Send(new Request { Action = "reception-open", Recepcion = new RecepcionSolicitud { ProveedorId = proveedor, Folio = "F-100" } }).Recepcion;
                foreach (var i in new[] { 1, 2, 3 })
                    caja.Send(new Request { Action = "reception-scan", Operation = Guid.NewGuid().ToString("N"), Recepcion = new RecepcionSolicitud { Id = recepcion.Id, Codigo = "7501000000011" } });
                recepcion = caja.Send(new Request { Action = "reception-get", Recepcion = new RecepcionSolicitud { Id = recepcion.Id } }).Recepcion;
                // Three scans of the same code, each with its own Operation id, add up to a single
                // line of quantity 3.
                Assert.Equal(3m, Assert.Single(recepcion.Partidas).Cantidad);
                // Confirmation sends the Revision just read back and returns the purchase id as
                // OperationResult.
                int compra = caja.Send(new Request { Action = "reception-confirm", Operation = Guid.NewGuid().ToString("N"),
                    Recepcion = new RecepcionSolicitud { Id = recepcion.Id, Revision = recepcion.Revision, Pago = MetodoPago.Transferencia } }).OperationResult;

                // A starting stock of 2 plus the 3 received gives 5, and the supplier folio F-100
                // ends up in the purchase notes.
                Assert.Equal(5m, principal.Existencia(jabon.Id));
                Assert.Equal("Factura F-100", principal.App.CompraSrv.Obtener(compra).Observaciones);
            }
        }
    }
}
