/*
 * Window for checking cloud backups, run from the computer marked primary. It can configure the
 * owner account, send a backup now, set the automatic schedule, and list or download confirmed
 * copies. Every button except the account button goes through Run, which sets the shared busy flag
 * and shows either a result or a mapped error in the bottom label. RefreshStatus rebuilds the
 * labels and button states from services.Nube. The service's Updated event is sent back to the
 * form's thread. Listing and downloading copies each first verify the owner in a dialog, and the
 * token that dialog returns is set to null once the request ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
namespace LavanderiaPOS.UI.Forms
{
 public sealed class CloudStatusForm:AppForm
 {
  /// <summary>
  /// busy is read by RefreshStatus to disable the buttons, by Run to ignore a second start, and by
  /// FormClosing to keep the window open while an operation is awaited.
  /// </summary>
  private readonly AppServices services;private readonly CloudBackupClient remote;private bool busy;
  private readonly Label status=AccessStyle.Copy("",14,true);private readonly Label detail=AccessStyle.Copy("",10);private readonly Label copies=AccessStyle.Copy("",10);private readonly Label message=AccessStyle.Copy("",10);
  private readonly BackupTransferControl progress=new BackupTransferControl{Dock=DockStyle.Top};
  private readonly CheckBox automatic=new CheckBox{Text="Preparar copias automáticamente mientras el programa esté abierto",AutoSize=true};
  private readonly NumericUpDown minutes=new NumericUpDown{Minimum=5,Maximum=1440,Value=15,Width=100};private readonly DataGridView history=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AutoGenerateColumns=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AllowUserToAddRows=false,RowHeadersVisible=false};
  /// <summary>
  /// Holds every button made by AddAction, so RefreshStatus can enable or disable them all in one
  /// loop.
  /// </summary>
  private readonly List<Button> actions=new List<Button>();
  public CloudStatusForm(AppServices services,CloudBackupClient client=null)
  {
   // When no client is passed, one is built on the root from AppServices.RaizNube() plus a fixed
   // API path.
   this.services=services??throw new ArgumentNullException(nameof(services));remote=client??new CloudBackupClient(AppServices.RaizNube()+"lavanderia-local-respaldos/api/v1/",null,null);
   Text="Nube y sucursales · Mi Lavandería";Name="EstadoNubeLavanderia";ClientSize=new Size(900,760);MinimumSize=new Size(650,540);Font=Theme.Fuente(9.5f);StartPosition=FormStartPosition.CenterParent;BackColor=AccessStyle.Soft;
   var outer=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=3};
   outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));outer.RowStyles.Add(new RowStyle(SizeType.Percent,100));outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
   outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Controls.Add(outer);
   var panel=AccessStyle.Stack();panel.Padding=new Padding(18);
   AccessStyle.Add(panel,AccessStyle.Copy("Tu lavandería, protegida y conectada",20,true));
   status.Name="EstadoRespaldoNube";detail.Name="DetalleRespaldoNube";copies.Name="FechasRespaldoNube";AccessStyle.Add(panel,status);AccessStyle.Add(panel,detail);AccessStyle.Add(panel,progress);AccessStyle.Add(panel,copies);
   AccessStyle.Add(panel,AccessStyle.Copy("Usa la misma cuenta del dueño y el mismo negocio en ambas sucursales. Cada sucursal conserva su propia caja, órdenes e inventario.",10));
   var row=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,WrapContents=true};
   AddAction(row,"Cuenta y sucursal","ConfigurarCuentaNube",Configure);AddAction(row,"Crear y enviar copia","RespaldarAhoraNube",()=>Run(async()=>{Require();await services.Nube.Tick(true);}));AddAction(row,"Consultar copias","ConsultarCopiasNube",()=>Run(LoadHistory));AddAction(row,"Descargar selección","DescargarCopiaNube",()=>Run(Download));AccessStyle.Add(panel,row);
   AccessStyle.Add(panel,automatic);var interval=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,WrapContents=true};
   interval.Controls.Add(AccessStyle.Copy("Intervalo en minutos",10,true));interval.Controls.Add(minutes);AddAction(interval,"Guardar intervalo","GuardarIntervaloNube",()=>Run(()=>{Require();services.Nube.SetAutomaticSchedule(automatic.Checked,(int)minutes.Value);return Task.CompletedTask;}));AccessStyle.Add(panel,interval);
   outer.Controls.Add(panel,0,0);
   Theme.EstilizarGrid(history);history.Name="HistorialCopiasNube";history.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;foreach(var c in new[]{new[]{"Date","Fecha confirmada"},new[]{"Size","Tamaño"},new[]{"Version","Versión"},new[]{"State","Estado"}})history.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=c[0],HeaderText=c[1],MinimumWidth=110});outer.Controls.Add(history,0,1);
   message.Name="ResultadoNube";message.Margin=new Padding(0,12,0,0);outer.Controls.Add(message,0,2);
   // The stored interval is clamped before it is assigned, because NumericUpDown throws on values
   // outside 5..1440. For example, 2 becomes 5 and 2000 becomes 1440, and a missing Nube service
   // falls back to 15.
   automatic.Checked=services.Nube?.AutomaticEnabled==true;minutes.Value=Math.Max(minutes.Minimum,Math.Min(minutes.Maximum,services.Nube?.AutomaticMinutes??15));
   // The schedule controls can be edited only on the primary computer and only with the
   // "config.cambiar" permission.
   automatic.Enabled=minutes.Enabled=services.Nube?.IsPrimary==true&&services.Sesion.TienePermiso("config.cambiar");
   // Cancelling the close while busy keeps the form alive until Run's finally block clears the
   // flag and refreshes the status.
   FormClosing+=(s,e)=>{if(busy){e.Cancel=true;message.Text="Espera a que termine la operación en curso.";}};
   if(services.Nube!=null)services.Nube.Updated+=RefreshFromService;
   // The handler is removed on close, so the service no longer calls into a disposed form.
   FormClosed+=(s,e)=>{if(services.Nube!=null)services.Nube.Updated-=RefreshFromService;};
   Shown+=(s,e)=>RefreshStatus();
   RefreshStatus();
  }
  /// <summary>
  /// The button runs the given action synchronously on click; async work is wrapped in Run by the
  /// callers.
  /// </summary>
  private void AddAction(FlowLayoutPanel row,String text,String name,Action action)
  {var button=AccessStyle.Action(text);button.Name=name;button.Width=190;button.Margin=new Padding(0,0,8,8);button.Click+=(s,e)=>action();row.Controls.Add(button);actions.Add(button);}
  /// <summary>
  /// This check runs first in every action. It throws through ExigirPermiso when the permission is
  /// missing, and throws InvalidOperationException when there is no Nube service or this computer
  /// is not the primary. Run shows that message to the user.
  /// </summary>
  private void Require(){services.Sesion.ExigirPermiso("config.cambiar");if(services.Nube==null||!services.Nube.IsPrimary)throw new InvalidOperationException("Configura la nube desde la computadora principal que guarda los datos de esta sucursal.");}
  /// <summary>
  /// This action is not wrapped in Run, so it catches its own errors and writes them to the message
  /// label.
  /// </summary>
  private void Configure(){try{Require();using(var dialog=new AccountServicesForm(services,services.CuentaCompartida,false)){dialog.ShowDialog(this);}RefreshStatus();}catch(Exception ex){message.Text=ex.Message;}}
  /// <summary>
  /// BeginInvoke posts RefreshStatus to the form's thread. The InvalidOperationException catch
  /// covers a handle destroyed between the check and the call.
  /// </summary>
  private void RefreshFromService(){if(IsDisposed||!IsHandleCreated)return;try{BeginInvoke(new Action(RefreshStatus));}catch(InvalidOperationException){}}
  public void RefreshStatus()
  {
   if(IsDisposed)return;var primary=services.Nube?.IsPrimary==true;foreach(var button in actions)button.Enabled=primary&&!busy&&services.Sesion.TienePermiso("config.cambiar");
   // A non-primary terminal returns here, before Snapshot is called, because services.Nube may be
   // null on this path.
   if(!primary){status.Text="Esta terminal trabaja con la principal";detail.Text="La computadora principal administra respaldos, cuenta y conexión de sucursales. Puedes seguir registrando tus operaciones locales.";return;}
   var snapshot=services.Nube.Snapshot();
   // The status is shown in green only when the snapshot reports UpToDate; otherwise it uses the
   // darker primary colour.
   status.Text=snapshot.Stage;status.ForeColor=snapshot.UpToDate?Theme.Verde:Theme.PrimarioOsc;
   detail.Text=snapshot.Detail+(string.IsNullOrEmpty(snapshot.Error)?"":"\n"+snapshot.Error);
   // A null email or branch shows a placeholder text. Both timestamps go through Date, so a
   // missing value reads "Sin confirmación".
   copies.Text="Cuenta: "+(snapshot.Email??"Sin vincular")+"\nSucursal: "+(snapshot.Branch??"Sin autorizar")+"\nÚltima copia local: "+Date(snapshot.LastLocalUtc)+"\nÚltima confirmación en nube: "+Date(snapshot.LastCloudUtc);
   progress.ShowStatus(snapshot);
  }
  /// <summary>
  /// This method is async void, so it catches every exception itself. If the operation leaves the
  /// "Procesando…" text unchanged, the service summary replaces it. InvalidOperationException,
  /// ArgumentException and InvalidDataException show their own text; any other exception shows a
  /// generic message.
  /// </summary>
  private async void Run(Func<Task> operation)
  {
   if(busy)return;busy=true;UseWaitCursor=true;RefreshStatus();
   try{message.Text="Procesando…";await operation();message.ForeColor=Theme.Verde;if(message.Text=="Procesando…")message.Text=services.Nube.Summary();}
   catch(Exception ex){message.ForeColor=Theme.Rojo;message.Text=ex is InvalidOperationException||ex is ArgumentException||ex is InvalidDataException?ex.Message:"No se pudo completar la operación. Tu copia local se conserva; revisa la conexión y vuelve a intentar.";}
   finally{busy=false;UseWaitCursor=false;RefreshStatus();}
  }
  /// <summary>
  /// Returns null when the owner dialog is not confirmed with OK. Callers treat null as a cancel
  /// and return without showing an error.
  /// </summary>
  private CloudReply VerifyOwner()
  {Require();using(var dialog=new CloudBackupForm(services,null,true,true,null,null)){return dialog.ShowDialog(this)==DialogResult.OK?dialog.VerifiedAccount:null;}}
  private async Task LoadHistory()
  {
   // A branch that is not linked has no State, so the user is asked to link it before any remote
   // call.
   Require();var state=services.Nube.State()??throw new InvalidOperationException("Vincula y autoriza esta sucursal antes de consultar sus copias.");var owner=VerifyOwner();if(owner==null)return;
   // The verified account must be the one this branch belongs to. The finally block clears the
   // token whether the request succeeds or throws.
   try{if(owner.AccountId!=state.AccountId)throw new InvalidOperationException("Verifica la cuenta dueña de esta sucursal.");
    var reply=await remote.Request("branches/"+state.Branch.Id+"/backups",owner.Token);if(reply.Backups==null)throw new InvalidDataException("La nube no confirmó el historial de esta sucursal.");
    // Rows are kept only when both BranchId and DatabaseId match this branch. For example, 5
    // returned copies with 3 matching give "3 copias confirmadas de esta sucursal."
    var rows=reply.Backups.Where(x=>x.BranchId==state.Branch.Id&&x.DatabaseId==state.Branch.DatabaseId).Select(x=>new BackupRow(x)).ToList();history.DataSource=rows;message.Text=rows.Count+" copias confirmadas de esta sucursal.";
   }finally{owner.Token=null;}
  }
  private async Task Download()
  {
   // The selection must be a BackupRow bound to the grid. It is checked again against the current
   // branch and database in case the state changed after the list was loaded.
   Require();var backup=(history.CurrentRow?.DataBoundItem as BackupRow)?.Backup??throw new ArgumentException("Consulta las copias y elige una fila para descargar.");var state=services.Nube.State();if(state==null||backup.BranchId!=state.Branch.Id||backup.DatabaseId!=state.Branch.DatabaseId)throw new InvalidOperationException("La copia elegida no corresponde a esta sucursal.");
   // The suggested name uses the branch name and the local time in yyyyMMdd-HHmm format.
   using(var save=new SaveFileDialog{Filter="Copia completa (*.zip)|*.zip",FileName="MiLavanderia-"+state.Branch.Name+"-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".zip"})
   {if(save.ShowDialog(this)!=DialogResult.OK)return;var owner=VerifyOwner();if(owner==null)return;try{if(owner.AccountId!=state.AccountId)throw new InvalidOperationException("Verifica la cuenta dueña de esta sucursal.");
   // The file is written to the chosen path only. The open database is left untouched, and the
   // owner token is cleared afterwards.
   await remote.Download(backup,owner.Token,save.FileName);message.Text="Copia descargada y verificada. La base abierta no se reemplazó.";}finally{owner.Token=null;}}
  }
  /// <summary>
  /// A null or unparsable value gives "Sin confirmación". A parsed value is converted to local
  /// time.
  /// </summary>
  private static string Date(String value){DateTimeOffset parsed;return DateTimeOffset.TryParse(value,out parsed)?parsed.LocalDateTime.ToString("dd/MM/yyyy HH:mm"):"Sin confirmación";}
  /// <summary>
  /// The property names match the grid's DataPropertyName values. Size divides bytes by 1048576 and
  /// keeps one decimal, so 5242880 bytes shows as 5.0 MB. Every row shows the state "Confirmada".
  /// </summary>
  private sealed class BackupRow{public BackupRow(CloudBackup backup){Backup=backup;}public CloudBackup Backup{get;}public string Date=>CloudStatusForm.Date(Backup.CreatedUtc);public string Size=>(Backup.Bytes/1048576.0).ToString("N1")+" MB";public string Version=>Backup.Version;public String State=>"Confirmada";}
 }
}
