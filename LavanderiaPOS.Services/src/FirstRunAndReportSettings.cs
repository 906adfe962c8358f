/*
 * Holds the emailed-report settings and the first-run setup. EmailServicesSetupDraft checks the
 * service choices made during initial setup. FirstRunService writes the first administrator, the
 * business and ticket settings, and those choices inside one serializable transaction. The choices
 * are stored as text rows in app_estado under the inicio.servicios.* keys. Read rebuilds a draft
 * from those rows through OnlineLocalConfig and reruns the constructor checks. Completar only
 * succeeds while the usuarios table is empty, which is the condition Pendiente reports.
 */
namespace LavanderiaPOS.Services;
using System; using System.Collections.Generic; using System.Data; using System.Data.SQLite; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Mail; using System.Security.Cryptography; using System.Text; using System.Threading.Tasks;
using Dapper; using LavanderiaPOS.Core.Enums; using LavanderiaPOS.Core.Models; using LavanderiaPOS.Data;
/// <summary>
/// A plain settings bag. If a caller leaves the defaults alone, cut, daily and alert reports are
/// on, weekly is off, and Hour is 8.
/// </summary>
public sealed class EmailReportSettings { public bool Enabled { get; set; } public string ClientId { get; set; } public string BranchId { get; set; } public string DatabaseId { get; set; } public string Business { get; set; } public string Branch { get; set; } public string Email { get; set; } public string PrimaryMachine { get; set; } public bool Cuts { get; set; } = true; public bool Daily { get; set; } = true; public bool Weekly { get; set; } public bool Alerts { get; set; } = true; public int Hour { get; set; } = 8; public string LastDay { get; set; } public int LastCut { get; set; } public string LastWeek { get; set; } }
public sealed class EmailReportHistory { public string Id { get; set; } public string Kind { get; set; } public string Period { get; set; } public string State { get; set; } public int Attempts { get; set; } public string LastError { get; set; } }
public sealed class EmailServicesSetupDraft
{
 /// <summary>
 /// SaveServicesDraft writes each choice under one of these keys and Read looks them up again, so
 /// renaming a key hides any value saved under the old one. ChoiceKey holds "configurar" or
 /// "omitido", and StateKey holds "pendiente" or "omitido".
 /// </summary>
 public const string ChoiceKey="inicio.servicios.eleccion", StateKey="inicio.servicios.estado", EmailKey="inicio.servicios.correo-borrador", BranchKey="inicio.servicios.sucursal-borrador", RecoveryKey="inicio.servicios.recuperacion", CloudKey="inicio.servicios.nube", CutsKey="inicio.servicios.cortes", DailyKey="inicio.servicios.diario", WeeklyKey="inicio.servicios.semanal", AlertsKey="inicio.servicios.alertas", TransfersKey="inicio.servicios.traspasos", BranchPurposeKey="inicio.servicios.tipo-sucursal", HourKey="inicio.servicios.hora";
 public string Email { get; } public string Branch { get; } public bool Recovery { get; } public bool Cloud { get; } public bool Cuts { get; } public bool Daily { get; } public bool Weekly { get; } public bool Alerts { get; } public int Hour { get; } public bool Reports=>Cuts||Daily||Weekly; public bool Transfers { get; } public string BranchPurpose { get; }
 public bool IsVerified=>false;
 public EmailServicesSetupDraft(string email,string branch,bool recovery,bool cloud,bool cuts,bool daily,bool weekly,bool alerts,int hour,bool transfers=false,string branchPurpose=null){ cloud|=transfers; if(!recovery&&!cloud&&!cuts&&!daily&&!weekly) throw new ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar."); Email=(email??"").Trim().ToLowerInvariant(); try{ var m=new MailAddress(Email); if(m.Address!=Email||Email.Length>254||Email.IndexOf('@')<=0||Email.Any(char.IsControl)||Email.IndexOfAny(new[]{' ','\t','\r','\n'})>=0) throw new FormatException(); }catch(Exception ex) when(ex is FormatException||ex is ArgumentException){throw new ArgumentException("Escribe un correo válido al que tengas acceso.");} Branch=(branch??"").Trim(); if(Branch.Length>100||Branch.Any(char.IsControl)||((cloud||cuts||daily||weekly)&&Branch.Length==0)) throw new ArgumentException("Escribe el nombre de esta sucursal (máximo 100 caracteres), por ejemplo Centro."); if(hour<0||hour>23) throw new ArgumentException("Elige una hora de envío de 0 a 23."); if(branchPurpose!=null&&branchPurpose!="existing"&&branchPurpose!="new-business"&&branchPurpose!="new-branch") throw new ArgumentException("Elige cómo conectar esta sucursal."); Transfers=transfers; BranchPurpose=branchPurpose; Recovery=recovery;Cloud=cloud;Cuts=cuts;Daily=daily;Weekly=weekly;Alerts=Reports&&alerts;Hour=hour; }
 /// <summary>
 /// Returns null unless the stored choice is "configurar". It also returns null when the hour is
 /// not an invariant-culture integer or when any constructor check fails, so a damaged draft reads
 /// the same as no draft. A missing hour falls back to "8". An empty branch purpose becomes null so
 /// that it passes the purpose check.
 /// </summary>
 public static EmailServicesSetupDraft Read(OnlineLocalConfig config){ if(config.Get(ChoiceKey)!="configurar") return null; if(!int.TryParse(config.Get(HourKey,"8"),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var hour)) return null; try{return new EmailServicesSetupDraft(config.Get(EmailKey),config.Get(BranchKey),config.GetBool(RecoveryKey),config.GetBool(CloudKey),config.GetBool(CutsKey),config.GetBool(DailyKey),config.GetBool(WeeklyKey),config.GetBool(AlertsKey),hour,config.GetBool(TransfersKey),string.IsNullOrEmpty(config.Get(BranchPurposeKey))?null:config.Get(BranchPurposeKey));}catch(ArgumentException){return null;} }
}
public sealed class FirstRunService
{
 private readonly SqliteConnectionFactory factory; public FirstRunService(SqliteConnectionFactory factory){this.factory=factory;}
 /// <summary>
 /// True while the usuarios table has no rows. Each read opens its own connection.
 /// </summary>
 public bool Pendiente{get{using var c=factory.CreateOpenConnection();return c.ExecuteScalar<int>("SELECT count(*) FROM usuarios")==0;}}
 public void Completar(string nombre,string usuario,string password,string negocio,string direccion,string telefono,EmailServicesSetupDraft choices,string logo="",string printer=null,string paper="80"){
  // All checks run before any database work. The username is cleaned by NombreUsuario.Limpiar
  // first, so the 80-character limit applies to the cleaned value.
  if(string.IsNullOrWhiteSpace(nombre)||string.IsNullOrWhiteSpace(usuario)||string.IsNullOrWhiteSpace(negocio)) throw new ArgumentException("Completa tu nombre, usuario y negocio."); RecuperacionService.ValidarPassword(password); usuario=Core.Models.NombreUsuario.Limpiar(usuario); if(nombre.Length>120||usuario.Length>80||negocio.Length>150||direccion.Length>250||telefono.Length>30)throw new ArgumentException("Revisa la longitud de los datos.");
  // The hash and salt are computed before the connection opens, which keeps the transaction short.
  PasswordHasher.CrearHash(password,out var hash,out var salt);
  using var c=factory.CreateOpenConnection(); using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  // The count is checked again inside the transaction. A second completion that runs after the
  // first has committed fails here instead of adding another administrator.
  if(c.ExecuteScalar<int>("SELECT count(*) FROM usuarios",transaction:tx)!=0) throw new InvalidOperationException("Este sistema ya tiene usuarios. Entra con tu cuenta.");
  // Dapper's QuerySingle throws unless exactly one role is named Administrador, and that throw
  // rolls back the whole setup.
  var adminRole=c.QuerySingle<int>("SELECT id FROM roles WHERE nombre='Administrador'",transaction:tx);
  // The creation date is local time in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss).
  c.Execute("INSERT INTO usuarios(nombre,usuario,password_hash,salt,rol_id,activo,fecha_creacion) VALUES(@nombre,@usuario,@hash,@salt,@role,1,@fecha)",new{nombre=nombre.Trim(),usuario,hash,salt,role=adminRole,fecha=DateTime.Now.ToString("s")},tx);
  // Only the row with id 1 is updated, so the business data is written only if that row already
  // exists.
  c.Execute("UPDATE configuracion_negocio SET nombre=@nombre,direccion=@direccion,telefono=@telefono,logo_path=@logo WHERE id=1",new{nombre=negocio.Trim(),direccion=direccion.Trim(),telefono=telefono.Trim(),logo},tx);
  c.Execute("UPDATE configuracion_ticket SET impresora_predeterminada=@printer,tamano=@paper WHERE id=1",new{printer,paper},tx);
  // The draft, the automatic-backup flag and the completion flag are all written before Commit.
  // Any exception before Commit leaves everything unwritten, including the new user.
  SaveServicesDraft(c,tx,choices); Save(c,tx,"nube.respaldo.automatico","1"); Save(c,tx,"inicio.completado","1"); tx.Commit(); }
 /// <summary>
 /// A null draft is saved as "omitido" for both choice and state, with empty text, "0" flags and
 /// hour 8, so Read later returns null. Flags are saved as "1" or "0" to match
 /// OnlineLocalConfig.GetBool.
 /// </summary>
 private static void SaveServicesDraft(IDbConnection c,IDbTransaction tx,EmailServicesSetupDraft draft){ Save(c,tx,EmailServicesSetupDraft.ChoiceKey,draft==null?"omitido":"configurar"); Save(c,tx,EmailServicesSetupDraft.StateKey,draft==null?"omitido":"pendiente"); Save(c,tx,EmailServicesSetupDraft.EmailKey,draft?.Email??""); Save(c,tx,EmailServicesSetupDraft.BranchKey,draft?.Branch??""); Save(c,tx,EmailServicesSetupDraft.RecoveryKey,draft?.Recovery==true?"1":"0");Save(c,tx,EmailServicesSetupDraft.TransfersKey,draft?.Transfers==true?"1":"0");Save(c,tx,EmailServicesSetupDraft.BranchPurposeKey,draft?.BranchPurpose??""); Save(c,tx,EmailServicesSetupDraft.CloudKey,draft?.Cloud==true?"1":"0"); Save(c,tx,EmailServicesSetupDraft.CutsKey,draft?.Cuts==true?"1":"0"); Save(c,tx,EmailServicesSetupDraft.DailyKey,draft?.Daily==true?"1":"0"); Save(c,tx,EmailServicesSetupDraft.WeeklyKey,draft?.Weekly==true?"1":"0"); Save(c,tx,EmailServicesSetupDraft.AlertsKey,draft?.Alerts==true?"1":"0"); Save(c,tx,EmailServicesSetupDraft.HourKey,(draft?.Hour??8).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
 /// <summary>
 /// Add turns a null value into DBNull. Save uses INSERT OR REPLACE on clave, so writing a key
 /// again overwrites its earlier value. Every command is bound to the caller's transaction.
 /// </summary>
 private static void Add(IDbCommand q,string name,string value){var p=q.CreateParameter();p.ParameterName=name;p.Value=(object?)value?? DBNull.Value;q.Parameters.Add(p);} private static void Save(IDbConnection c,IDbTransaction tx,string key,string value){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT OR REPLACE INTO app_estado(clave,valor) VALUES(@k,@v)";Add(q,"@k",key);Add(q,"@v",value);q.ExecuteNonQuery();}
}
