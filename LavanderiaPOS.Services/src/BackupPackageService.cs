/*
 * Builds full backup packages of the SQLite store and its attachments, and restores them. Create
 * clones the live database into a temporary stage folder, checks the clone, rewrites its logo and
 * expense-note paths to copies inside the stage, writes a manifest of file sizes and SHA-256
 * digests, then zips the stage. Restoring takes two calls in order: PrepareRestore checks the
 * package against the chosen account and branch and fills a stage. InstallRestore then cleans up
 * report data, turns the stored relative paths into absolute ones under the destination, and moves
 * the stage into place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LavanderiaPOS.Core;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dapper;
using LavanderiaPOS.Data;

namespace LavanderiaPOS.Services
{
    public sealed class BackupPackageService
    {
        /// <summary>
        /// Relative attachment paths are resolved against data. The database path defaults to
        /// lavanderia.db inside it.
        /// </summary>
        readonly string data, database;
        public BackupPackageService(string directory,string databasePath=null){data=Path.GetFullPath(directory);database=databasePath??Path.Combine(data,"lavanderia.db");}
        /// <summary>
        /// Pooling is off, so disposing the connection releases the file and the stage can later be
        /// deleted or moved. A read-only open fails on a missing file instead of creating an empty
        /// database.
        /// </summary>
        static System.Data.SQLite.SQLiteConnection Open(string path,bool readOnly=false){var b=new System.Data.SQLite.SQLiteConnectionStringBuilder{DataSource=path,ReadOnly=readOnly,FailIfMissing=readOnly,Pooling=false,JournalMode=System.Data.SQLite.SQLiteJournalModeEnum.Delete};var c=new System.Data.SQLite.SQLiteConnection(b.ToString());c.Open();return c;}
        public string Create(string destination,BackupPackageManifest manifest)
        {
            Directory.CreateDirectory(destination);
            // The random suffix keeps parallel runs apart. The finally block removes the stage on
            // success and on failure.
            var stage=Path.Combine(destination,".preparando-"+Guid.NewGuid().ToString("N"));
            var zip=Path.Combine(destination,"lavanderia_completo_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,6)+".zip");
            Directory.CreateDirectory(stage);
            try{
                // Passing -1 pages copies the whole database in one step. Only the clone is
                // changed from here on, never the live file.
                using(var source=new SqliteConnectionFactory(database).OpenConnection())using(var clone=Open(Path.Combine(stage,"lavanderia.db")))source.BackupDatabase(clone,"main","main",-1,null,0);
                // The clone is validated before the manifest is stamped. Each attachment path is
                // replaced with the package-relative path that CopyAsset returns.
                using(var c=Open(Path.Combine(stage,"lavanderia.db"))){ValidateDatabase(c,manifest);manifest.Schema=1;manifest.CreatedUtc=DateTimeOffset.UtcNow.ToString("O");manifest.Reconfigure=new List<string>{"Activación del equipo","Cuenta y principal de nube","Informes por correo en la nueva principal","Impresora, báscula y conexión de cajas"};var logo=c.ExecuteScalar<string>("SELECT logo_path FROM configuracion_negocio WHERE id=1");if(!string.IsNullOrWhiteSpace(logo))c.Execute("UPDATE configuracion_negocio SET logo_path=@path WHERE id=1",new{path=CopyAsset(logo,"logos",stage)});foreach(var g in c.Query("SELECT id,nota_path FROM gastos WHERE nota_path IS NOT NULL AND nota_path<>''"))c.Execute("UPDATE gastos SET nota_path=@path WHERE id=@id",new{path=CopyAsset((string)g.nota_path,"imagenes",stage),id=(long)g.id});c.Execute("PRAGMA wal_checkpoint(TRUNCATE)");} 
                // Entries get paths relative to the stage with forward slashes. manifest.json is
                // written afterwards, so it is not listed.
                manifest.Files=Directory.GetFiles(stage,"*",SearchOption.AllDirectories).Select(path=>new BackupPackageFile{Path=path.Substring(stage.Length+1).Replace('\\','/'),Bytes=new FileInfo(path).Length,Sha256=BackupArchive.Digest(path)}).ToList();
                // The limit is checked against the summed uncompressed sizes of the listed files.
                // Throwing here leaves no zip, because none has been created yet.
                if(manifest.Files.Sum(f=>f.Bytes)>532676608L)throw new InvalidDataException("El respaldo completo excede 512 MB. La copia local anterior se conserva.");
                File.WriteAllBytes(Path.Combine(stage,"manifest.json"),WireJson.Encode(manifest));
                // Passing false puts entries at the zip root with no folder named after the stage.
                ZipFile.CreateFromDirectory(stage,zip,CompressionLevel.Optimal,false);
                // If validation throws, the catch deletes the new zip and rethrows. Earlier
                // packages have different names and are untouched.
                BackupArchive.Validate(zip,null);return zip;
            }catch{if(File.Exists(zip))File.Delete(zip);throw;}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);} }
        /// <summary>
        /// The copy is named by its digest plus its lower-cased extension, for example
        /// "imagenes/&lt;digest&gt;.jpg". Identical files therefore share one copy, and an existing
        /// target is not copied again. The method throws on a disallowed extension, a missing file
        /// or a reparse point.
        /// </summary>
        string CopyAsset(string original,string folder,string stage){var source=Path.GetFullPath(Path.IsPathRooted(original)?original:Path.Combine(data,original));var e=Path.GetExtension(source).ToLowerInvariant();if(!new[]{".png",".jpg",".jpeg",".gif",".bmp",".webp",".pdf"}.Contains(e))throw new InvalidDataException("Un adjunto del respaldo tiene un formato no admitido.");if(!File.Exists(source))throw new FileNotFoundException("Falta un adjunto del respaldo: "+Path.GetFileName(source));if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("No se respaldan enlaces a archivos.");var rel=folder+"/"+BackupArchive.Digest(source)+e;var target=Path.Combine(stage,rel.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(target));if(!File.Exists(target))File.Copy(source,target);return rel;}
        public static void ValidateDatabase(System.Data.SQLite.SQLiteConnection c,BackupPackageManifest manifest)
        {
            // integrity_check must return exactly "ok", all six named tables must exist, and the
            // product marker must match.
            if(c.ExecuteScalar<string>("PRAGMA integrity_check")!="ok"||c.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','servicios','ordenes','app_estado','pagos','inventario_movimientos')")!=6||c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='sistema.producto'")!="mi-lavanderia-pos")throw new InvalidDataException("La base no es un respaldo íntegro de Mi Lavandería.");
            // Key names are built from this prefix, for example "nube.base-id". A missing row
            // reads as null, so it passes only when the manifest value is also null.
            var scope=manifest.LocalOnly?"respaldo.local.":"nube.";
            foreach(var pair in new[]{new[]{"base-id",manifest.DatabaseId},new[]{"cuenta-id",manifest.AccountId},new[]{"negocio-id",manifest.BusinessId},new[]{"sucursal-id",manifest.BranchId}})
                if(c.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@key",new{key=scope+pair[0]})!=pair[1])throw new InvalidDataException("El respaldo corresponde a otra cuenta o sucursal; no se pueden combinar.");
        }
        public static BackupPackageManifest PrepareRestore(string zip,string stage,CloudReply account,CloudBranch branch)
        {
            // The first check runs without a stage, so the account and branch are compared before
            // the stage is used.
            var manifest=BackupArchive.Validate(zip,null);
            // Local-only packages are always refused here.
            if(manifest.LocalOnly||manifest.AccountId!=account.AccountId||manifest.BusinessId!=branch.BusinessId||manifest.BranchId!=branch.Id||manifest.DatabaseId!=branch.DatabaseId)throw new InvalidDataException("El respaldo no corresponde a la cuenta y sucursal seleccionadas.");
            BackupArchive.Validate(zip,stage);using(var c=Open(Path.Combine(stage,"lavanderia.db"))){ValidateDatabase(c,manifest);}return manifest;
        }
        public static void InstallRestore(string stage,string destination)
        {
            // The destination must be missing or empty.
            if(Directory.Exists(destination)&&Directory.EnumerateFileSystemEntries(destination).Any())throw new InvalidOperationException("Recupera en una carpeta nueva y vacía para evitar mezclar negocios.");
            using(var c=Open(Path.Combine(stage,"lavanderia.db"))){
                // Each table is checked for first, so a database without it still restores.
                if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='informes_config'")>0)c.Execute("DELETE FROM informes_config");
                if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='informes_envios'")>0)c.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Equipo recuperado: verifica el correo de nuevo' WHERE estado IN ('pendiente','aceptado')");
                // Each stored path must pass SafePath before it is joined. For example,
                // "logos/x.png" becomes destination\logos\x.png on Windows.
                var logo=c.ExecuteScalar<string>("SELECT logo_path FROM configuracion_negocio WHERE id=1");if(!string.IsNullOrEmpty(logo)){if(!BackupArchive.SafePath(logo))throw new InvalidDataException("Ruta de logo inválida.");c.Execute("UPDATE configuracion_negocio SET logo_path=@path WHERE id=1",new{path=Path.Combine(destination,logo.Replace('/',Path.DirectorySeparatorChar))});}
                foreach(var g in c.Query("SELECT id,nota_path FROM gastos WHERE nota_path IS NOT NULL AND nota_path<>''")){string p=g.nota_path;if(!BackupArchive.SafePath(p))throw new InvalidDataException("Ruta de adjunto inválida.");c.Execute("UPDATE gastos SET nota_path=@path WHERE id=@id",new{path=Path.Combine(destination,p.Replace('/',Path.DirectorySeparatorChar)),id=(long)g.id});}
            }
            // The empty destination is removed so that Directory.Move can create it. Its parent
            // folder is created first.
            if(Directory.Exists(destination))Directory.Delete(destination);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));Directory.Move(stage,destination);
        }
    }
}
