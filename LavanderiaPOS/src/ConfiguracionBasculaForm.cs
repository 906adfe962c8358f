/*
 * Modal dialog that edits the scale settings of this machine, loaded from and saved to
 * BasculaConfigStore at an optional path. The options panel and test button are usable only while
 * the enable box is checked. Obtener builds a BasculaConfig from the controls; the test button
 * validates it and opens a weighing viewer, while Guardar stores it without calling Validar here.
 * Errors appear in _estado.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
namespace LavanderiaPOS.UI.Forms;
public sealed class ConfiguracionBasculaForm:ModalForm
{
 private readonly CheckBox _habilitada;
 private readonly ComboBox _puerto,_baud,_unidad,_perfil;
 private readonly Panel _opciones;
 private readonly Label _estado;
 public ConfiguracionBasculaForm(string rutaConfiguracion=null):base("Báscula para ropa",550,560)
 {
  var config=BasculaConfigStore.Cargar(rutaConfiguracion);
  Body.AutoScroll=true;
  Body.Controls.Add(_habilitada=new CheckBox{Text="Habilitar báscula en este equipo",Location=new Point(20,12),AutoSize=true,Checked=config.Habilitada,Font=Theme.Fuente(11,FontStyle.Bold)});
  Body.Controls.Add(new Label{Text="Al desactivarla se oculta el pesaje en Recibir. La captura manual sigue disponible. Cada caja configura su propia báscula.",Location=new Point(20,48),Size=new Size(500,58)});
  // Must be created before the Campo calls, which add their controls to this panel.
  _opciones=new Panel{Location=new Point(20,115),Size=new Size(500,220),Enabled=config.Habilitada};
  // Editable, so a port missing from the detected list can still be typed in.
  _puerto=Campo("Puerto COM",0,BasculaSerial.ListarPuertos());_puerto.DropDownStyle=ComboBoxStyle.DropDown;_puerto.Text=config.Puerto;
  // If config.Baud is not in the list, nothing is selected, and Obtener later parses an empty text
  // as 0.
  _baud=Campo("Velocidad",53,new[]{"1200","2400","4800","9600","19200","38400","57600","115200"});_baud.SelectedItem=config.Baud.ToString();
  _unidad=Campo("Unidad enviada",106,new[]{"kg","g","lb"});_unidad.SelectedItem=config.Unidad;
  // "rhino-bar8rs" maps to index 1; any other stored profile falls back to ASCII continuo.
  _perfil=Campo("Perfil",159,new[]{"ASCII continuo","RHINO BAR-8RS (petición P)"});_perfil.SelectedIndex=config.Perfil=="rhino-bar8rs"?1:0;
  Body.Controls.Add(_opciones);
  var probar=new Button{Text="Probar lectura",Location=new Point(20,341),Size=new Size(160,34),Enabled=config.Habilitada};
  Body.Controls.Add(probar);
  _estado=new Label{Text=config.ErrorCarga??"Conecta una báscula USB/serie con puerto COM. Usa el perfil, velocidad y unidad que indique su manual.",Location=new Point(20,387),Size=new Size(500,50)};
  Body.Controls.Add(_estado);
  _habilitada.CheckedChanged+=(_,_)=>_opciones.Enabled=probar.Enabled=_habilitada.Checked;
  // Validar runs before the viewer opens, so a bad config only updates the status text.
  probar.Click+=(_,_)=>{try{var c=Obtener();c.Validar();using var visor=new PesajeRopaForm(c,0m,null);visor.ShowDialog(this);}catch(Exception e){_estado.Text=e.Message;}};
  BtnAceptar.Text="Guardar";BtnAceptar.Click+=(_,_)=>{try{BasculaConfigStore.Guardar(Obtener(),rutaConfiguracion);DialogResult=DialogResult.OK;Close();}catch(Exception e){_estado.Text="No se guardó: "+e.Message;}};
  CancelButton=BtnCancelar;
 }
 /// <summary>
 /// Adds a label and a combo at vertical offset y inside _opciones; the combos are spaced 53 pixels
 /// apart.
 /// </summary>
 private ComboBox Campo(string nombre,int y,string[] valores)
 {
  _opciones.Controls.Add(new Label{Text=nombre,Location=new Point(0,y+5),Size=new Size(150,25)});
  var c=new ComboBox{Location=new Point(160,y),Width=325,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=nombre};c.Items.AddRange(valores);
  _opciones.Controls.Add(c);return c;
 }
 private BasculaConfig Obtener()
 {
  // The parse result is ignored, so an empty or non-numeric speed yields 0, while "9600" yields
  // 9600.
  int.TryParse(_baud.Text,out int velocidad);
  // The profile is stored as the identifier "rhino-bar8rs" or "continuo", not as the visible
  // label.
  return new BasculaConfig{Habilitada=_habilitada.Checked,Puerto=_puerto.Text.Trim(),Baud=velocidad,Unidad=_unidad.Text,Perfil=_perfil.SelectedIndex==1?"rhino-bar8rs":"continuo"};
 }
}
