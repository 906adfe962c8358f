using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace LavanderiaPOS.Data
{
    /// <summary>
    /// Capa de Datos: repositorio base con utilidades
    /// de mapeo reutilizables (Dapper + SQLite). No contiene lógica de
    /// negocio (principio de responsabilidades separadas).
    ///
    /// Formato de fechas estable para SQLite (no depende de la cultura):
    /// "yyyy-MM-dd HH:mm:ss", cultura Invariant.
    /// </summary>
    public abstract class BaseRepository
    {
        /// <summary>Formato estable y ordenable que garantiza la integridad de la información de fechas en la base de datos.</summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        protected readonly SqliteConnectionFactory Factory;

        protected BaseRepository(SqliteConnectionFactory factory)
        {
            // A null factory is rejected here, so Open() can always reach a factory.
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>Devuelve una conexión abierta. El <c>using</c> del llamador cierra y libera el recurso.</summary>
        protected SQLiteConnection Open() => Factory.OpenConnection();

        /// <summary>Crea y retorna un parámetro de consulta SQLite seguro.</summary>
        protected static SQLiteParameter P(string name, object value) =>
            new SQLiteParameter(name, value ?? DBNull.Value);

        /// <summary>Convierte un DateTime (o su ausencia) al texto ISO para la base de datos.</summary>
        protected static object DateOrNull(DateTime? value) =>
            value.HasValue ? value.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : DBNull.Value;

        /// <summary>Convierte un DateTime a texto ISO para persistirlo.</summary>
        protected static string ToDb(DateTime value) =>
            value.ToString(DateFormat, CultureInfo.InvariantCulture);

        // ---- Lectura segura de columnas (tolera NULL) ------------------------

        /// <summary>Lee de forma segura una columna de texto que puede contener valores nulos.</summary>
        protected static string GetString(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            // A NULL column comes back as null instead of making GetString throw.
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        /// <summary>Lee de forma segura un entero que por defecto es 0 si no tiene valor.</summary>
        protected static int GetInt(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            // Convert.ToInt32 accepts whichever numeric type SQLite returns. NULL reads as 0, so a
            // missing value looks the same as zero.
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        }

        /// <summary>Lee de forma segura un entero anulable.</summary>
        protected static int? GetIntNull(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i));
        }

        /// <summary>Lee de forma segura un valor decimal (con partes fraccionarias monetarias / pesos).</summary>
        protected static decimal GetDecimal(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            // Invariant culture makes stored text such as "12.50" parse the same way on any
            // machine locale.
            return r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>Lee de forma segura un booleano almacenado como entero (0/1) en SQLite.</summary>
        protected static bool GetBool(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            // Any nonzero value is true, and NULL is false.
            return !r.IsDBNull(i) && Convert.ToInt64(r.GetValue(i)) != 0;
        }

        /// <summary>Lee de forma segura un DateTime obligatorio.</summary>
        protected static DateTime GetDate(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            // NULL reads as DateTime.MinValue, the same value ParseDate returns for unparseable
            // text.
            return r.IsDBNull(i) ? DateTime.MinValue : ParseDate(r.GetValue(i));
        }

        /// <summary>Lee de forma segura un DateTime anulable.</summary>
        protected static DateTime? GetDateNull(IDataRecord r, string col)
        {
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? (DateTime?)null : ParseDate(r.GetValue(i));
        }

        private static DateTime ParseDate(object value)
        {
            if (value is DateTime dt) return dt;
            var s = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Text written by ToDb matches this exact format and round-trips.
            if (DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
                return exact;
            // The fallback accepts other invariant forms, such as a 'T' separator or fractional
            // seconds.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime loose))
                return loose;
            // Unparseable text becomes MinValue rather than throwing.
            return DateTime.MinValue;
        }
    }
}
