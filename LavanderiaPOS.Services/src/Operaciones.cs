/*
 * Services for expenses, inventory of stock-tracked services, and maquila shipments of garments to
 * outside plants. Each changing operation first checks a permission with Sesion.ExigirPermiso,
 * then calls its repository, then writes a bitácora entry. Inventory methods set the sign of each
 * movement themselves: entries, returns and purchases add the absolute quantity, while exits and
 * sales subtract it. The sale and cancellation adjustments skip checks and logging, and they
 * ignore failures line by line so that checkout is never blocked.
 */
namespace LavanderiaPOS.Services;
using System; using System.Collections.Generic; using System.Data; using System.Data.SQLite; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Mail; using System.Security.Cryptography; using System.Text; using System.Threading.Tasks;
using Dapper; using LavanderiaPOS.Core.Enums; using LavanderiaPOS.Core.Models; using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;
/// <summary>
/// Records expenses. Cash expenses made while a drawer is open also become cash-drawer movements.
/// </summary>
public class GastoService { private readonly IGastoRepository _repo; private readonly BitacoraService _bitacora; private readonly AppServices _app; public GastoService(IGastoRepository repo,BitacoraService bitacora,AppServices app){_repo=repo;_bitacora=bitacora;_app=app;} public List<CategoriaGasto> Categorias()=>_repo.Categorias(); public List<Gasto> Listar(DateTime desde,DateTime hasta)=>_repo.Listar(desde,hasta);
  public decimal Total(DateTime desde,DateTime hasta)=>_repo.Total(desde,hasta);
  /// <summary>
  /// Stamps the current user, the current time and the open cash session id (null when none is
  /// open). It only adds a drawer movement, tagged "gasto:"+id, for cash payments with an open
  /// drawer. The log shows the amount with two decimals, so 12.5 appears as "$12.50".
  /// </summary>
  public int Registrar(Gasto g) { _app.Sesion.ExigirPermiso("caja.movimiento"); if(string.IsNullOrWhiteSpace(g.Concepto)) throw new InvalidOperationException("Capture el concepto del gasto."); if(g.Monto<=0) throw new InvalidOperationException("El monto debe ser mayor a cero."); g.UsuarioId=_app.UsuarioActual.Id; g.Fecha=DateTime.Now; g.AperturaCajaId=_app.CajaActual?.Id; var id=_repo.Crear(g); if(g.MetodoPago==MetodoPago.Efectivo&&_app.HayCajaAbierta) _app.CajaSrv.RegistrarMovimiento(TipoMovimientoCaja.Gasto,"Gasto: "+g.Concepto,g.Monto,"gasto:"+id); _bitacora.Registrar("Registro de gasto","gastos",id,g.Concepto+" $"+g.Monto.ToString("0.00")); return id;} }

/// <summary>Inventario de servicios/insumos inventariables: entradas, salidas y existencia mínima.</summary>
public class InventarioService
{
 private readonly IInventarioRepository _repo; private readonly ICatalogoRepository _catalogo;
 private readonly BitacoraService _bitacora; private readonly AppServices _app;
 public InventarioService(IInventarioRepository repo,ICatalogoRepository catalogo,BitacoraService bitacora,AppServices app){_repo=repo;_catalogo=catalogo;_bitacora=bitacora;_app=app;}
 public List<Servicio> Inventariables()=>_repo.Inventariables();
 public List<Servicio> Bajos()=>_repo.Bajos();
 public List<InventarioMovimiento> Movimientos(int? servicioId,DateTime desde,DateTime hasta)=>_repo.Movimientos(servicioId,desde,hasta);
 public decimal Entrada(int servicioId,decimal cantidad,string motivo)
 {
  _app.Sesion.ExigirPermiso("inventario.modificar");
  // Math.Abs means 5 and -5 both add 5. The return value is the new stock reported by the
  // repository.
  var nueva=_repo.AplicarMovimiento(servicioId,"entrada",Math.Abs(cantidad),motivo,null,_app.UsuarioActual?.Id);
  _bitacora.Registrar("Entrada de inventario","servicios",servicioId,motivo); return nueva;
 }
 public decimal Salida(int servicioId,decimal cantidad,string motivo)
 {
  _app.Sesion.ExigirPermiso("inventario.modificar");
  // The quantity is always negated after Math.Abs, so 5 and -5 both subtract 5.
  var nueva=_repo.AplicarMovimiento(servicioId,"salida",-Math.Abs(cantidad),motivo,null,_app.UsuarioActual?.Id);
  _bitacora.Registrar("Salida de inventario","servicios",servicioId,motivo); return nueva;
 }
 public decimal Ajustar(int servicioId,decimal nuevaExistencia,string motivo)
 {
  _app.Sesion.ExigirPermiso("inventario.modificar");
  // Sets the stock to an absolute value instead of applying a difference.
  var nueva=_repo.AjustarExistencia(servicioId,nuevaExistencia,motivo,_app.UsuarioActual?.Id);
  _bitacora.Registrar("Ajuste de inventario","servicios",servicioId,motivo); return nueva;
 }
 /// <summary>Descuenta los servicios inventariables de una orden vendida.</summary>
 public void DescontarPorVenta(Orden orden)
 {
  // Lines with no service, or whose service is missing or not stock-tracked, are skipped. Each
  // line has its own try, so one failure does not stop the rest. No permission check or bitácora
  // entry is made, and the reference is "Folio " plus the order folio.
  foreach(var d in orden.Detalle)
  {
   if(d.ServicioId==null) continue;
   try
   {
    var serv=_catalogo.ObtenerServicio(d.ServicioId.Value);
    if(serv==null||!serv.EsInventariable) continue;
    _repo.AplicarMovimiento(serv.Id,"venta",-Math.Abs(d.Cantidad),"Venta","Folio "+orden.Folio,_app.UsuarioActual?.Id);
   }
   catch{ } // el inventario nunca debe bloquear el cobro
  }
 }
 /// <summary>Devuelve al inventario lo descontado de una orden cancelada.</summary>
 public void DevolverPorCancelacion(Orden orden)
 {
  // Mirrors DescontarPorVenta, adding each line's absolute quantity back as a "devolucion"
  // movement.
  foreach(var d in orden.Detalle)
  {
   if(d.ServicioId==null) continue;
   try
   {
    var serv=_catalogo.ObtenerServicio(d.ServicioId.Value);
    if(serv==null||!serv.EsInventariable) continue;
    _repo.AplicarMovimiento(serv.Id,"devolucion",Math.Abs(d.Cantidad),"Cancelación","Folio "+orden.Folio,_app.UsuarioActual?.Id);
   }
   catch{ }
  }
 }
 /// <summary>Reabastecimiento simple (entrada por compra).</summary>
 public void EntradaPorCompra(int servicioId,decimal cantidad,string referencia)=>_repo.AplicarMovimiento(servicioId,"compra",Math.Abs(cantidad),"Compra",referencia,_app.UsuarioActual?.Id);
}

/// <summary>Maquila (subcontrato a otra planta): prendas en posesión de terceros + lotes de envío.</summary>
public class MaquilaService
{
 private readonly IMaquilaRepository _repo; private readonly BitacoraService _bitacora; private readonly AppServices _app;
 public MaquilaService(IMaquilaRepository repo,BitacoraService bitacora,AppServices app){_repo=repo;_bitacora=bitacora;_app=app;}
 /// <summary>Prendas que aún faltan de enviar a maquila (para armar la relación).</summary>
 public List<PrendaPorEnviar> PorEnviar(string?texto=null)=>_repo.PendientesPorEnviar(texto);
 /// <summary>
 /// With todasLasCategorias false this behaves like the one-argument overload.
 /// </summary>
 public List<PrendaPorEnviar> PorEnviar(string?texto,bool todasLasCategorias)=>todasLasCategorias?_repo.PendientesPorEnviar(texto,true):_repo.PendientesPorEnviar(texto);
 /// <summary>Arma la relación de envío con las prendas elegidas.</summary>
 public EnvioMaquila CrearEnvio(int? destinoId,string? observaciones,List<int> detalleIds)
 {
  _app.Sesion.ExigirPermiso("maquila.enviar");
  // An empty or null selection is rejected before the repository is called.
  if(detalleIds==null||detalleIds.Count==0) throw new InvalidOperationException("Seleccione al menos una prenda para la relación.");
  // The repository returns the saved shipment with its Folio, Renglones and DestinoNombre, which
  // the log uses. For example, folio M-1 with 3 rows to Planta logs "M-1: 3 prenda(s) → Planta".
  var e=_repo.CrearEnvio(new EnvioMaquila{DestinoId=destinoId,Observaciones=observaciones,UsuarioId=_app.UsuarioActual?.Id,Equipo=_app.Equipo,FechaEnvio=DateTime.Now},detalleIds);
  _bitacora.Registrar("Relación de envío a maquila","envios_maquila",e.Id,e.Folio+": "+e.Renglones+" prenda(s)"+(string.IsNullOrEmpty(e.DestinoNombre)?"":" → "+e.DestinoNombre));
  return e;
 }
 public List<EnvioMaquila> Envios(bool soloAbiertos,DateTime? desde=null,DateTime? hasta=null,int limite=300)=>_repo.ListarEnvios(desde,hasta,soloAbiertos,limite);
 public EnvioMaquila? Obtener(int id)=>_repo.ObtenerEnvio(id);
 /// <summary>Confirma el regreso de prendas de una relación (usa las prendas pendientes que se pasen).</summary>
 public int MarcarRegreso(int envioId,List<int> detalleIds)
 {
  _app.Sesion.ExigirPermiso("maquila.regresar");
  var n=_repo.MarcarRegreso(envioId,detalleIds,_app.UsuarioActual?.Id,DateTime.Now);
  // A zero count means nothing that was still pending got marked. The method throws, so no
  // bitácora entry is written.
  if(n==0) throw new InvalidOperationException("No había prendas pendientes de regreso (quizá otra caja ya las marcó). Actualice la relación.");
  _bitacora.Registrar("Regreso de maquila","envios_maquila",envioId,n+" prenda(s) regresaron");
  return n;
 }
 public int RegistrarCantidades(int envioId,List<RegresoMaquilaCantidad> cantidades)
 {
  _app.Sesion.ExigirPermiso("maquila.regresar");
  // Unlike MarcarRegreso, a zero result does not throw here; the count is logged as is.
  var regreso=_repo.RegistrarCantidades(envioId,cantidades,_app.UsuarioActual?.Id,DateTime.Now);
  _bitacora.Registrar("Regreso por cantidad","envios_maquila",envioId,regreso+" renglón(es) recibidos; cantidades en historial de maquila");
  return regreso;
 }
 public List<MovimientoRegresoMaquila> HistorialRegresos(int envioId)=>_repo.HistorialRegresos(envioId);
 /// <summary>Cancela una relación que no tuvo regresos.</summary>
 public void Cancelar(int envioId,string motivo)
 {
  _app.Sesion.ExigirPermiso("maquila.cancelar");
  // A false result from the repository means the shipment already had returns or was already
  // cancelled.
  if(!_repo.CancelarEnvio(envioId)) throw new InvalidOperationException("No se puede cancelar: ya regresaron prendas de esta relación o ya estaba cancelada.");
  _bitacora.Registrar("Cancelación de relación de maquila","envios_maquila",envioId,motivo);
 }
 /// <summary>
 /// Passing a null order id to the repository, as PrendasFueraTodas does, lists garments from every
 /// order.
 /// </summary>
 public List<EnvioMaquilaDetalle> PrendasFuera(int ordenId)=>_repo.PrendasEnMaquila(ordenId);
 /// <summary>Todas las prendas que están en maquila.</summary>
 public List<EnvioMaquilaDetalle> PrendasFueraTodas()=>_repo.PrendasEnMaquila(null);
 public List<DestinoMaquila> Destinos(bool soloActivos=true)=>_repo.ListarDestinos(soloActivos);
 public int GuardarDestino(DestinoMaquila d)
 {
  _app.Sesion.ExigirPermiso("maquila.enviar");
  var id=_repo.GuardarDestino(d);
  // The log text depends on d.Id before saving: a positive id logs "modificado", anything else
  // logs "creado". The id returned by the repository is the one that gets logged.
  _bitacora.Registrar(d.Id>0?"Destino de maquila modificado":"Destino de maquila creado","destinos_maquila",id,d.Nombre);
  return id;
 }
}
