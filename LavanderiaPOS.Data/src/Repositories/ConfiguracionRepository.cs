/*
 * Reads and writes the business, ticket and backup settings, each kept as a single row with id 1
 * in its own table. It also lists service policies and stores free-form key/value application
 * state. Each method opens its own connection and command and disposes them before returning, so
 * calls share no state and can run in any order. Loads fill missing text with fixed fallbacks, and
 * saves apply the same fallbacks, so a value round-trips to the same default either way.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class ConfiguracionRepository : BaseRepository, IConfiguracionRepository
    {
        public ConfiguracionRepository(SqliteConnectionFactory factory) : base(factory) { }

        public ConfiguracionNegocio ObtenerNegocio()
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Only the row with id 1 is read, and GuardarNegocio updates only that same row.
                cmd.CommandText = "SELECT * FROM configuracion_negocio WHERE id=1 LIMIT 1";
                using (var r = cmd.ExecuteReader())
                {
                    // With no row, a newly constructed model is returned instead of null, so the
                    // ?? fallbacks below apply only when a row exists.
                    if (!r.Read()) return new ConfiguracionNegocio();
                    return new ConfiguracionNegocio
                    {
                        Nombre = GetString(r, "nombre"),
                        Direccion = GetString(r, "direccion"),
                        Telefono = GetString(r, "telefono"),
                        Correo = GetString(r, "correo"),
                        LogoPath = GetString(r, "logo_path"),
                        Moneda = GetString(r, "moneda") ?? "MXN",
                        ComisionEstanciaDia = GetDecimal(r, "comision_estancia_dia"),
                        DiasTolerancia = GetInt(r, "dias_tolerancia"),
                        ComisionTarjetaPct = GetDecimal(r, "comision_tarjeta_pct")
                    };
                }
            }
        }

        /// <summary>
        /// This method only updates an existing row with id 1. If that row is absent,
        /// ExecuteNonQuery affects zero rows, nothing is written and no error is raised.
        /// </summary>
        public void GuardarNegocio(ConfiguracionNegocio c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE configuracion_negocio SET
                    nombre=@nombre, direccion=@dir, telefono=@tel, correo=@correo, logo_path=@logo,
                    moneda=@moneda, comision_estancia_dia=@cem, dias_tolerancia=@tol,
                    comision_tarjeta_pct=@ctp WHERE id=1";
                cmd.Parameters.Add(P("@nombre", c.Nombre));
                cmd.Parameters.Add(P("@dir", c.Direccion));
                cmd.Parameters.Add(P("@tel", c.Telefono));
                cmd.Parameters.Add(P("@correo", c.Correo));
                cmd.Parameters.Add(P("@logo", c.LogoPath));
                // A null Moneda is stored as "MXN", matching the fallback in ObtenerNegocio. An
                // empty string is stored unchanged because ?? only catches null.
                cmd.Parameters.Add(P("@moneda", c.Moneda ?? "MXN"));
                cmd.Parameters.Add(P("@cem", c.ComisionEstanciaDia));
                cmd.Parameters.Add(P("@tol", c.DiasTolerancia));
                cmd.Parameters.Add(P("@ctp", c.ComisionTarjetaPct));
                cmd.ExecuteNonQuery();
            }
        }

        public ConfiguracionTicket ObtenerTicket()
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM configuracion_ticket WHERE id=1 LIMIT 1";
                using (var r = cmd.ExecuteReader())
                {
                    // As with the business settings, the "80", "52" and "preguntar" fallbacks
                    // below apply only when the id 1 row exists.
                    if (!r.Read()) return new ConfiguracionTicket();
                    return new ConfiguracionTicket
                    {
                        Tamano = GetString(r, "tamano") ?? "80",
                        PieTicket = GetString(r, "pie_ticket"),
                        MostrarLogo = GetBool(r, "mostrar_logo"),
                        MostrarPoliticas = GetBool(r, "mostrar_politicas"),
                        ImpresoraPredeterminada = GetString(r, "impresora_predeterminada"),
                        AbrirCajon = GetBool(r, "abrir_cajon"),
                        CajonPin = GetInt(r, "cajon_pin"),
                        MensajePersonalizado = GetString(r, "mensaje_personalizado"),
                        WhatsAppLada = GetString(r, "whatsapp_lada") ?? "52",
                        WhatsAppPlantilla = GetString(r, "whatsapp_plantilla"),
                        TicketAccion = GetString(r, "ticket_accion") ?? "preguntar",
                        WhatsAppCopiarImagen = GetBool(r, "whatsapp_copiar_imagen")
                    };
                }
            }
        }

        /// <summary>
        /// The saved row is the same id 1 row that ObtenerTicket reads. If that row is missing, no
        /// row is created.
        /// </summary>
        public void GuardarTicket(ConfiguracionTicket c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE configuracion_ticket SET tamano=@tam, pie_ticket=@pie,
                    mostrar_logo=@logo, mostrar_politicas=@pol, impresora_predeterminada=@imp,
                    abrir_cajon=@cajon, cajon_pin=@pin, mensaje_personalizado=@msg,
                    whatsapp_lada=@lada, whatsapp_plantilla=@plantilla, ticket_accion=@accion,
                    whatsapp_copiar_imagen=@copiar WHERE id=1";
                // Only a null Tamano becomes "80". An empty string passes through unchanged, and
                // ObtenerTicket will also return it unchanged.
                cmd.Parameters.Add(P("@tam", c.Tamano ?? "80"));
                cmd.Parameters.Add(P("@pie", c.PieTicket));
                // Flags are stored as integers, 1 or 0.
                cmd.Parameters.Add(P("@logo", c.MostrarLogo ? 1 : 0));
                cmd.Parameters.Add(P("@pol", c.MostrarPoliticas ? 1 : 0));
                cmd.Parameters.Add(P("@imp", c.ImpresoraPredeterminada));
                cmd.Parameters.Add(P("@cajon", c.AbrirCajon ? 1 : 0));
                cmd.Parameters.Add(P("@pin", c.CajonPin));
                cmd.Parameters.Add(P("@msg", c.MensajePersonalizado));
                // A blank or whitespace-only lada is stored as "52", and any other value is
                // trimmed. For example, " 1 " is stored as "1" and "   " is stored as "52".
                cmd.Parameters.Add(P("@lada", string.IsNullOrWhiteSpace(c.WhatsAppLada) ? "52" : c.WhatsAppLada.Trim()));
                cmd.Parameters.Add(P("@plantilla", c.WhatsAppPlantilla));
                // Whitespace-only values become "preguntar", but other values are stored
                // untrimmed, unlike the lada above.
                cmd.Parameters.Add(P("@accion", string.IsNullOrWhiteSpace(c.TicketAccion) ? "preguntar" : c.TicketAccion));
                cmd.Parameters.Add(P("@copiar", c.WhatsAppCopiarImagen ? 1 : 0));
                cmd.ExecuteNonQuery();
            }
        }

        public ConfiguracionRespaldo ObtenerRespaldo()
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM configuracion_respaldo WHERE id=1 LIMIT 1";
                using (var r = cmd.ExecuteReader())
                {
                    // UltimoRespaldo is read through GetDateNull, so a row whose ultimo_respaldo
                    // is NULL can come back with no date.
                    if (!r.Read()) return new ConfiguracionRespaldo();
                    return new ConfiguracionRespaldo
                    {
                        Carpeta = GetString(r, "carpeta"),
                        AutoDiario = GetBool(r, "auto_diario"),
                        UltimoRespaldo = GetDateNull(r, "ultimo_respaldo")
                    };
                }
            }
        }

        public void GuardarRespaldo(ConfiguracionRespaldo c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE configuracion_respaldo SET carpeta=@carpeta,
                    auto_diario=@auto, ultimo_respaldo=@ultimo WHERE id=1";
                cmd.Parameters.Add(P("@carpeta", c.Carpeta));
                cmd.Parameters.Add(P("@auto", c.AutoDiario ? 1 : 0));
                // DateOrNull is the write-side counterpart of GetDateNull in ObtenerRespaldo.
                cmd.Parameters.Add(P("@ultimo", DateOrNull(c.UltimoRespaldo)));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// By default only active policies are returned. Passing false returns every policy,
        /// ordered by orden in both cases.
        /// </summary>
        public List<PoliticaServicio> ListarPoliticas(bool soloActivas = true)
        {
            var lista = new List<PoliticaServicio>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Only the fixed literal " WHERE activo=1" is ever concatenated here, so the query
                // text takes just two possible forms.
                cmd.CommandText = "SELECT * FROM politicas_servicio" + (soloActivas ? " WHERE activo=1" : "") + " ORDER BY orden";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new PoliticaServicio
                        {
                            Id = GetInt(r, "id"),
                            Texto = GetString(r, "texto"),
                            Orden = GetInt(r, "orden"),
                            Activo = GetBool(r, "activo")
                        });
            }
            return lista;
        }

        /// <summary>
        /// Returns "" both when the key does not exist and when its valor is NULL, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public string LeerEstado(string clave)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT valor FROM app_estado WHERE clave=@c LIMIT 1";
                cmd.Parameters.Add(P("@c", clave));
                var valor = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull.Value when the column is
                // NULL. Both cases map to "".
                return valor == null || valor == DBNull.Value ? "" : valor.ToString();
            }
        }

        public void GuardarEstado(string clave, string valor)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // INSERT OR REPLACE removes any row that conflicts on a unique constraint and
                // inserts the new pair, so the same call serves as both create and update.
                cmd.CommandText = "INSERT OR REPLACE INTO app_estado (clave, valor) VALUES (@c, @v)";
                cmd.Parameters.Add(P("@c", clave));
                // A null valor is saved as "", which is what LeerEstado also returns for a missing
                // key.
                cmd.Parameters.Add(P("@v", valor ?? ""));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
