/*
 * Gives each test its own SQLite database in a new temporary folder, with the schema that
 * DatabaseInitializer creates. Dispose removes the folder.
 */
using System;
using System.IO;
using LavanderiaPOS.Data;

namespace LavanderiaPOS.Tests
{
    /// <summary>Una carpeta temporal con una base creada por DatabaseInitializer, como la crea el programa.</summary>
    public sealed class BaseTemporal : IDisposable
    {
        public string Carpeta { get; }
        public string Ruta { get; }
        public SqliteConnectionFactory Factory { get; }

        public BaseTemporal()
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "lavpos-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Carpeta);
            Ruta = Path.Combine(Carpeta, "lavanderia.db");
            Factory = new SqliteConnectionFactory(Ruta);
            new DatabaseInitializer(Factory).EnsureCreated();
        }

        public void Dispose()
        {
            // Pooled connections could keep the database file open and block the delete, so pools
            // are cleared first. A failed delete is ignored.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch { }
        }
    }
}
