/*
 * Catalog persistence for categories and the services or products sold under them, including
 * barcode lookup and a uniqueness check for barcodes. Categories and services each have list, get,
 * create and update methods, all running parameterized SQL on a new connection per call. Services
 * are read through one shared mapper and written through one shared parameter builder. Because of
 * that, the INSERT and UPDATE texts must use the same parameter names. A service's category name
 * is only filled in when the listing joins categorias.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class CatalogoRepository : BaseRepository, ICatalogoRepository
    {
        public CatalogoRepository(SqliteConnectionFactory factory) : base(factory) { }

        // --- Categorías ---
        public List<Categoria> ListarCategorias(bool soloActivas = true)
        {
            // With soloActivas false every category is returned; rows are sorted by orden and then
            // by nombre.
            var lista = new List<Categoria>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Only a fixed literal is appended, so the query text takes no caller input.
                cmd.CommandText = "SELECT * FROM categorias" +
                                  (soloActivas ? " WHERE activo=1" : "") +
                                  " ORDER BY orden, nombre";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new Categoria
                        {
                            Id = GetInt(r, "id"), Nombre = GetString(r, "nombre"),
                            Color = GetString(r, "color"), Orden = GetInt(r, "orden"),
                            Activo = GetBool(r, "activo"), Maquila = GetBool(r, "maquila")
                        });
            }
            return lista;
        }

        /// <summary>
        /// Reads only the servicios columns; CategoriaNombre stays unset unless the caller joins
        /// categorias, as ListarServicios does.
        /// </summary>
        private static Servicio MapServicio(System.Data.IDataRecord r) => new Servicio
        {
            Id = GetInt(r, "id"), CategoriaId = GetInt(r, "categoria_id"),
            Nombre = GetString(r, "nombre"), Descripcion = GetString(r, "descripcion"),
            Precio = GetDecimal(r, "precio"), Unidad = GetString(r, "unidad"),
            EsInventariable = GetBool(r, "es_inventariable"),
            Stock = GetDecimal(r, "stock"), StockMinimo = GetDecimal(r, "stock_minimo"),
            ClaveSat = GetString(r, "clave_sat"), CodigoBarras = GetString(r, "codigo_barras"), Activo = GetBool(r, "activo")
        };

        // --- Servicios ---
        public List<Servicio> ListarServicios(int? categoriaId = null, bool soloActivos = true)
        {
            // Builds the query step by step: "WHERE 1=1" lets each optional filter be appended as
            // an AND clause, and ORDER BY goes last.
            var lista = new List<Servicio>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The inner JOIN leaves out services whose categoria_id has no categorias row. It
                // does not filter on the category's activo flag, so active services in an inactive
                // category are still listed.
                cmd.CommandText = @"SELECT s.*, c.nombre AS cat_nombre FROM servicios s
                                    JOIN categorias c ON c.id = s.categoria_id WHERE 1=1";
                if (categoriaId.HasValue)
                {
                    cmd.CommandText += " AND s.categoria_id=@cat";
                    cmd.Parameters.Add(P("@cat", categoriaId.Value));
                }
                if (soloActivos) cmd.CommandText += " AND s.activo=1";
                cmd.CommandText += " ORDER BY s.nombre";

                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var s = MapServicio(r);
                        s.CategoriaNombre = GetString(r, "cat_nombre");
                        lista.Add(s);
                    }
            }
            return lista;
        }

        /// <summary>
        /// Fetches a service by id whether or not it is active; returns null when missing and
        /// leaves CategoriaNombre unset.
        /// </summary>
        public Servicio ObtenerServicio(int id)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM servicios WHERE id=@id LIMIT 1";
                cmd.Parameters.Add(P("@id", id));
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? MapServicio(r) : null;
            }
        }

        /// <summary>
        /// Busca un servicio activo por código de barras (lectura).
        /// </summary>
        public Servicio ObtenerPorCodigoBarras(string codigo)
        {
            // A blank code returns null without touching the database. The code is trimmed before
            // matching, the same way AgregarParametros trims it when storing.
            if (string.IsNullOrWhiteSpace(codigo)) return null;
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Inactive services are skipped. If several active services share a code, LIMIT 1
                // returns whichever row SQLite finds first.
                cmd.CommandText = "SELECT * FROM servicios WHERE codigo_barras=@c AND activo=1 LIMIT 1";
                cmd.Parameters.Add(P("@c", codigo.Trim()));
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? MapServicio(r) : null;
            }
        }

        /// <summary>
        /// true si OTRO servicio ya usa ese código (excluyendo al mismo id).
        /// </summary>
        public bool CodigoBarrasExiste(string codigo, int excluirId)
        {
            // A blank code reports false, so services without a barcode never clash with each
            // other.
            if (string.IsNullOrWhiteSpace(codigo)) return false;
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The count includes inactive services, so a code still held by a deactivated
                // service counts as taken. For an update, excluirId is the service's own id so it
                // does not match itself.
                cmd.CommandText = "SELECT COUNT(1) FROM servicios WHERE codigo_barras=@c AND id<>@id";
                cmd.Parameters.Add(P("@c", codigo.Trim()));
                cmd.Parameters.Add(P("@id", excluirId));
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Inserts the service and returns its id from last_insert_rowid, read in the same command.
        /// </summary>
        public int CrearServicio(Servicio s)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO servicios
                    (categoria_id, nombre, descripcion, precio, unidad, es_inventariable,
                     stock, stock_minimo, clave_sat, codigo_barras, activo)
                    VALUES (@cat,@nombre,@desc,@precio,@unidad,@inv,@stock,@min,@sat,@codbar,@activo);
                    SELECT last_insert_rowid();";
                AgregarParametros(cmd, s);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Overwrites every column, including stock. An update built from a stale Servicio object
        /// would therefore replace the stored stock with the old value.
        /// </summary>
        public void ActualizarServicio(Servicio s)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE servicios SET categoria_id=@cat, nombre=@nombre,
                    descripcion=@desc, precio=@precio, unidad=@unidad, es_inventariable=@inv,
                    stock=@stock, stock_minimo=@min, clave_sat=@sat, codigo_barras=@codbar,
                    activo=@activo WHERE id=@id";
                AgregarParametros(cmd, s);
                // @id is added after the shared parameters because only the UPDATE text uses it.
                cmd.Parameters.Add(P("@id", s.Id));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Repeats the column mapping of ListarCategorias, so the two must change together when
        /// categorias gains a column.
        /// </summary>
        public Categoria ObtenerCategoria(int id)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM categorias WHERE id=@id LIMIT 1";
                cmd.Parameters.Add(P("@id", id));
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? new Categoria {
                        Id = GetInt(r, "id"), Nombre = GetString(r, "nombre"),
                        Color = GetString(r, "color"), Orden = GetInt(r, "orden"),
                        Activo = GetBool(r, "activo"), Maquila = GetBool(r, "maquila")
                    } : null;
            }
        }

        /// <summary>
        /// Booleans are written as 1 or 0 to match the "activo=1" filters used when reading.
        /// </summary>
        public int CrearCategoria(Categoria c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO categorias (nombre, color, orden, activo, maquila)
                                    VALUES (@nombre,@color,@orden,@activo,@maquila);
                                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@nombre", c.Nombre));
                cmd.Parameters.Add(P("@color", c.Color));
                cmd.Parameters.Add(P("@orden", c.Orden));
                cmd.Parameters.Add(P("@activo", c.Activo ? 1 : 0));
                cmd.Parameters.Add(P("@maquila", c.Maquila ? 1 : 0));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Updates all editable columns of the category matched by Id; an unknown Id changes no
        /// rows and raises no error.
        /// </summary>
        public void ActualizarCategoria(Categoria c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE categorias SET nombre=@nombre, color=@color,
                                    orden=@orden, activo=@activo, maquila=@maquila WHERE id=@id";
                cmd.Parameters.Add(P("@nombre", c.Nombre));
                cmd.Parameters.Add(P("@color", c.Color));
                cmd.Parameters.Add(P("@orden", c.Orden));
                cmd.Parameters.Add(P("@activo", c.Activo ? 1 : 0));
                cmd.Parameters.Add(P("@maquila", c.Maquila ? 1 : 0));
                cmd.Parameters.Add(P("@id", c.Id));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Supplies every parameter shared by CrearServicio and ActualizarServicio. Each name here
        /// must appear in both SQL texts.
        /// </summary>
        private static void AgregarParametros(System.Data.SQLite.SQLiteCommand cmd, Servicio s)
        {
            cmd.Parameters.Add(P("@cat", s.CategoriaId));
            cmd.Parameters.Add(P("@nombre", s.Nombre));
            cmd.Parameters.Add(P("@desc", s.Descripcion));
            cmd.Parameters.Add(P("@precio", s.Precio));
            cmd.Parameters.Add(P("@unidad", s.Unidad));
            cmd.Parameters.Add(P("@inv", s.EsInventariable ? 1 : 0));
            cmd.Parameters.Add(P("@stock", s.Stock));
            cmd.Parameters.Add(P("@min", s.StockMinimo));
            cmd.Parameters.Add(P("@sat", s.ClaveSat));
            // A blank barcode is passed as null instead of an empty string, and a real one is
            // trimmed so lookups that trim their input still match it.
            cmd.Parameters.Add(P("@codbar", string.IsNullOrWhiteSpace(s.CodigoBarras) ? null : s.CodigoBarras.Trim()));
            cmd.Parameters.Add(P("@activo", s.Activo ? 1 : 0));
        }
    }
}
