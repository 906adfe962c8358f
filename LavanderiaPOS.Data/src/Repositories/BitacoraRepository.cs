/*
 * Writes and reads audit entries in the bitacora table. Each call opens its own connection from
 * the factory and closes it when done. Dates go through the base class's fixed text format, so the
 * date-range query in Listar works by comparing those strings.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>Bitácora de acciones (cumple regla: registrar cerrar/editar para auditoría).</summary>
    public class BitacoraRepository : BaseRepository, IBitacoraRepository
    {
        public BitacoraRepository(SqliteConnectionFactory factory) : base(factory) { }

        public void Registrar(Bitacora b)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    @"INSERT INTO bitacora
                    (usuario_id, accion, entidad, entidad_id, motivo, fecha)
                    VALUES (@uid, @accion, @entidad, @eid, @motivo, @fecha)";
                // A missing user or entity id is stored as SQL NULL.
                cmd.Parameters.Add(P("@uid", b.UsuarioId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@accion", b.Accion));
                cmd.Parameters.Add(P("@entidad", b.Entidad));
                cmd.Parameters.Add(P("@eid", b.EntidadId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@motivo", b.Motivo));
                // A Fecha left at default(DateTime) counts as unset and is replaced with the local
                // current time, so callers may omit it.
                cmd.Parameters.Add(P("@fecha", ToDb(b.Fecha == default(DateTime) ? DateTime.Now : b.Fecha)));
                cmd.ExecuteNonQuery();
            }
        }

        public List<Bitacora> Listar(DateTime desde, DateTime hasta, int limite = 500)
        {
            var lista = new List<Bitacora>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // BETWEEN compares the stored text, which sorts chronologically because the format
                // is zero-padded. Both ends are inclusive, so a hasta at 00:00:00 of a day leaves
                // out every entry later that same day. Results come newest first and are capped at
                // limite rows, 500 by default.
                cmd.CommandText =
                    @"SELECT * FROM bitacora
                    WHERE fecha BETWEEN @d AND @h ORDER BY fecha DESC LIMIT @lim";
                cmd.Parameters.Add(P("@d", ToDb(desde)));
                cmd.Parameters.Add(P("@h", ToDb(hasta)));
                cmd.Parameters.Add(P("@lim", limite));
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        lista.Add(new Bitacora
                        {
                            Id = GetInt(rd, "id"),
                            UsuarioId = GetIntNull(rd, "usuario_id"),
                            Accion = GetString(rd, "accion"),
                            Entidad = GetString(rd, "entidad"),
                            EntidadId = GetIntNull(rd, "entidad_id"),
                            Motivo = GetString(rd, "motivo"),
                            Fecha = GetDate(rd, "fecha"),
                        });
                    }
                }
            }
            return lista;
        }
    }
}
