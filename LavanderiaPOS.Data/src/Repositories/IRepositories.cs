/*
 * Declares the data-access contracts, one interface per entity area, each exchanging Core model
 * types and EstatusOrden values instead of SQL. UsuarioRepository below implements
 * IUsuarioRepository and shows how one of these contracts is met. When a method is called through
 * an interface type, C# takes omitted optional arguments from the defaults declared here, not from
 * the implementing class, so changing a default here changes every caller that goes through the
 * interface.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Implemented by UsuarioRepository in this document; its behaviour there is what the notes on
    /// these members describe.
    /// </summary>
    public interface IUsuarioRepository
    {
        /// <summary>
        /// Returns null when no account matches; UsuarioRepository delegates the match to
        /// NombreUsuario.Buscar over the full user list and then attaches the role's permission
        /// keys.
        /// </summary>
        Usuario ObtenerPorUsuario(string nombreUsuario);
        Usuario ObtenerPorId(int id);
        List<Usuario> Listar();
        /// <summary>
        /// In UsuarioRepository the returned int is the new row id from last_insert_rowid, and the
        /// cleaned user name is written back onto u.
        /// </summary>
        int Crear(Usuario u);
        /// <summary>
        /// In UsuarioRepository this changes only hash and salt; any difference in name, user name,
        /// role or active flag is rejected, so other edits must go through ActualizarAdministrado.
        /// </summary>
        void Actualizar(Usuario u);
        /// <summary>
        /// actorId is the account making the change; cambiarPassword false keeps the stored hash
        /// and salt, and cambiarEstado false, the default, keeps the stored active flag whatever
        /// u.Activo holds.
        /// </summary>
        void ActualizarAdministrado(Usuario u, int actorId, bool cambiarPassword, bool cambiarEstado = false);
        /// <summary>
        /// UsuarioRepository counts every row, inactive accounts included.
        /// </summary>
        bool ExisteAlgunUsuario();
        List<Rol> ListarRoles();
        /// <summary>
        /// Returns permission keys as plain strings; UsuarioRepository returns an empty list for a
        /// role with no links.
        /// </summary>
        List<string> PermisosDeRol(int rolId);
    }

    public interface IBitacoraRepository
    {
        void Registrar(Bitacora b);
        /// <summary>
        /// limite defaults to 500 when the caller omits it through this interface.
        /// </summary>
        List<Bitacora> Listar(DateTime desde, DateTime hasta, int limite = 500);
    }

    public interface ICajaRepository
    {
        CajaApertura AperturaAbierta(string equipo);
        CajaApertura ObtenerApertura(int id);
        int Abrir(CajaApertura apertura);
        void RegistrarMovimiento(CajaMovimiento mov);
        List<CajaMovimiento> ListarMovimientos(int aperturaId);
        CajaCorte CalcularArqueo(int aperturaId);
        int GuardarCorteYCerrar(CajaCorte corte);
        CajaCorte ObtenerCorte(int aperturaId);
    }

    public interface ICatalogoRepository
    {
        List<Categoria> ListarCategorias(bool soloActivas = true);
        /// <summary>
        /// categoriaId is nullable and soloActivos defaults to true, so a call with no arguments
        /// passes null and true.
        /// </summary>
        List<Servicio> ListarServicios(int? categoriaId = null, bool soloActivos = true);
        Servicio ObtenerServicio(int id);
        int CrearServicio(Servicio s);
        void ActualizarServicio(Servicio s);
        Categoria ObtenerCategoria(int id);
        int CrearCategoria(Categoria c);
        void ActualizarCategoria(Categoria c);
        Servicio ObtenerPorCodigoBarras(string codigo);
        bool CodigoBarrasExiste(string codigo, int excluirId);
    }

    public interface IClienteRepository
    {
        Cliente ObtenerPorId(int id);
        List<Cliente> Buscar(string texto, int limite = 50);
        int Crear(Cliente c);
        void Actualizar(Cliente c);
        decimal SaldoCliente(int clienteId);
    }

    public interface ICobroRepository
    {
        int RegistrarPago(Pago pago);
        int RegistrarAbono(Abono abono);
        int RegistrarCortesia(Cortesia cortesia);
        void UpsertCuentaPorCobrar(int ordenId, int clienteId, decimal saldo);
        List<Pago> PagosDeOrden(int ordenId);
        List<Abono> AbonosDeOrden(int ordenId);
        List<CuentaPorCobrar> CuentasPendientes(int? clienteId = null);
    }

    public interface ICompraRepository
    {
        int Crear(Compra compra);
        List<Compra> Listar(DateTime desde, DateTime hasta);
        Compra ObtenerConDetalle(int id);
    }

    public interface IConfiguracionRepository
    {
        ConfiguracionNegocio ObtenerNegocio();
        void GuardarNegocio(ConfiguracionNegocio c);
        ConfiguracionTicket ObtenerTicket();
        void GuardarTicket(ConfiguracionTicket c);
        List<PoliticaServicio> ListarPoliticas(bool soloActivas = true);
        ConfiguracionRespaldo ObtenerRespaldo();
        void GuardarRespaldo(ConfiguracionRespaldo c);
        string LeerEstado(string clave);
        void GuardarEstado(string clave, string valor);
    }

    public interface IGastoRepository
    {
        int Crear(Gasto g);
        List<Gasto> Listar(DateTime desde, DateTime hasta);
        List<CategoriaGasto> Categorias();
        decimal Total(DateTime desde, DateTime hasta);
    }

    public interface IInventarioRepository
    {
        /// <summary>
        /// AplicarMovimiento and AjustarExistencia both accept a null usuarioId and both return a
        /// decimal.
        /// </summary>
        decimal AplicarMovimiento(int servicioId, string tipo, decimal delta, string motivo,
            string referencia, int? usuarioId);
        decimal AjustarExistencia(int servicioId, decimal nuevaExistencia, string motivo, int? usuarioId);
        List<Servicio> Inventariables();
        List<Servicio> Bajos();
        List<InventarioMovimiento> Movimientos(int? servicioId, DateTime desde, DateTime hasta);
    }

    public interface IMaquilaRepository
    {
        /// <summary>
        /// Overloaded: this form takes only the search text, and the last member of the interface
        /// adds the todasLasCategorias flag.
        /// </summary>
        List<PrendaPorEnviar> PendientesPorEnviar(string texto);

        EnvioMaquila CrearEnvio(EnvioMaquila envio, List<int> ordenDetalleIds);

        /// <summary>
        /// desde and hasta are nullable, so either bound can be passed as null; limite defaults to
        /// 300.
        /// </summary>
        List<EnvioMaquila> ListarEnvios(DateTime? desde, DateTime? hasta, bool soloAbiertos,
            int limite = 300);

        EnvioMaquila ObtenerEnvio(int id);

        int MarcarRegreso(int envioId, List<int> detalleIds, int? usuarioId, DateTime fecha);
        int RegistrarCantidades(int envioId, List<RegresoMaquilaCantidad> cantidades,
            int? usuarioId, DateTime fecha);
        List<MovimientoRegresoMaquila> HistorialRegresos(int envioId);
        bool CancelarEnvio(int envioId);

        List<EnvioMaquilaDetalle> PrendasEnMaquila(int? ordenId);
        List<DestinoMaquila> ListarDestinos(bool soloActivos = true);
        int GuardarDestino(DestinoMaquila d);
        List<PrendaPorEnviar> PendientesPorEnviar(string texto, bool todasLasCategorias);
    }

    public interface IOrdenRepository
    {
        int Crear(Orden orden);
        Orden ObtenerPorId(int id);
        Orden ObtenerPorFolio(string folio);
        /// <summary>
        /// Every filter is nullable or a plain string, and limite defaults to 200 when omitted
        /// through this interface.
        /// </summary>
        List<Orden> Listar(EstatusOrden? estatus, bool? entregada, DateTime? desde, DateTime? hasta, string texto, int limite = 200);
        List<Orden> PendientesEntregaOCobro(int limite = 500);
        string SiguienteFolio();
        /// <summary>
        /// Both status methods receive the expected previous status with the new one;
        /// CambiarEstatus returns nothing, while CambiarEstatusCondicional reports its outcome as a
        /// bool.
        /// </summary>
        void CambiarEstatus(int ordenId, EstatusOrden anterior, EstatusOrden nuevo, int usuarioId);
        bool CambiarEstatusCondicional(int ordenId, EstatusOrden anterior, EstatusOrden nuevo, int usuarioId);
        MontosOrden ObtenerMontos(int ordenId);
        /// <summary>
        /// AplicarAbonoAtomico and AplicarCortesiaAtomica return an AbonoResultado, while
        /// AplicarComisionAtomica returns a MontosOrden.
        /// </summary>
        AbonoResultado AplicarAbonoAtomico(int ordenId, decimal monto);
        AbonoResultado AplicarCortesiaAtomica(int ordenId, decimal monto);
        MontosOrden AplicarComisionAtomica(int ordenId, decimal comision);
        void LiquidarSaldo(int ordenId);
        bool MarcarEntregadaCondicional(int ordenId, int usuarioId, DateTime fecha);
        List<HistorialEstatus> Historial(int ordenId);
        List<Orden> PorCliente(int clienteId, int limite = 100);
    }

    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos = true);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor p);
        void Actualizar(Proveedor p);
    }

    public interface IReporteRepository
    {
        /// <summary>
        /// Every report shares one signature, a d..h DateTime pair in and a ReporteResultado out,
        /// so any of them fits a Func&lt;DateTime, DateTime, ReporteResultado&gt; and can be picked
        /// from a table by the caller.
        /// </summary>
        ReporteResultado ResumenGanancias(DateTime d, DateTime h);
        ReporteResultado VentasPorDia(DateTime d, DateTime h);
        ReporteResultado VentasPorUsuario(DateTime d, DateTime h);
        ReporteResultado VentasPorMetodo(DateTime d, DateTime h);
        ReporteResultado ServiciosMasVendidos(DateTime d, DateTime h);
        ReporteResultado ClientesFrecuentes(DateTime d, DateTime h);
        ReporteResultado CuentasPorCobrar(DateTime d, DateTime h);
        ReporteResultado OrdenesPendientes(DateTime d, DateTime h);
        ReporteResultado OrdenesEntregadas(DateTime d, DateTime h);
        ReporteResultado Gastos(DateTime d, DateTime h);
        ReporteResultado InventarioBajo(DateTime d, DateTime h);
        ReporteResultado MovimientosInventario(DateTime d, DateTime h);
        ReporteResultado CortesDeCaja(DateTime d, DateTime h);
        ReporteResultado Descuentos(DateTime d, DateTime h);
        ReporteResultado Cortesias(DateTime d, DateTime h);
        ReporteResultado ComisionesEstancia(DateTime d, DateTime h);
        ReporteResultado UtilidadEstimada(DateTime d, DateTime h);
        ReporteResultado EnviosMaquila(DateTime d, DateTime h);
        ReporteResultado PrendasEnMaquila(DateTime d, DateTime h);
    }
}
