/*
 * Runs receiving requests (goods coming in from suppliers) against the shared reception repository
 * and the catalog, inventory and supplier services. It first checks that the user is active and
 * holds "inventario.modificar". Local runs a request as the main register under the signed-in user
 * and throws on rejection. The network server calls Ejecutar with the remote device id and that
 * register's name. Actions that change data build an OperacionRecepcion from the request's GUID
 * and a hash of its payload, then return the repository's integer result. Argument and
 * invalid-operation errors, and SQLite constraint violations (error code 19), come back as a
 * rejected Response instead of propagating.
 */
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using System;
using System.Linq;

namespace LavanderiaPOS.Services.RecepcionRed
{
    public sealed class RecepcionCompartidaService
    {
        private readonly AppServices app;
        private readonly RecepcionCompartidaRepository repo;
        public RecepcionCompartidaService(AppServices app)
        {
            this.app = app;
            // Without a connection factory no repository can be built, so the constructor fails
            // with a message pointing the user to the linked register.
            repo = new RecepcionCompartidaRepository(app.Factory ?? throw new InvalidOperationException("Abre la recepción desde la caja vinculada."));
        }
        public Response Local(Request solicitud)
        {
            // With nobody signed in, id 0 is looked up, and any user not returned as active is
            // rejected by the first check in Ejecutar.
            var usuario = app.Usuarios.ObtenerPorId(app.UsuarioActual?.Id ?? 0);
            var respuesta = Ejecutar(solicitud, "principal", usuario, app.Equipo);
            // Unlike Ejecutar, which returns rejections as data, Local turns them into an
            // exception for the local caller.
            if (!respuesta.Ok) throw new ServerRejectedException(respuesta);
            return respuesta;
        }
        internal Response Ejecutar(Request solicitud, string equipo, Usuario usuario, string nombreCaja)
        {
            // A request without a payload gets an empty one, so the d.* reads below see default
            // values instead of failing on null.
            var d = solicitud.Recepcion ?? new RecepcionSolicitud();
            try
            {
                // The permission check comes before the switch, so even read-only actions such as
                // listing suppliers need an active user with "inventario.modificar".
                if (usuario?.Activo != true || !usuario.TienePermiso("inventario.modificar"))
                    throw new InvalidOperationException("Tu usuario no tiene permiso para recibir mercancía.");
                // The price permission is reported by "reception-capabilities" and is also
                // required to create articles.
                var precios = usuario.TienePermiso("catalogo.precios");
                switch (solicitud.Action)
                {
                    case "reception-capabilities": return new Response { Ok = true, ReceptionProductAllowed = precios };
                    case "reception-suppliers": return new Response { Ok = true, ReceptionSuppliers = app.ProveedorSrv.Listar(true).Select(p => new Proveedor { Id = p.Id, Nombre = p.Nombre }).ToList() };
                    case "reception-categories": return new Response { Ok = true, Categories = app.CatalogoSrv.Categorias(true) };
                    case "reception-products":
                        // An empty term matches every product, because IndexOf of an empty string
                        // returns 0. Names are matched culture-aware without case, barcodes
                        // ordinally without case (a null barcode counts as empty), and at most 50
                        // active products come back.
                        var termino = (d.Codigo ?? "").Trim();
                        if (termino.Length > 100) throw new ArgumentException("Escribe un término de hasta 100 caracteres.");
                        return new Response { Ok = true, Products = app.InventarioSrv.Inventariables().Where(x => x.Activo && (x.Nombre.IndexOf(termino, StringComparison.CurrentCultureIgnoreCase) >= 0 || (x.CodigoBarras ?? "").IndexOf(termino, StringComparison.OrdinalIgnoreCase) >= 0)).Take(50).ToList() };
                    case "reception-pending": return new Response { Ok = true, Recepciones = repo.Pendientes() };
                    case "reception-open": return new Response { Ok = true, Recepcion = repo.Abrir(d.ProveedorId, d.Folio) };
                    case "reception-get": return new Response { Ok = true, Recepcion = repo.Obtener(d.Id) };
                    // Operacion is evaluated before the repository call, so a bad operation id
                    // rejects the request before anything is written.
                    case "reception-scan": return Confirmado(repo.Escanear(d.Id, d.Codigo, Operacion(solicitud, d, equipo, usuario.Id)));
                    case "reception-add": return Confirmado(repo.Agregar(d.Id, d.ServicioId, Operacion(solicitud, d, equipo, usuario.Id)));
                    case "reception-product-new":
                        if (!precios) throw new InvalidOperationException("Tu usuario no tiene permiso para dar de alta artículos.");
                        return Confirmado(repo.CrearArticulo(d.Id, Validar(d.Alta), Operacion(solicitud, d, equipo, usuario.Id)));
                    case "reception-line":
                    case "reception-remove":
                        // Editing and removing share one repository call; the removal flag is true
                        // only for "reception-remove".
                        return Confirmado(repo.Editar(d.Id, d.Revision, d.ServicioId, d.Cantidad, d.CostoUnitario, solicitud.Action == "reception-remove", Operacion(solicitud, d, equipo, usuario.Id)));
                    case "reception-confirm": return Confirmado(repo.Confirmar(d.Id, d.Revision, d.Pago, nombreCaja, Operacion(solicitud, d, equipo, usuario.Id)));
                    // An unknown action raises ArgumentException, which the first catch turns into
                    // a rejected response.
                    default: throw new ArgumentException("Operación de recepción no reconocida.");
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // Only these two exception types, plus the SQLite case below, are converted here;
                // anything else goes up to the caller.
                return new Response { Error = ex.Message, OperationRejected = true };
            }
            catch (System.Data.SQLite.SQLiteException ex) when (ex.ErrorCode == 19)
            {
                return new Response { Error = "Cambió un dato de la recepción. Revisa las partidas antes de volver a intentar.", OperationRejected = true };
            }
        }
        /// <summary>
        /// Trims the name and barcode, then requires a name of 1–140 characters and a barcode of
        /// 1–100 characters, neither with control characters. It also requires a positive category,
        /// a price from 0 to 999,999,999 and a unit of "pieza" or "kg". For example " Jabón "
        /// becomes "Jabón". The result is a new Servicio holding only these five fields, so other
        /// fields sent by the client are dropped.
        /// </summary>
        private static Servicio Validar(Servicio alta)
        {
            var nombre = alta?.Nombre?.Trim();
            var codigo = alta?.CodigoBarras?.Trim();
            if (string.IsNullOrEmpty(nombre) || nombre.Length > 140 || nombre.Any(char.IsControl)
                || string.IsNullOrEmpty(codigo) || codigo.Length > 100 || codigo.Any(char.IsControl))
                throw new ArgumentException("Escribe el nombre y el código de barras del artículo.");
            if (alta.CategoriaId <= 0 || alta.Precio < 0 || alta.Precio > 999999999m || (alta.Unidad != "pieza" && alta.Unidad != "kg"))
                throw new ArgumentException("Revisa la categoría, el precio y la unidad del artículo.");
            return new Servicio { Nombre = nombre, CodigoBarras = codigo, CategoriaId = alta.CategoriaId, Unidad = alta.Unidad, Precio = alta.Precio };
        }
        /// <summary>
        /// Any GUID format is accepted, but it is stored as 32 hex digits without hyphens ("N"), so
        /// braced and hyphenated spellings of the same GUID give the same operation id.
        /// </summary>
        private static OperacionRecepcion Operacion(Request solicitud, RecepcionSolicitud d, string equipo, int usuario)
        {
            if (!Guid.TryParse(solicitud.Operation, out var operacion)) throw new ArgumentException("Identificador de operación no válido.");
            return new OperacionRecepcion
            {
                Operacion = operacion.ToString("N"),
                Equipo = equipo,
                Accion = solicitud.Action,
                Contenido = Wire.Hash(Wire.Encode(d)),
                UsuarioId = usuario
            };
        }
        /// <summary>
        /// The repository's integer result is passed back to the client as OperationResult.
        /// </summary>
        private static Response Confirmado(int id) { return new Response { Ok = true, OperationResult = id }; }
    }
}
