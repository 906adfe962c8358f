/*
 * Runs two embedded SQL scripts, traspasos and then devoluciones, on one connection and in one
 * transaction, so both apply or neither does.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace LavanderiaPOS.Data
{
    /// <summary>
    /// Aplica a la base local los esquemas de traspasos y de devoluciones
    /// dentro de una transacción.
    /// </summary>
    public static class TransferSchema
    {
        public static void Ensure(SqliteConnectionFactory factory)
        {
            using (var conn = factory.OpenConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // A null resource stream throws before anything runs, with a message naming the
                // missing schema.
                using (Stream stream = typeof(TransferSchema).Assembly.GetManifestResourceStream(
                    "LavanderiaPOS.Data.transfers-schema.sql"))
                using (var reader = new StreamReader(stream ?? throw new InvalidOperationException(
                    "Falta el esquema de traspasos.")))
                    cmd.CommandText = reader.ReadToEnd();
                cmd.ExecuteNonQuery();
                // The command and transaction are reused, and only the text changes. If this
                // resource is missing, the throw comes before Commit, so the first script's
                // changes are discarded with the uncommitted transaction.
                using (Stream stream = typeof(TransferSchema).Assembly.GetManifestResourceStream(
                    "LavanderiaPOS.Data.transfer-returns-schema.sql"))
                using (var reader = new StreamReader(stream ?? throw new InvalidOperationException(
                    "Falta el esquema de devoluciones.")))
                    cmd.CommandText = reader.ReadToEnd();
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }
    }
}
