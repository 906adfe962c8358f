/*
 * Diagnoses a laundry point-of-sale SQLite database without writing to it. Diagnose opens the
 * chosen file read-only, copies it whole into a private in-memory database, and runs every query
 * against that copy. It first checks integrity and the required schema, and only if both pass does
 * it read accounts and roles, validate credential formats, spot ambiguous usernames, check foreign
 * keys, count rows and collect recent user events. Everything it finds goes into a Diagnosis,
 * whose Text method renders it as a Spanish plain-text report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace LavanderiaPOS.Soporte
{
 /// <summary>
 /// One user row as read by Diagnose; Rol is empty when the account's rol_id matches no role, and
 /// CredencialValida reflects only the format of the hash and salt.
 /// </summary>
 public sealed class Account{public long Id{get;set;} public string Usuario{get;set;} public string Nombre{get;set;} public string Rol{get;set;} public bool Activo{get;set;} public bool CredencialValida{get;set;} public override string ToString(){return Usuario+" — "+Nombre+" ("+(Activo?"Activa":"Desactivada")+")";}}
 /// <summary>
 /// Result container filled by Diagnose; the collections are created with the object and never
 /// replaced, so callers only append to them.
 /// </summary>
 public sealed class Diagnosis{public string Path{get;set;} public string Integrity{get;set;} public bool Compatible{get;set;} public List<Account> Accounts{get;}=new List<Account>();public List<string> Findings{get;}=new List<string>();public List<string> Events{get;}=new List<string>();public Dictionary<string,long> Counts{get;}=new Dictionary<string,long>();
 /// <summary>
 /// The timestamp is taken when the report is rendered, not when the diagnosis ran; an empty Events
 /// list prints an explicit note instead of leaving the section blank.
 /// </summary>
 public string Text(){var s=new StringBuilder();s.AppendLine("DIAGNÓSTICO DE LAVANDERÍA POS — "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));s.AppendLine("Base revisada: "+Path);s.AppendLine("Integridad SQLite: "+Integrity);s.AppendLine();s.AppendLine("HALLAZGOS Y ALCANCE");Findings.ForEach(x=>s.AppendLine("• "+x));s.AppendLine();s.AppendLine("CUENTAS EXISTENTES (no contiene contraseñas ni huellas)");foreach(var a in Accounts)s.AppendLine("ID "+a.Id+" | Usuario: "+a.Usuario+" | Nombre: "+a.Nombre+" | Rol: "+a.Rol+" | "+(a.Activo?"Activa":"Desactivada")+" | Credencial: "+(a.CredencialValida?"formato válido":"formato inválido"));s.AppendLine();s.AppendLine("RESUMEN DE DATOS");foreach(var c in Counts)s.AppendLine(c.Key+": "+c.Value);s.AppendLine();s.AppendLine("ÚLTIMOS EVENTOS DISPONIBLES DE USUARIOS (máximo 100)");if(Events.Count==0)s.AppendLine("No hay eventos de usuarios disponibles. Esto no demuestra que no hubo cambios.");Events.ForEach(x=>s.AppendLine(x));s.AppendLine();s.AppendLine("LIMITACIÓN: las versiones 1.5.1 y 1.5.2 no registran cada intento fallido de inicio de sesión. No es posible determinar cuándo se olvidó o se escribió mal una contraseña ni atribuir una causa sin evidencia.");s.AppendLine("Este diagnóstico consulta una copia consistente en memoria. No cambia ventas, cuentas ni configuración. El informe permanece en el equipo; no se envía automáticamente.");return s.ToString();}
 }
 public static class DatabaseSupport
 {
  /// <summary>
  /// The existence check runs before connecting so that a wrong path raises an error instead of
  /// letting SQLite create an empty file; if Open fails, the half-built connection is disposed
  /// before the exception is rethrown.
  /// </summary>
  static SQLiteConnection Open(string path){path=Path.GetFullPath(path); if(!File.Exists(path))throw new IOException("No existe la base seleccionada. No se creará una nueva."); var b=new SQLiteConnectionStringBuilder{DataSource=path,ReadOnly=true,FailIfMissing=true,Pooling=false,DefaultTimeout=3}; var c=new SQLiteConnection(b.ToString()); try{c.Open(); return c;}catch{c.Dispose();throw;}}
  /// <summary>
  /// A page count of -1 copies all pages in a single step, so the in-memory copy is one consistent
  /// snapshot of the source.
  /// </summary>
  static void Copy(SQLiteConnection source,SQLiteConnection destination){source.BackupDatabase(destination,"main","main",-1,null,0);}
  /// <summary>
  /// Each ":memory:" connection gets its own private database, which disappears when the connection
  /// is disposed.
  /// </summary>
  static SQLiteConnection Memory(){var c=new SQLiteConnection("Data Source=:memory:");c.Open();return c;}
  static List<object[]> Rows(SQLiteConnection c,string sql,params object[] values){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;for(int i=0;i<values.Length;i++){var p=cmd.CreateParameter();p.ParameterName="@p"+i;p.Value=values[i]??DBNull.Value;cmd.Parameters.Add(p);}var rows=new List<object[]>();using(var r=cmd.ExecuteReader()){while(r.Read()){var row=new object[r.FieldCount];r.GetValues(row);rows.Add(row);}}return rows;}}
  /// <summary>
  /// Embedded quotes are doubled, so a"b becomes "a""b" and the name cannot end the identifier
  /// early.
  /// </summary>
  static string QuoteIdentifier(string name){return "\""+name.Replace("\"","\"\"")+"\"";}
  /// <summary>
  /// SQL NULL becomes an empty string, which later checks such as Rol.Length==0 rely on.
  /// </summary>
  static string AsText(object value){return value==DBNull.Value?"":Convert.ToString(value,CultureInfo.InvariantCulture);}
  static long AsLong(object value){return Convert.ToInt64(value,CultureInfo.InvariantCulture);}
  /// <summary>
  /// Trims, applies NFC and upper-cases, so "ana " and "ANA" both map to "ANA".
  /// </summary>
  static string Normalized(string name){return name.Trim().Normalize(NormalizationForm.FormC).ToUpperInvariant();}
  static HashSet<string> Tables(SQLiteConnection c){return new HashSet<string>(Rows(c,"SELECT name FROM sqlite_master WHERE type='table'").Select(r=>AsText(r[0])));}
  /// <summary>
  /// Column 1 of table_info is the column name.
  /// </summary>
  static HashSet<string> Columns(SQLiteConnection c,string table){return new HashSet<string>(Rows(c,"PRAGMA table_info("+QuoteIdentifier(table)+")").Select(r=>AsText(r[1])));}
  /// <summary>
  /// Extra tables or columns are allowed; only the listed names must exist.
  /// </summary>
  static bool Compatible(SQLiteConnection c){var needed=new[]{"usuarios","roles","clientes","ordenes","servicios","categorias"};var tables=Tables(c);if(!needed.All(tables.Contains))return false;var cols=Columns(c,"usuarios");return new[]{"id","usuario","nombre","rol_id","activo","password_hash","salt"}.All(cols.Contains)&&new[]{"id","nombre"}.All(Columns(c,"roles").Contains);}
  /// <summary>
  /// A healthy database returns the single row "ok"; any problem produces several messages joined
  /// by "; ", which then no longer equals "ok".
  /// </summary>
  static string Integrity(SQLiteConnection c){return string.Join("; ",Rows(c,"PRAGMA integrity_check").Select(r=>AsText(r[0])));}
  /// <summary>
  /// A 32-byte hash is 44 Base64 characters and a 16-byte salt is 24; an empty string decodes to
  /// zero bytes and fails the check.
  /// </summary>
  static bool ValidCredential(string hash,string salt){try{return Convert.FromBase64String(hash).Length==32&&Convert.FromBase64String(salt).Length==16;}catch(FormatException){return false;}}
  public static Diagnosis Diagnose(string path)
  {
   var d=new Diagnosis{Path=Path.GetFullPath(path),Integrity="No completada"};
   using(var source=Open(path))using(var c=Memory()){Copy(source,c);d.Integrity=Integrity(c);d.Compatible=Compatible(c);
    // An early return leaves Accounts, Counts and Events empty, so the report shows only this
    // finding.
    if(d.Integrity!="ok"||!d.Compatible){d.Findings.Add("La integridad o el formato requieren revisión técnica. Conservar la base; el diagnóstico no repara ni modifica datos.");return d;}
    // The LEFT JOIN keeps accounts whose role is missing, giving a NULL role name; an account
    // counts as active only when activo is exactly 1.
    foreach(var r in Rows(c,"SELECT u.id,u.usuario,u.nombre,r.nombre,u.activo,u.password_hash,u.salt FROM usuarios u LEFT JOIN roles r ON r.id=u.rol_id ORDER BY u.id"))d.Accounts.Add(new Account{Id=AsLong(r[0]),Usuario=AsText(r[1]),Nombre=AsText(r[2]),Rol=AsText(r[3]),Activo=AsLong(r[4])==1,CredencialValida=ValidCredential(AsText(r[5]),AsText(r[6]))});
    d.Findings.Add("Base legible y sin errores de integridad detectados. Esto no demuestra que los datos capturados sean correctos.");
    d.Findings.Add("En 1.5.1 y 1.5.2 el usuario admite variantes de mayúsculas; la contraseña sí distingue mayúsculas. Debe ingresar el USUARIO, no necesariamente el nombre completo.");
    d.Findings.Add("No hay bloqueo temporal por número de intentos en el código de 1.5.1 y 1.5.2 revisado. Una cuenta desactivada requiere intervención del administrador.");
    if(d.Accounts.Count==0)d.Findings.Add("No hay usuarios: podría ser una base nueva o una ruta/perfil de Windows distinto. No crear cuentas hasta localizar la base correcta.");
    foreach(var a in d.Accounts){ if(!a.Activo)d.Findings.Add("Cuenta desactivada: "+a.Usuario+". Este estado impide iniciar sesión y recuperar por el procedimiento integrado."); if(!a.CredencialValida)d.Findings.Add("La credencial de "+a.Usuario+" tiene formato inválido; requiere recuperación autorizada desde el POS."); if(a.Rol.Length==0)d.Findings.Add("Cuenta sin rol válido: "+a.Usuario+". Cambiar su contraseña no corrige los permisos.");}
    // Accounts whose normalized names collide, for example "Ana" and "ANA ", are reported together
    // in one finding.
    foreach(var grp in d.Accounts.GroupBy(a=>Normalized(a.Usuario)).Where(g=>g.Count()>1))d.Findings.Add("Usuarios ambiguos por mayúsculas/espacios: "+string.Join(", ",grp.Select(a=>a.Usuario))+". Usar el nombre exacto y corregirlos desde Usuarios y permisos.");
    // Each row returned is one violating reference, so the count is the number of broken rows, not
    // of tables.
    var refs=Rows(c,"PRAGMA foreign_key_check");if(refs.Count>0)d.Findings.Add("Relaciones de datos inconsistentes: "+refs.Count+". No se reparan automáticamente.");
    // COUNT(*) always returns exactly one row, so indexing [0][0] is valid even for empty tables.
    foreach(var t in new[]{"usuarios","clientes","ordenes","categorias","servicios"})d.Counts[t]=AsLong(Rows(c,"SELECT COUNT(*) FROM "+QuoteIdentifier(t))[0][0]);
    // The inner query counts services per category and the outer one takes the maximum, with
    // COALESCE giving 0 when there are no services; for example, categories holding 3 and 9
    // services give 9, which triggers the finding.
    if(Columns(c,"servicios").Contains("categoria_id")){var max=AsLong(Rows(c,"SELECT COALESCE(MAX(n),0) FROM (SELECT COUNT(*) n FROM servicios GROUP BY categoria_id)")[0][0]);d.Counts["Máximo de conceptos registrados en una categoría"]=max;if(max>8)d.Findings.Add("Esta base contiene categorías con más de ocho conceptos. El conteo no permite atribuir la causa de un error anterior de captura.");}
    // The log table is optional, so its columns are checked before it is queried; the newest 100
    // entries come first by descending id.
    if(Tables(c).Contains("bitacora")&&new[]{"fecha","accion","entidad","entidad_id","usuario_id","id"}.All(Columns(c,"bitacora").Contains))
      foreach(var r in Rows(c,"SELECT fecha,accion,entidad_id,usuario_id FROM bitacora WHERE entidad='usuarios' ORDER BY id DESC LIMIT 100"))d.Events.Add(AsText(r[0])+" | "+AsText(r[1])+" | Cuenta afectada ID "+AsText(r[2])+" | Actor ID "+AsText(r[3]));
    }
   return d;
  }
 }
}
