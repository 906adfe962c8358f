/*
 * Manages one shared receipt per supplier invoice, keyed by supplier and an uppercased folio,
 * which several registers can edit until one confirms it as a purchase. Every write runs inside
 * Escribir, which records the result under the register's operation key and replays it on a
 * repeated request. Reads go through Leer, which loads the header and its lines within the
 * caller's transaction. Edits and confirmation carry the revision the caller last saw and fail if
 * another write has since bumped it. Confirmar turns the lines into a purchase, moves inventory,
 * may book a cash outflow, and stores the purchase id on the receipt.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
/// <summary>
/// Recepción de inventario y confirmación de su factura.
/// </summary>
public sealed class RecepcionCompartidaRepository : BaseRepository
{
    /// <summary>
    /// Ends with a space so callers can append a WHERE clause directly; the join drops receipts
    /// whose supplier row is missing.
    /// </summary>
    private const string Cabecera = @"SELECT r.id,r.proveedor_id AS ProveedorId,p.nombre AS Proveedor,
            r.folio,r.revision,r.compra_id AS CompraId FROM recepciones_compartidas r
            JOIN proveedores p ON p.id=r.proveedor_id ";
    /// <summary>
    /// Disponibilidad is true only when the article is both active and inventoriable, so a line
    /// whose article was later deactivated still loads but blocks confirmation; the trailing space
    /// lets Leer append ORDER BY.
    /// </summary>
    private const string Partidas = @"SELECT s.id AS ServicioId,s.nombre,s.unidad,
            (s.activo AND s.es_inventariable) AS Disponibilidad,p.cantidad,p.costo_unitario AS CostoUnitario
            FROM recepciones_partidas p JOIN servicios s ON s.id=p.servicio_id WHERE p.recepcion_id=@id ";
    /// <summary>
    /// Counts distinct articles per receipt and is checked only when a new line is inserted, not
    /// when quantities grow.
    /// </summary>
    private const int MaxPartidas = 300;

    public RecepcionCompartidaRepository(SqliteConnectionFactory factory):base(factory){}

    public List<RecepcionCompartida> Pendientes()
    {
        // Only unconfirmed receipts (no compra_id), newest first, capped at 60 rows.
        using(var conn=Open())return conn.Query<RecepcionCompartida>(Cabecera+"WHERE r.compra_id IS NULL ORDER BY r.id DESC LIMIT 60").AsList();
    }

    public RecepcionCompartida Abrir(int proveedor,string folio)
    {
        // Trimming happens before validation, so a folio of only spaces becomes empty and is
        // rejected; a null folio stays null and is rejected too.
        folio=folio?.Trim();
        if(proveedor<=0||string.IsNullOrEmpty(folio)||folio.Length>100||folio.Any(char.IsControl))
            throw new ArgumentException("Selecciona un proveedor e indica el folio de la factura.");
        // The folio is stored as typed, but lookup uses the uppercase form, so "ab-12" and "AB-12"
        // for the same supplier open the same receipt.
        var p=new{proveedor,folio,normalizado=folio.ToUpperInvariant()};
        using(var conn=Open()){using(var tx=conn.BeginTransaction()){
            // Lookup and insert share one transaction; an existing receipt is returned even if
            // already confirmed or if its supplier was since deactivated, because the active check
            // applies only on creation.
            int? id=conn.ExecuteScalar<int?>("SELECT id FROM recepciones_compartidas WHERE proveedor_id=@proveedor AND folio_normalizado=@normalizado",p,tx);
            if(id==null)
            {
                if(conn.ExecuteScalar<int>("SELECT count(*) FROM proveedores WHERE id=@proveedor AND activo=1",p,tx)!=1)throw new ArgumentException("Selecciona un proveedor activo.");
                id=conn.ExecuteScalar<int>("INSERT INTO recepciones_compartidas(proveedor_id,folio,folio_normalizado)\n                        VALUES(@proveedor,@folio,@normalizado); SELECT last_insert_rowid();",p,tx);
            }
            var doc=Leer(conn,tx,id.Value);tx.Commit();return doc;
        }}
    }

    public RecepcionCompartida Obtener(int id)
    {
        // Read-only; the transaction is never committed, and disposing it simply ends it.
        using(var conn=Open())using(var tx=conn.BeginTransaction(IsolationLevel.ReadCommitted))
            return Leer(conn,tx,id);
    }

    /// <summary>Looks up an active inventory article by its barcode and adds it to the invoice.</summary>
    public int Escanear(int id,string codigo,OperacionRecepcion operacion)
    {
        // Same trimming and length rules as the folio in Abrir.
        codigo=codigo?.Trim();
        if(string.IsNullOrEmpty(codigo)||codigo.Length>100||codigo.Any(char.IsControl))
            throw new ArgumentException("Escanea el código de un artículo inventariable.");
        return Escribir(operacion,(conn,tx)=>
        {
            // LIMIT 2 is enough to tell none, exactly one and several matches apart; the barcode
            // comparison ignores case.
            var ids=conn.Query<int>("SELECT id FROM servicios WHERE activo=1 AND es_inventariable=1\n                    AND codigo_barras=@codigo COLLATE NOCASE LIMIT 2",new{codigo},tx).AsList();
            if(ids.Count!=1)throw new ArgumentException(ids.Count==0?"Código sin artículo inventariable activo.":"Hay varios artículos con ese código. Selecciónalo en el catálogo.");
            // Passing true marks this as a scan, which adds one unit for articles counted by the
            // piece.
            return AgregarPartida(conn,tx,id,ids[0],true);
        });
    }

    /// <summary>
    /// Adds the article as a new line with quantity zero, or leaves an existing line untouched.
    /// </summary>
    public int Agregar(int id,int servicio,OperacionRecepcion operacion)
        => Escribir(operacion,(conn,tx)=>AgregarPartida(conn,tx,id,servicio,false));

    /// <summary>Creates a missing inventory article and adds it to the invoice in one operation.</summary>
    public int CrearArticulo(int id,Servicio articulo,OperacionRecepcion operacion)
    {
        return Escribir(operacion,(conn,tx)=>
        {
            // Because the whole lambda runs in Escribir's transaction, any failure here or below
            // rolls back the new article as well.
            ValidarAbierta(Leer(conn,tx,id));
            if(conn.ExecuteScalar<int>("SELECT count(*) FROM categorias WHERE id=@CategoriaId AND activo=1",articulo,tx)!=1)
                throw new ArgumentException("Selecciona una categoría activa.");
            // Barcode uniqueness is checked against every article, inactive ones included,
            // ignoring case.
            if(conn.ExecuteScalar<int>("SELECT count(*) FROM servicios WHERE codigo_barras=@CodigoBarras COLLATE NOCASE",articulo,tx)>0)
                throw new ArgumentException("El código ya está en el catálogo.");
            // New articles start inventoriable and active with zero stock; stock only rises when
            // the receipt is confirmed.
            int servicio=conn.ExecuteScalar<int>(@"INSERT INTO servicios
                    (categoria_id,nombre,precio,unidad,codigo_barras,es_inventariable,stock,activo)
                    VALUES (@CategoriaId,@Nombre,@Precio,@Unidad,@CodigoBarras,1,0,1); SELECT last_insert_rowid();",articulo,tx);
            return AgregarPartida(conn,tx,id,servicio,false);
        });
    }

    static int AgregarPartida(SQLiteConnection conn,SQLiteTransaction tx,int id,int servicio,bool escaneo)
    {
        var doc=Leer(conn,tx,id);ValidarAbierta(doc);
        // The default cost is the unit cost on the article's most recent purchase detail row, or 0
        // if it was never bought.
        var existente=conn.QuerySingleOrDefault<PartidaRecepcion>(@"SELECT unidad, (es_inventariable AND activo) AS Disponibilidad,
                COALESCE((SELECT costo_unitario FROM compra_detalle WHERE servicio_id=@servicio ORDER BY id DESC LIMIT 1),0) AS CostoUnitario
                FROM servicios WHERE id=@servicio",new{servicio},tx);
        // Also covers a nonexistent article id, since the query then returns null.
        if(existente?.Disponibilidad!=true)throw new ArgumentException("Selecciona un artículo inventariable activo.");
        var partida=doc.Partidas.FirstOrDefault(x=>x.ServicioId==servicio);
        // Example: scanning an article whose unit is "pieza" adds 1; a scan of any other unit, or
        // a catalog pick, adds 0 and leaves the quantity to be typed in.
        decimal incremento=escaneo&&existente.Unidad=="pieza"?1m:0m;
        if(partida==null)
        {
            // Hitting the limit throws before any insert, so the receipt is unchanged.
            if(doc.Partidas.Count>=MaxPartidas)throw new InvalidOperationException("La factura admite hasta 300 partidas.");
            conn.Execute("INSERT INTO recepciones_partidas(recepcion_id,servicio_id,cantidad,costo_unitario)\n                    VALUES(@id,@servicio,@incremento,@CostoUnitario)",new{id,servicio,incremento,existente.CostoUnitario},tx);
        }else
        {
            // Picking an article already on the receipt with a zero increment returns early
            // without bumping the revision.
            if(incremento==0)return servicio;
            var nueva=partida.Cantidad+incremento;
            // Repeated scans still respect the quantity ceiling enforced by ValidarPartida.
            ValidarPartida(nueva,partida.CostoUnitario,partida.Unidad);
            conn.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad WHERE recepcion_id=@id AND servicio_id=@servicio",new{id,servicio,cantidad=nueva},tx);
        }
        SubirRevision(conn,tx,id);return servicio;
    }

    public int Editar(int id,int revision,int servicio,decimal cantidad,decimal costo,bool quitar,OperacionRecepcion operacion)
        => Escribir(operacion,(conn,tx)=>
    {
        // Unlike adding, editing requires the caller's revision, so a stale screen cannot
        // overwrite another register's change.
        var doc=Leer(conn,tx,id);ValidarAbierta(doc,revision);
        var partida=doc.Partidas.FirstOrDefault(x=>x.ServicioId==servicio)??throw new ArgumentException("La partida ya fue retirada.");
        // Removal ignores the cantidad and costo arguments.
        if(quitar)conn.Execute("DELETE FROM recepciones_partidas WHERE recepcion_id=@id AND servicio_id=@servicio",new{id,servicio},tx);
        else
        {
            ValidarPartida(cantidad,costo,partida.Unidad);
            conn.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad,costo_unitario=@costo\n                        WHERE recepcion_id=@id AND servicio_id=@servicio",new{id,servicio,cantidad,costo},tx);
        }
        SubirRevision(conn,tx,id);return servicio;
    });

    public int Confirmar(int id,int revision,MetodoPago pago,string equipoCaja,OperacionRecepcion operacion)
        => Escribir(operacion,(conn,tx)=>
    {
        var doc=Leer(conn,tx,id);
        // A receipt already confirmed returns its purchase id before the revision check, so a late
        // retry from any register gets the existing purchase instead of an error.
        if(doc.CompraId is int registrada)return registrada;
        ValidarAbierta(doc,revision);
        // Lines with zero quantity, such as unfilled catalog picks, or deactivated articles block
        // confirmation.
        if(doc.Partidas.Count==0||doc.Partidas.Any(x=>x.Cantidad<=0||!x.Disponibilidad))throw new ArgumentException("Completa las cantidades de los artículos activos.");
        if(pago!=MetodoPago.Efectivo&&pago!=MetodoPago.Tarjeta&&pago!=MetodoPago.Transferencia)throw new ArgumentException("Selecciona la forma de pago de la factura.");
        // Uses the latest open cash session of this register and user; when none exists the
        // purchase is still recorded, just without a session.
        int? apertura=conn.ExecuteScalar<int?>(@"SELECT id FROM caja_aperturas
                    WHERE abierta=1 AND equipo=@equipoCaja AND usuario_id=@UsuarioId ORDER BY id DESC LIMIT 1",new{equipoCaja,operacion.UsuarioId},tx);
        var compra=new Compra
        {
            UsuarioId=operacion.UsuarioId,Fecha=DateTime.Now,ProveedorId=doc.ProveedorId,MetodoPago=pago,
            AperturaCajaId=apertura,Observaciones="Factura "+doc.Folio,Total=doc.Partidas.Sum(x=>x.Importe),
            Detalle=doc.Partidas.Select(x=>new CompraDetalle{ServicioId=x.ServicioId,Descripcion=x.Nombre,Cantidad=x.Cantidad,CostoUnitario=x.CostoUnitario,Importe=x.Importe}).ToList()
        };
        // Purchase creation, inventory movements, cash outflow and linking all share the same
        // transaction, so a failure at any step leaves none of them applied.
        int compraId=CompraRepository.Crear(conn,tx,compra);
        foreach(var d in compra.Detalle)InventarioRepository.AplicarMovimiento(conn,tx,d.ServicioId.Value,"compra",d.Cantidad,"Compra","Compra #"+compraId,operacion.UsuarioId);
        // A cash outflow is booked only for cash payments with an open session; card and transfer
        // purchases never touch the drawer.
        if(compra.MetodoPago==MetodoPago.Efectivo&&apertura.HasValue)
            conn.Execute(@"INSERT INTO caja_movimientos(apertura_id,usuario_id,tipo,concepto,monto,referencia,fecha)
                        VALUES(@apertura,@UsuarioId,'egreso','Compra de insumos',@Total,@referencia,@fecha)",new{apertura,compra.UsuarioId,compra.Total,referencia="compra:"+compraId,fecha=ToDb(compra.Fecha)},tx);
        // Bumping the revision together with setting compra_id makes any editor holding the old
        // revision fail.
        conn.Execute("UPDATE recepciones_compartidas SET compra_id=@compraId,revision=revision+1 WHERE id=@id",new{id,compraId},tx);
        conn.Execute(@"INSERT INTO bitacora(usuario_id,accion,entidad,entidad_id,motivo,fecha)
                    VALUES (@UsuarioId,'Registro de compra','compras',@compraId,@Observaciones,@fecha)",new{compra.UsuarioId,compraId,compra.Observaciones,fecha=ToDb(compra.Fecha)},tx);
        return compraId;
    });

    /// <summary>
    /// Keyed by register (Equipo) and operation id; a replay with the same user, action and content
    /// returns the stored result without running accion again.
    /// </summary>
    int Escribir(OperacionRecepcion op,Func<SQLiteConnection,SQLiteTransaction,int> accion)
    {
        using(var conn=Open())using(var tx=conn.BeginTransaction())
        {
            var previo=conn.QuerySingleOrDefault<Recibo>(@"SELECT usuario_id AS UsuarioId,accion,contenido,resultado
                    FROM recepciones_operaciones WHERE equipo=@Equipo AND operacion=@Operacion",op,tx);
            if(previo!=null)
            {
                // Reusing an operation id for a different request is rejected rather than silently
                // returning an unrelated result.
                if(previo.UsuarioId!=op.UsuarioId||previo.Accion!=op.Accion||previo.Contenido!=op.Contenido)throw new InvalidOperationException("La operación ya existe con datos diferentes.");
                return previo.Resultado;
            }
            // If accion throws, nothing is committed, including the operation record, so the same
            // operation id can be retried.
            int resultado=accion(conn,tx);
            conn.Execute(@"INSERT INTO recepciones_operaciones(equipo,operacion,usuario_id,accion,contenido,resultado)
                    VALUES (@Equipo,@Operacion,@UsuarioId,@Accion,@Contenido,@resultado)",new{op.Equipo,op.Operacion,op.UsuarioId,op.Accion,op.Contenido,resultado},tx);
            tx.Commit();return resultado;
        }
    }
    static RecepcionCompartida Leer(SQLiteConnection conn,SQLiteTransaction tx,int id)
    {
        // Throws for an unknown id, which every caller relies on instead of checking for null.
        var doc=conn.QuerySingleOrDefault<RecepcionCompartida>(Cabecera+"WHERE r.id=@id",new{id},tx)??throw new ArgumentException("La recepción no existe.");
        // Lines are ordered by article id so every register sees them in the same order.
        doc.Partidas=conn.Query<PartidaRecepcion>(Partidas+"ORDER BY p.servicio_id",new{id},tx).AsList();return doc;
    }
    static void ValidarAbierta(RecepcionCompartida doc,int? revision=null)
    {
        if(doc.CompraId!=null)throw new InvalidOperationException("Otra caja ya confirmó esta factura.");
        // The revision check is skipped when no revision is supplied, which is how the add paths
        // call it.
        if(revision!=null&&doc.Revision!=revision.Value)throw new InvalidOperationException("Otra caja modificó la recepción. Revisa los datos actualizados.");
    }
    static void ValidarPartida(decimal cantidad,decimal costo,string unidad)
    {
        const decimal Max=999999999;
        // Example: 2.5 with unit "pieza" fails because it is not whole; 1.234 kg passes, but
        // 1.2345 kg fails for having four decimals.
        if(cantidad<0||cantidad>Max||decimal.Round(cantidad,3)!=cantidad||(unidad=="pieza"&&decimal.Truncate(cantidad)!=cantidad))
            throw new ArgumentException("La cantidad de piezas debe ser entera. El peso admite hasta tres decimales.");
        // Costs allow up to six decimals within the same 0 to 999999999 range as quantities.
        if(costo<0||costo>Max||decimal.Round(costo,6)!=costo)throw new ArgumentException("Revisa el costo unitario.");
    }
    static void SubirRevision(SQLiteConnection conn,SQLiteTransaction tx,int id)
        => conn.Execute("UPDATE recepciones_compartidas SET revision=revision+1 WHERE id=@id",new{id},tx);

    /// <summary>
    /// Stored copy of a completed operation, compared field by field against each repeated request.
    /// </summary>
    sealed class Recibo{public string Accion{get;set;}public string Contenido{get;set;}public int UsuarioId{get;set;}public int Resultado{get;set;}}
}
}
