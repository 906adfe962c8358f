/*
 * Checkout dialog for an order. The user picks a sale type and a payment type, types a discount
 * and the amount received, and the totals are recalculated on every change. The selected indexes
 * _tipoVenta and _tipoPago are shared by the toggle handlers, PintarSeleccion, Recalcular and
 * Cobrar. Cobrar checks permissions and chooses the MetodoPago. It then saves the order through
 * OrdenSrv.CrearOrden and tries to print a receipt.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
namespace LavanderiaPOS.UI.Forms
{
 public class CobroForm:ModalForm
 {
  private readonly AppServices _app;
  private readonly Orden _orden;
  /// <summary>
  /// Sale type: 0 is Contado, 1 is Crédito, 2 is Cortesía, matching the three toggle buttons.
  /// </summary>
  private int _tipoVenta;
  /// <summary>
  /// Payment type: 0 is Efectivo, 1 is Tarjeta. It stays at its last value while Cortesía disables
  /// the payment buttons.
  /// </summary>
  private int _tipoPago;
  /// <summary>
  /// Set while the order is being saved, so a second click on Cobrar does nothing.
  /// </summary>
  private bool _procesando;
  private FlatActionButton _bvContado;
  private FlatActionButton _bvCredito;
  private FlatActionButton _bvCortesia;
  private FlatActionButton _bpEfectivo;
  private FlatActionButton _bpTarjeta;
  private TextBox _txtDescuento;
  private TextBox _txtRecibido;
  private Label _lblSubtotal;
  private Label _lblTotal;
  private Label _lblCambio;
  private Label _lblSaldo;
  /// <summary>
  /// The body must be built before PintarSeleccion, ActualizarPagoHabilitado and Recalcular,
  /// because they use its buttons, text boxes and labels.
  /// </summary>
  public CobroForm(AppServices app,Orden orden):base("Cobrar cuenta",560,640)
  {
   _app=app;
   _orden=orden;
   ConstruirCuerpo();
   BtnAceptar.Text="Cobrar";
   BtnAceptar.Click+=(s,e)=>Cobrar();
   PintarSeleccion();
   ActualizarPagoHabilitado();
   Recalcular();
  }
  private void ConstruirCuerpo()
  {
   int mx=16;int y=6;
   Body.Controls.Add(new Label{Text="Cliente: "+_orden.ClienteNombre,Location=new System.Drawing.Point(mx,y),AutoSize=true,Font=Theme.Fuente(11f,FontStyle.Bold)});y+=32;
    Body.Controls.Add(Theme.Etiqueta("Tipo de venta", true, 9.5f).Pos(mx, y)); y += 22;
   _bvContado=Toggle("Contado",mx,y,(s,e)=>SeleccionarVenta(0));
   _bvCredito=Toggle("Crédito",mx+172,y,(s,e)=>SeleccionarVenta(1));
   _bvCortesia=Toggle("Cortesía",mx+344,y,(s,e)=>SeleccionarVenta(2));y+=58;
    Body.Controls.Add(Theme.Etiqueta("Tipo de pago", true, 9.5f).Pos(mx, y)); y += 22;
   _bpEfectivo=Toggle("Efectivo",mx,y,(s,e)=>SeleccionarPago(0));
   _bpTarjeta=Toggle("Tarjeta",mx+172,y,(s,e)=>SeleccionarPago(1));y+=64;
   Body.Controls.Add(Theme.Etiqueta("Descuento ($)",true,10f).Pos(mx,y+6));
   _txtDescuento=Theme.TextBox(140);_txtDescuento.Location=new System.Drawing.Point(mx+150,y);_txtDescuento.Text="0.00";_txtDescuento.TextAlign=HorizontalAlignment.Right;_txtDescuento.Font=Theme.Fuente(11f,FontStyle.Regular);_txtDescuento.TextChanged+=(s,e)=>Recalcular();
   Body.Controls.Add(_txtDescuento);y+=40;
   Body.Controls.Add(Theme.Etiqueta("Pago recibido ($)",true,10f).Pos(mx,y+8));
   _txtRecibido=Theme.TextBox(140);_txtRecibido.Location=new System.Drawing.Point(mx+150,y);_txtRecibido.Text="0.00";_txtRecibido.TextAlign=HorizontalAlignment.Right;_txtRecibido.Font=Theme.Fuente(15f,FontStyle.Bold);_txtRecibido.TextChanged+=(s,e)=>Recalcular();
   Body.Controls.Add(_txtRecibido);y+=52;
   var sep=new Panel{Location=new System.Drawing.Point(mx,y),Size=new System.Drawing.Size(508,1),BackColor=Theme.Borde};Body.Controls.Add(sep);y+=10;
   _lblSubtotal=ResumenLabel("Subtotal: $0.00",mx,y,false);y+=26;
   _lblTotal=ResumenLabel("TOTAL: $0.00",mx,y,true);_lblTotal.ForeColor=Theme.Verde;y+=36;
   _lblCambio=ResumenLabel("Cambio: $0.00",mx,y,false);y+=26;
   _lblSaldo=ResumenLabel("Saldo: $0.00",mx,y,true);_lblSaldo.ForeColor=Theme.Rojo;
   Shown+=(s,e)=>{_txtRecibido.Focus();_txtRecibido.SelectAll();};
  }
    /// <summary>
    /// The colours used for toggles that are not selected.
    /// </summary>
    private static readonly Color GrisBase = Color.FromArgb(176, 190, 197);
   private static readonly Color GrisHover = Color.FromArgb(144, 164, 174);

  private FlatActionButton Toggle(string txt,int x,int y,EventHandler onClick)
  {
   var b=new FlatActionButton{Text=txt,Size=new System.Drawing.Size(160,46),Location=new System.Drawing.Point(x,y)};
   b.SetColores(GrisBase,GrisHover);
   b.Click+=onClick;
   Body.Controls.Add(b);
   return b;
  }
  private void SeleccionarVenta(int t){
   _tipoVenta=t;
   PintarSeleccion();
   ActualizarPagoHabilitado();
   Recalcular();
  }
  private void SeleccionarPago(int t){
   // Clicks on the payment buttons are ignored during Cortesía.
   if(_tipoVenta==2)return;
   _tipoPago=t;
   PintarSeleccion();
   Recalcular();
  }
  private void PintarSeleccion()
  {
   Marcar(_bvContado,_tipoVenta==0,Theme.Primario,Theme.PrimarioOsc);
   Marcar(_bvCredito,_tipoVenta==1,Theme.Primario,Theme.PrimarioOsc);
   Marcar(_bvCortesia,_tipoVenta==2,Theme.Primario,Theme.PrimarioOsc);
   Marcar(_bpEfectivo,_tipoPago==0,Theme.Verde,Theme.VerdeHover);
   Marcar(_bpTarjeta,_tipoPago==1,Theme.Verde,Theme.VerdeHover);
  }
  private void Marcar(FlatActionButton b,bool on,Color baseOn,Color hoverOn)
  {
   if(on)b.SetColores(baseOn,hoverOn);
   else b.SetColores(GrisBase,GrisHover);
  }
  private Label ResumenLabel(string txt,int x,int y,bool bold)
  {
   var l=new Label{Text=txt,Location=new System.Drawing.Point(x,y),AutoSize=true,Font=Theme.Fuente(bold?15f:10.5f,bold?FontStyle.Bold:FontStyle.Regular)};
   Body.Controls.Add(l);
   return l;
  }
  private void ActualizarPagoHabilitado()
  {
   // Cortesía disables the payment buttons and the received-amount box, since nothing is charged.
   bool pagoOk=(_tipoVenta!=2);
   _bpEfectivo.Enabled=pagoOk;
   _bpTarjeta.Enabled=pagoOk;
   _txtRecibido.Enabled=pagoOk;
  }
  /// <summary>
  /// Recalculated from the order lines on every access.
  /// </summary>
  private decimal Subtotal=>_orden.Detalle.Sum(d=>d.Importe);
  private decimal LeerDescuento()
  {
   // Text that cannot be parsed reads as 0. The value is clamped to 0..Subtotal, so with a
   // subtotal of 150, a typed "200" gives a discount of 150.
   decimal v;decimal.TryParse(_txtDescuento.Text.Replace("$","").Trim(),out v);
   if(v<0)v=0;if(v>Subtotal)v=Subtotal;
   return v;
  }
  private decimal LeerRecibido()
  {
   decimal v;decimal.TryParse(_txtRecibido.Text.Replace("$","").Trim(),out v);
   // A negative amount reads as 0; there is no upper limit here.
   return v<0?0:v;
  }
  private void Recalcular()
  {
   decimal sub=Subtotal;
   decimal desc=LeerDescuento();
   decimal total=sub-desc;
   if(total<0)total=0;
   decimal aplicado,cambio,saldo;
   // Cortesía shows every amount as zero, whatever was typed.
   if(_tipoVenta==2){
    aplicado=0;cambio=0;saldo=0;total=0;
   }else{
    decimal recibido=LeerRecibido();
    // With a total of 120 and 200 received in cash: aplicado is 120, cambio is 80, saldo is 0.
    // With card, cambio is 0. With 50 received, saldo is 70.
    aplicado=Math.Min(recibido,total);
    cambio=(_tipoPago==0)?Math.Max(0,recibido-total):0;
    saldo=total-aplicado;
   }
   _lblSubtotal.Text="Subtotal: "+sub.ToString("$0.00");
   _lblTotal.Text="TOTAL: "+total.ToString("$0.00");
   _lblCambio.Text="Cambio: "+cambio.ToString("$0.00");
   _lblSaldo.Text="Saldo: "+saldo.ToString("$0.00");
  }
  private void Cobrar()
  {
   if(_procesando)return;
   decimal descuento=LeerDescuento();
   // The discount permission is required only when a discount is actually applied. A failed check
   // shows its message and stops the sale.
   if(descuento>0){
    try{_app.Sesion.ExigirPermiso("cobro.descuento");}
    catch(Exception ex){MessageBox.Show(ex.Message);return;}
   }
   decimal subtotal=Subtotal;
   decimal total=Math.Max(0,subtotal-descuento);
   MetodoPago metodo;
   decimal recibido;
   if(_tipoVenta==2){
    try{_app.Sesion.ExigirPermiso("cobro.cortesia");}
    catch(Exception ex){MessageBox.Show(ex.Message);return;}
    metodo=MetodoPago.Cortesia;
    // Cortesía stores the whole subtotal as the discount and records nothing received.
    descuento=subtotal;
    recibido=0;
   }else{
    metodo=(_tipoPago==1)?MetodoPago.Tarjeta:MetodoPago.Efectivo;
    // The amount received is capped at the total, so cash change is never recorded as payment.
    recibido=Math.Min(LeerRecibido(),total);
    // When nothing was paid on a non-zero total, Contado asks before falling back to credit, while
    // Crédito switches without asking.
    if(recibido<=0&&total>0){
     if(_tipoVenta==0){
      if(MessageBox.Show("No se registró pago. ¿Dejar la orden a crédito?","Confirmar",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
     }
     metodo=MetodoPago.Credito;
    }
   }
   _orden.Descuento=descuento;
   _procesando=true;
   BtnAceptar.Enabled=false;
   // If CrearOrden throws, the flag and button are restored so the user can retry. Printing errors
   // are swallowed inside ImprimirRecepcion, so they never reach this catch.
   try{
    _app.OrdenSrv.CrearOrden(_orden,recibido,metodo);
    ImprimirRecepcion();
    MessageBox.Show("Orden registrada con folio "+_orden.Folio+"\nSaldo: "+_orden.Saldo.ToString("$0.00"),"Listo",MessageBoxButtons.OK,MessageBoxIcon.Information);
    DialogResult=DialogResult.OK;
    Close();
   }catch(Exception ex){
    _procesando=false;
    BtnAceptar.Enabled=true;
    MessageBox.Show(ex.Message,"No se pudo registrar",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   }
  }
  private void ImprimirRecepcion()
  {
   try
   {
    // Builds the receipt from the ticket, business and policy settings and passes it to
    // EnviarTicketForm. Any exception is ignored, so a failure here leaves the saved order
    // unaffected.
    var ticket=_app.ConfiguracionSrv.ObtenerTicket();var negocio=_app.ConfiguracionSrv.ObtenerNegocio();var politicas=_app.ConfiguracionSrv.Politicas();
    var renderer=new LavanderiaPOS.Services.Tickets.TicketRenderer();
    var ticketDoc=renderer.Recepcion(_orden,negocio,ticket,politicas,false);
    EnviarTicketForm.Procesar(this,_app,ticketDoc,_orden,false);
   }catch{}
  }
 }
}
