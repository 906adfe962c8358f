/*
 * Builds the settings menu as a scrolling column of option cards under two headings, "Negocio y
 * comprobantes" and "Seguridad y equipos", plus a form for editing business data. Each card either
 * opens a modal form made by a factory or runs an action. A card is disabled when its condition
 * fails: the backup service is absent, the machine is a terminal, or the session lacks a
 * permission. Cards are laid out again in one or two columns whenever the panel resizes. The
 * business form checks permission first, loads the stored settings and validates the numeric
 * fields before saving them and writing a log entry.
 */
using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.IO; using System.Linq; using System.Windows.Forms;
using LavanderiaPOS.Core.Models; using LavanderiaPOS.Services; using LavanderiaPOS.UI.Controls;
namespace LavanderiaPOS.UI.Forms {
/// <summary>
/// The scrolling panel is added before the footer, so the footer gets the higher index and is
/// docked to the bottom first; the panel then fills the space left. The "Actualizaciones" card
/// passes a null factory and supplies an action instead. The final ResizeCards call sizes the cards
/// once before the first Resize event.
/// </summary>
public class ConfiguracionForm : AppForm { public ConfiguracionForm(AppServices app) { Text="Configuración"; StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(900,700); MinimumSize=new Size(620,480); BackColor=Theme.Fondo; Font=Theme.Fuente(11f); var p=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20),BackColor=Theme.Fondo}; var title=new Label{Text="Configura tu punto de venta",AutoSize=true,Font=Theme.Fuente(19,FontStyle.Bold),ForeColor=Theme.PrimarioOsc,Margin=new Padding(0,0,0,8)}; p.Controls.Add(title); p.Controls.Add(new Label{Text="Elige una opción. Al terminar, volverás a este menú.",AutoSize=true,Margin=new Padding(0,0,0,18)}); var negocio=Grupo(p,"Negocio y comprobantes"); Opcion(negocio,"config","Datos del negocio","Nombre, dirección y logo del negocio.",()=>new ConfiguracionNegocioForm(app)); Opcion(negocio,"dinero","Tickets e impresión","Ajusta el formato de tus comprobantes.",()=>new ConfiguracionTicketForm(app)); Opcion(negocio,"entregar","Envío por WhatsApp","Configura el envío de tickets a tus clientes.",()=>new ConfiguracionWhatsAppForm(app)); Opcion(negocio,"seguridad","Licencia y activación","Consulta o activa la licencia del sistema.",()=>new ActivacionForm(new LavanderiaPOS.Services.Licensing.LicenseService(),false)); var area=Grupo(p,"Seguridad y equipos"); Opcion(area,"inventario","Báscula para ropa","Activa o desactiva el pesaje por kilo en este equipo.",()=>new ConfiguracionBasculaForm(null)); Opcion(area,"clientes","Usuarios y permisos","Administra accesos, roles y usuarios inactivos.",()=>new UsuariosForm(app)); Opcion(area,"pendientes","Bitácora de acciones","Consulta las acciones registradas en el sistema.",()=>new BitacoraForm(app)); Opcion(area,"inventario","Respaldos",app.BackupSrv!=null?"Guarda o recupera una copia de tus datos.":"Disponible en el equipo que guarda la base de datos.",()=>new RespaldoForm(app),app.BackupSrv!=null); Opcion(area,"config","Multicaja y red local","Configura la conexión entre tus equipos.",()=>new MulticajaConfigForm(app)); Opcion(area,"seguridad","Cuenta y nube","Un correo para recuperación, informes y nube. Puedes omitir servicios.",()=>new AccountCloudForm(app,null,null),!app.EsTerminal && app.Sesion.TienePermiso("config.cambiar")); Opcion(area,"config","Mis sucursales","Consulta conexiones, respaldos confirmados y pendientes.",()=>new LavanderiaPOS.UI.Transfers.MisSucursalesForm(new LavanderiaPOS.UI.Transfers.TransferWorkspaceAdapter(app),owner=>{using(var cuenta=new AccountServicesForm(app,app.CuentaCompartida,false))cuenta.ShowDialog(owner);},false,true),!app.EsTerminal && app.Sesion.TienePermiso("traspasos.ver")); Opcion(area,"inventario","Nube y sucursales","Cuenta compartida por correo, copias y sucursal de este equipo.",()=>new RespaldoForm(app),!app.EsTerminal && app.Sesion.TienePermiso("config.cambiar")); Opcion(area,"maquila","Traspasos entre sucursales","Envía productos e insumos de inventario y confirma su recepción.",()=>new TraspasosSucursalForm(app),!app.EsTerminal && app.Sesion.TienePermiso("traspasos.ver")); Opcion(area,"inventario","Inventario de sucursales","Consulta existencias de las sucursales asociadas a la cuenta del dueño.",()=>new ConsultaInventarioSucursalesForm(app),!app.EsTerminal && app.Sesion.TienePermiso("config.cambiar") && app.Sesion.TienePermiso("inventario.modificar")); Opcion(area,"reportes","Informes por correo","Recibe el resumen de cobros, gastos y utilidad estimada de tu sucursal.",()=>new AccountCloudForm(app,null,"informes"),!app.EsTerminal && app.Sesion.TienePermiso("config.cambiar") && app.Sesion.TienePermiso("reportes.ver") && app.Sesion.TienePermiso("reportes.utilidad")); Opcion(area,"actualizar","Actualizaciones","Busca mejoras e instala cuando termines tus operaciones.",null,true,()=>UpdateCoordinator.Show(this,app)); p.Resize+=(s,e)=>ResizeCards(p,negocio,area); var foot=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12)}; var close=new Button{Text="Volver al inicio",AutoSize=true,Height=36,DialogResult=DialogResult.Cancel,Padding=new Padding(10,4,10,4)}; foot.Controls.Add(close); CancelButton=close; Controls.Add(p); Controls.Add(foot); ResizeCards(p,negocio,area); }
/// <summary>
/// The heading label and the card panel are added to the parent in that order, so the heading sits
/// above its cards. AutoSize is switched off so that ResizeCards controls the width. The Layout
/// handler sets the height to the lowest child's bottom plus its bottom margin, so every wrapped
/// row stays visible. A group with no cards gets height 0.
/// </summary>
private static FlowLayoutPanel Grupo(FlowLayoutPanel padre,string titulo){padre.Controls.Add(new Label{Text=titulo,AutoSize=true,Font=Theme.Fuente(13,FontStyle.Bold),ForeColor=Theme.PrimarioOsc,Margin=new Padding(0,8,0,10)});var grupo=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(0,0,0,12)};grupo.AutoSize=false;grupo.Layout+=(s,e)=>{int altura=0;foreach(Control control in grupo.Controls)altura=Math.Max(altura,control.Bottom+control.Margin.Bottom);if(grupo.Height!=altura)grupo.Height=altura;};padre.Controls.Add(grupo);return grupo;}
/// <summary>
/// Width is the client width minus 58, but never below 500. At a client width of 900, width is 842,
/// which is at least 760, so there are two columns of 842/2-12 = 409. At 700, width is 642, giving
/// one column of 630. The 12 subtracted matches each card's right margin.
/// </summary>
private static void ResizeCards(FlowLayoutPanel p,FlowLayoutPanel negocio,FlowLayoutPanel area){var width=Math.Max(500,p.ClientSize.Width-58);foreach(var g in new[]{negocio,area}){g.Width=width;int cols=width>=760?2:1;foreach(Control c in g.Controls)c.Width=width/cols-12;}}
/// <summary>
/// Draws a 60x60 icon bitmap that belongs to the button and is disposed when the button is. On
/// click, a non-null action wins. Otherwise a new form is created from the factory, shown modally
/// with this menu as owner, and disposed when it closes, which returns the user to the menu.
/// </summary>
void Opcion(FlowLayoutPanel grupo,string icono,string titulo,string detalle,Func<Form> abrir,bool disponible=true,Action accion=null){var img=new Bitmap(60,60);using(var g=Graphics.FromImage(img))MenuIconos.Dibujar(g,icono,new RectangleF(2,2,56,56),Theme.Primario);var b=new Button{Text=titulo+"\n"+detalle,Image=img,Height=112,Width=400,TextImageRelation=TextImageRelation.ImageBeforeText,ImageAlign=ContentAlignment.MiddleLeft,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14),Margin=new Padding(0,0,12,12),BackColor=Color.White,ForeColor=Theme.PrimarioOsc,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Enabled=disponible,UseVisualStyleBackColor=false,AccessibleName=titulo,AccessibleDescription=detalle};b.FlatAppearance.BorderColor=Color.FromArgb(210,218,228);b.FlatAppearance.MouseOverBackColor=Color.FromArgb(235,243,252);b.Click+=(s,e)=>{if(accion!=null)accion();else using(var f=abrir())f.ShowDialog(this);};b.Disposed+=(s,e)=>img.Dispose();grupo.Controls.Add(b);}}
/// <summary>
/// The text boxes are assigned in ConstruirCuerpo, so they stay null when the permission check
/// fails.
/// </summary>
public class ConfiguracionNegocioForm : ModalForm { private readonly AppServices _app; private TextBox _nombre,_dir,_tel,_correo,_logo,_comDia,_tol,_comTarjeta;
    public ConfiguracionNegocioForm(AppServices app):base("Configuración del negocio",500,520){_app=app;
        // On a missing permission, the message is shown and the form closes itself once it
        // appears. The return skips building the body and wiring the save button.
        try{_app.Sesion.ExigirPermiso("config.cambiar");}catch(Exception ex){MessageBox.Show(ex.Message);Shown+=(s,e)=>Close();return;}
        ConstruirCuerpo();
        BtnAceptar.Text="Guardar";BtnAceptar.Click+=(s,e)=>Guardar();}

    private void ConstruirCuerpo(){
        // y is a running vertical cursor that Campo and CampoCorto advance by reference.
        var c=_app.ConfiguracionSrv.ObtenerNegocio();int y=6;
        _nombre=Campo("Nombre del negocio",c.Nombre,ref y);
        _dir=Campo("Dirección",c.Direccion,ref y);
        _tel=Campo("Teléfono",c.Telefono,ref y);
        _correo=Campo("Correo",c.Correo,ref y);
        Body.Controls.Add(Theme.Etiqueta("Logotipo",true,9.5f).Pos(16,y));
        // A null logo path is shown as an empty box.
        _logo=Theme.TextBox(330);_logo.Location=new Point(16,y+22);_logo.Text=c.LogoPath??"";
        var btn=new Button{Text="...",Location=new Point(352,y+21),Size=new Size(40,26)};
        // Only the chosen file path is placed in the box. The image itself is not read or copied
        // here.
        btn.Click+=(s,e)=>{var d=new OpenFileDialog{Filter="Imágenes|*.png;*.jpg;*.jpeg;*.bmp"};using(d){if(d.ShowDialog()==DialogResult.OK)_logo.Text=d.FileName;}};
        Body.Controls.Add(_logo);Body.Controls.Add(btn);
        // Skips past the logo label and row. This is the same stacking as Campo, but with a
        // slightly larger gap.
        y+=60;
        // The decimal values are shown with two decimals, for example 5 is shown as "5.00".
        _comDia=CampoCorto("Comisión por estancia / día ($)",c.ComisionEstanciaDia.ToString("0.00"),ref y);
        _tol=CampoCorto("Días de tolerancia",c.DiasTolerancia.ToString(),ref y);
        _comTarjeta=CampoCorto("Comisión por tarjeta (%)",c.ComisionTarjetaPct.ToString("0.00"),ref y);
    }

    /// <summary>
    /// Puts the label at y and a wide box 22 pixels below it, then moves the cursor down 56 for the
    /// next field.
    /// </summary>
    private TextBox Campo(string et,string val,ref int y){
        Body.Controls.Add(Theme.Etiqueta(et,true,9.5f).Pos(16,y));
        var tb=Theme.TextBox(376);tb.Location=new Point(16,y+22);tb.Text=val??"";
        Body.Controls.Add(tb);
        y+=56;
        return tb;
    }

    /// <summary>
    /// Places a narrow right-aligned box at x 260, beside the label instead of below it, so each
    /// row needs only 34 pixels.
    /// </summary>
    private TextBox CampoCorto(string et,string val,ref int y){
        Body.Controls.Add(Theme.Etiqueta(et,true,9.5f).Pos(16,y));
        var tb=Theme.TextBox(120);tb.Location=new Point(260,y-2);tb.Text=val??"";tb.TextAlign=HorizontalAlignment.Right;
        Body.Controls.Add(tb);
        y+=34;
        return tb;
    }

    private void Guardar(){
        // Reloads the stored settings and overwrites only the edited properties, so other stored
        // values are kept as they were.
        var cfg=_app.ConfiguracionSrv.ObtenerNegocio();
        cfg.Nombre=_nombre.Text.Trim();
        cfg.Direccion=_dir.Text.Trim();
        cfg.Telefono=_tel.Text.Trim();
        cfg.Correo=_correo.Text.Trim();
        cfg.LogoPath=_logo.Text.Trim();
        decimal comDia;
        // The checks run in order and stop at the first invalid field, which gets focus, and
        // nothing is saved. The text properties already set on cfg are then discarded.
        if(!LeerDecimal(_comDia,"Comisión por estancia / día",out comDia))return;
        int tol;
        if(!LeerEntero(_tol,"Días de tolerancia",out tol))return;
        decimal comTarjeta;
        if(!LeerDecimal(_comTarjeta,"Comisión por tarjeta (%)",out comTarjeta))return;
        // Negative values are already rejected in LeerDecimal, so this check adds only the upper
        // bound. 100 is allowed, 100.01 is not.
        if(comTarjeta>100m){MessageBox.Show("La comisión por tarjeta no puede ser mayor a 100%.");return;}
        cfg.ComisionEstanciaDia=comDia;
        cfg.DiasTolerancia=tol;
        cfg.ComisionTarjetaPct=comTarjeta;
        // The log entry and the OK result happen only after the save call returns. If it throws,
        // the form stays open.
        _app.ConfiguracionSrv.GuardarNegocio(cfg);
        _app.BitacoraSrv.Registrar("Cambio de configuración del negocio",null,null,null);
        DialogResult=DialogResult.OK;Close();}

    /// <summary>
    /// An empty or blank box counts as 0 and is valid. Text is parsed with the current culture.
    /// "-1" and "abc" both show the warning and return false.
    /// </summary>
    private static bool LeerDecimal(TextBox tb,string campo,out decimal valor){var texto=(tb.Text??"").Trim();if(texto.Length==0){valor=0;return true;}
        if(!decimal.TryParse(texto,out valor)||valor<0){MessageBox.Show("El valor de \""+campo+"\" no es válido. Use un número mayor o igual a cero.","Dato inválido",MessageBoxButtons.OK,MessageBoxIcon.Warning);tb.Focus();tb.SelectAll();return false;}
        return true;}
    /// <summary>
    /// Same rules as LeerDecimal but with whole numbers only, so "2.5" is rejected while "" gives
    /// 0.
    /// </summary>
    private static bool LeerEntero(TextBox tb,string campo,out int valor){var texto=(tb.Text??"").Trim();if(texto.Length==0){valor=0;return true;}
        if(!int.TryParse(texto,out valor)||valor<0){MessageBox.Show("El valor de \""+campo+"\" no es válido. Use un número entero mayor o igual a cero.","Dato inválido",MessageBoxButtons.OK,MessageBoxIcon.Warning);tb.Focus();tb.SelectAll();return false;}
        return true;}
}
}
