/*
 * Lets a register pair with its branch's main computer by pasting a base64 link, then sign in
 * remotely and open shared goods receiving. Users with the "config.cambiar" permission, on an app
 * with a Factory, also get controls to make this computer the main one, copy a link and revoke
 * paired registers. Every button runs through Ejecutar, which sets ocupado, refreshes the buttons
 * and turns exceptions into status text. The pairing is read from conexion.json at construction
 * and replaced only after the remote pair request succeeds.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.RecepcionRed;
using LavanderiaPOS.UI.Transfers;
namespace LavanderiaPOS.UI.Forms;
internal sealed class ConexionRecepcionForm:Form{
 private readonly AppServices app;private readonly Label estado=TransferUi.Copy("",10);
 private readonly FlowLayoutPanel principal=TransferUi.Row(),caja=TransferUi.Row();
 private readonly TextBox codigo=new(){Width=375,MaxLength=2000,AccessibleName="Vínculo de recepción"};
 private readonly TextBox usuario=new(){Width=150,MaxLength=100,AccessibleName="Usuario de la sucursal"};
 private readonly TextBox password=new(){Width=150,MaxLength=100,UseSystemPasswordChar=true,AccessibleName="Contraseña de la sucursal"};
 private readonly TextBox host=new(){Width=215,Text=Dns.GetHostName(),AccessibleName="Nombre o dirección IP de esta computadora"};
 private readonly ComboBox equipos=new(){Width=210,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Cajas vinculadas"};
 /// <summary>
 /// activar, desactivar, generar and revocar stay null unless the admin section is built;
 /// ActualizarBotones relies on activar being null to skip them.
 /// </summary>
 private readonly Button activar,desactivar,generar,revocar,vincular,entrar;
 /// <summary>
 /// Current pairing. It is null when conexion.json has none, which keeps the sign-in button
 /// disabled.
 /// </summary>
 private VinculoRecepcion vinculo;
 /// <summary>
 /// True while an action runs; it blocks reentry into Ejecutar and cancels closing the form.
 /// </summary>
 private bool ocupado;
 internal ConexionRecepcionForm(AppServices app){
  this.app=app;vinculo=EstadoRecepcion.Read<VinculoRecepcion>("conexion.json");TransferUi.Setup(this,"Recepción en otra caja",835,435);var raiz=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1};Controls.Add(raiz);
  var sesion=TransferUi.Row();sesion.Controls.AddRange(new Control[]{TransferUi.Copy("Usuario",10),usuario,TransferUi.Copy("Contraseña",10),password});entrar=TransferUi.Action("Entrar a la sucursal","EntrarRecepcionRemota",()=>Ejecutar(Entrar),155);sesion.Controls.Add(entrar);
  caja.Controls.AddRange(new Control[]{TransferUi.Copy("Vínculo de la caja principal",10),codigo});vincular=TransferUi.Action("Vincular caja","VincularRecepcionRemota",()=>Ejecutar(Vincular),135);caja.Controls.Add(vincular);raiz.Controls.Add(caja);raiz.Controls.Add(sesion);raiz.Controls.Add(estado);
  // A null current user counts as lacking the permission, so the admin rows are not added.
  if(app.Factory!=null&&(app.UsuarioActual?.TienePermiso("config.cambiar")??false)){
   raiz.Controls.Add(TransferUi.Copy("Preparar esta computadora como principal",14,true));raiz.Controls.Add(principal);
   activar=TransferUi.Action("Activar red","ActivarRedRecepcion",()=>Ejecutar(()=>Configurar(true)),118);desactivar=TransferUi.Action("Desactivar","DesactivarRedRecepcion",()=>Ejecutar(()=>Configurar(false)),118);generar=TransferUi.Action("Copiar vínculo","GenerarVinculoRecepcion",()=>Ejecutar(Generar),130);principal.Controls.AddRange(new Control[]{activar,desactivar,TransferUi.Copy("Equipo",10),host,generar});
   var administracion=TransferUi.Row();revocar=TransferUi.Action("Desvincular caja","RevocarEquipoRecepcion",()=>Ejecutar(Revocar),144);administracion.Controls.AddRange(new Control[]{TransferUi.Copy("Cajas vinculadas",10),equipos,revocar});raiz.Controls.Add(administracion);
  }
  // Cancelling FormClosing while busy keeps the form alive until an awaited network call returns.
  var cerrar=TransferUi.Action("Cerrar","CerrarConexionRecepcion",Close,105);cerrar.DialogResult=DialogResult.Cancel;CancelButton=cerrar;raiz.Controls.Add(cerrar);AcceptButton=entrar;FormClosing+=(_,e)=>e.Cancel=ocupado;
  estado.Text=app.ErrorRecepcionRed??(vinculo==null?"Pega el vínculo que generó la computadora principal de esta sucursal.":$"Caja vinculada a {vinculo.Sucursal}. Entra con tu usuario de esa sucursal.");ActualizarBotones();
 }
 /// <summary>
 /// ArgumentException, InvalidOperationException and IOException messages are shown as they are;
 /// any other exception is replaced by a generic network message. IsDisposed is checked because the
 /// form may be gone by the time the await finishes.
 /// </summary>
 private async Task Ejecutar(Func<Task>accion){if(ocupado)return;ocupado=true;ActualizarBotones();try{await accion();}catch(Exception ex){estado.Text=ex is ArgumentException||ex is InvalidOperationException||ex is IOException?ex.Message:"No se pudo conectar con la caja principal. Revisa la red privada y el nombre del equipo.";}finally{ocupado=false;if(!IsDisposed)ActualizarBotones();}}
 /// <summary>
 /// desactivar also stays enabled after a network error, so a failed activation can be turned off.
 /// The equipos list is reloaded only when idle; with no server its DataSource becomes null.
 /// </summary>
 private void ActualizarBotones(){bool servidor=app.ServidorRecepcion!=null;entrar.Enabled=!ocupado&&vinculo!=null;vincular.Enabled=!ocupado;if(activar==null)return;activar.Enabled=!ocupado&&!servidor;desactivar.Enabled=!ocupado&&(servidor||app.ErrorRecepcionRed!=null);generar.Enabled=revocar.Enabled=!ocupado&&servidor;if(!ocupado)equipos.DataSource=app.ServidorRecepcion?.Equipos();}
 private Task Configurar(bool activarRed){app.ConfigurarRecepcionEnRed(activarRed);estado.Text=activarRed?"Esta computadora ya recibe solicitudes de cajas vinculadas.":"Recepción en red desactivada.";return Task.CompletedTask;}
 /// <summary>
 /// The network is activated first so ServidorRecepcion exists before the link is built from the
 /// host box.
 /// </summary>
 private Task Generar(){app.ConfigurarRecepcionEnRed(true);Clipboard.SetText(app.ServidorRecepcion!.Vinculo(host.Text));estado.Text="Vínculo copiado. Pégalo en la otra caja antes de cinco minutos.";return Task.CompletedTask;}
 /// <summary>
 /// The confirmation defaults to No (Button2), so pressing Enter does not revoke.
 /// </summary>
 private Task Revocar(){var equipo=equipos.SelectedItem as EquipoRecepcion;if(equipo==null)return Task.CompletedTask;if(MessageBox.Show(this,$"¿Revocar el acceso de {equipo.Nombre}?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes){app.ServidorRecepcion!.Revocar(equipo.Id);estado.Text=$"Acceso revocado para {equipo.Nombre}.";}return Task.CompletedTask;}
 private async Task Vincular(){
  // Any decoding failure, whether bad base64 or an unreadable payload, becomes an
  // ArgumentException so Ejecutar shows its text.
  VinculoRecepcion nuevo;try{nuevo=Wire.Decode<VinculoRecepcion>(Convert.FromBase64String(codigo.Text.Trim()));}catch{throw new ArgumentException("El vínculo no es válido. Cópialo completo desde la caja principal.");}
  // A null decode fails the first test, because nuevo?.Producto is then null. Pin must be exactly
  // 64 characters, and Host must parse as a DNS name or IP address.
  if(nuevo?.Producto!="lavanderia-pos"||nuevo.Pin?.Length!=64||string.IsNullOrEmpty(nuevo.Codigo)||Uri.CheckHostName(nuevo.Host??"")==UriHostNameType.Unknown)throw new ArgumentException("El vínculo no corresponde a este POS.");
  if(vinculo!=null&&MessageBox.Show(this,$"¿Cambiar el vínculo con {vinculo.Sucursal}?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  // Re-pairing with the same main computer (same Pin) keeps the existing device id; otherwise a
  // new 32-hex-digit GUID is used. The one-time Codigo is dropped before saving, and the returned
  // token and branch name are stored.
  nuevo.Equipo=vinculo?.Pin==nuevo.Pin?vinculo.Equipo:Guid.NewGuid().ToString("N");var cliente=new Client(nuevo);var r=await Task.Run(()=>cliente.Send(new Request{Action="pair",Code=nuevo.Codigo,Name=app.Equipo}));nuevo.Token=r.Token;nuevo.Sucursal=r.Name;nuevo.Codigo=null;EstadoRecepcion.Save("conexion.json",nuevo);vinculo=nuevo;codigo.Clear();estado.Text=$"Caja vinculada a {vinculo.Sucursal}.";}
 /// <summary>
 /// The password box is cleared before validation, so it empties even when input is rejected.
 /// </summary>
 private async Task Entrar(){var nombre=usuario.Text.Trim();var clave=password.Text;password.Clear();if(nombre.Length==0||clave.Length==0)throw new ArgumentException("Escribe el usuario y la contraseña de la sucursal vinculada.");var cliente=new Client(vinculo!);var sesion=await Task.Run(()=>cliente.Send(new Request{Action="login",Name=nombre,Password=clave}));try{
   using var acciones=new Form();TransferUi.Setup(acciones,$"Sucursal {sesion.Name}",545,187);var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14)};
   // Errors inside the reception screen are shown on the actions window instead of propagating to
   // Ejecutar.
   if(sesion.CanUseReception)panel.Controls.Add(TransferUi.Action("Recibir mercancía","AbrirRecepcionVinculada",()=>{try{using var pantalla=new RecepcionCompartidaForm(cliente.Send,new RecepcionTerminal(cliente,sesion.UserId,vinculo!.Equipo),sesion.Name);pantalla.ShowDialog(acciones);}catch(Exception ex){MessageBox.Show(acciones,ex.Message,acciones.Text);}},175));
   // ShowDialog blocks until the window closes, so the logout in finally runs afterwards, and any
   // logout failure is ignored.
   acciones.Controls.Add(panel);acciones.ShowDialog(this);
  }finally{try{await Task.Run(()=>cliente.Send(new Request{Action="logout"}));}catch{}}
 }
}
