using System;
using System.IO;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Red;
using Xunit;

namespace LavanderiaPOS.Tests.Servicios
{
    /// <summary>
    /// Las pruebas con AppServices cambian variables del proceso (LAVANDERIAPOS_DB, XDG_DATA_HOME, TZ):
    /// corren en esta colección, sin ninguna otra prueba en paralelo.
    /// </summary>
    [CollectionDefinition(Nombre, DisableParallelization = true)]
    public class ColeccionEquipo { public const string Nombre = "Equipo"; }

    /// <summary>
    /// Un equipo nuevo: carpeta temporal con la base (LAVANDERIAPOS_DB) y con LocalApplicationData propio
    /// (bajo Mono sigue a XDG_DATA_HOME, que se lee en cada llamada), y los servicios como los arma el programa.
    /// Al terminar detiene el AppServices y devuelve el entorno como estaba.
    /// </summary>
    internal sealed class Equipo : IDisposable
    {
        public const string Admin = "admin", Clave = "clave1";
        private readonly string _db = Environment.GetEnvironmentVariable("LAVANDERIAPOS_DB");
        private readonly string _datos = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public string Carpeta { get; } = Path.Combine(Path.GetTempPath(), "lavpos-" + Guid.NewGuid().ToString("N"));
        public AppServices App { get; }

        public Equipo(RedConfig red = null)
        {
            Directory.CreateDirectory(Carpeta);
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_DB", Path.Combine(Carpeta, "lavanderia.db"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Carpeta, "datos"));
            App = new AppServices(red ?? new RedConfig());
        }

        /// <summary>El administrador como lo crea el asistente inicial, ya con sesión iniciada.</summary>
        public Usuario Entrar()
        {
            new FirstRunService(App.Factory).Completar("Dueña", Admin, Clave, "Lavandería Sol", "", "", null);
            return App.Sesion.IniciarSesion(Admin, Clave);
        }

        public int Cliente(string nombre = "Ana") => App.ClienteSrv.Crear(new Cliente { Nombre = nombre, Telefono = "5551234567" });

        public Servicio Servicio(string nombre, decimal precio, int categoria = 1, decimal? stock = null, decimal minimo = 0)
        {
            var s = new Servicio { CategoriaId = categoria, Nombre = nombre, Precio = precio, Unidad = "pieza", Activo = true,
                EsInventariable = stock.HasValue, Stock = stock ?? 0, StockMinimo = minimo };
            s.Id = App.CatalogoSrv.Crear(s);
            return s;
        }

        public static OrdenDetalle Renglon(Servicio s, decimal cantidad) => new OrdenDetalle
        { ServicioId = s.Id, Descripcion = s.Nombre, Cantidad = cantidad, Unidad = s.Unidad, PrecioUnitario = s.Precio, Importe = s.Precio * cantidad };

        /// <summary>Una orden tomada como la cobra el mostrador: CrearOrden con lo recibido.</summary>
        public Orden Orden(int cliente, decimal recibido, MetodoPago metodo, params OrdenDetalle[] renglones)
        {
            var o = new Orden { ClienteId = cliente };
            o.Detalle.AddRange(renglones);
            App.OrdenSrv.CrearOrden(o, recibido, metodo);
            return o;
        }

        public decimal Existencia(int servicio) => App.CatalogoSrv.Obtener(servicio).Stock;

        public void Dispose()
        {
            App.Detener();
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_DB", _db);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _datos);
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch { }
        }
    }
}
