-- Mi Lavandería POS: esquema de la base local (SQLite).
-- Se ejecuta en CADA arranque (DatabaseInitializer.EnsureCreated): todo es
-- CREATE ... IF NOT EXISTS. Las columnas que Migrar() añade con ALTER ya vienen
-- aquí para las bases nuevas. En bases viejas las añade Migrar(), por eso ningún
-- índice de este archivo usa esas columnas.
-- Tipos como los leen los repositorios: fechas TEXT 'yyyy-MM-dd HH:mm:ss',
-- importes y cantidades REAL, banderas INTEGER 0/1.

-- ---------------------------------------------------------------- Seguridad
CREATE TABLE IF NOT EXISTS roles (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre      TEXT    NOT NULL UNIQUE,
    descripcion TEXT,
    es_sistema  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS permisos (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    clave       TEXT    NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id     INTEGER NOT NULL REFERENCES roles(id),
    permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    PRIMARY KEY (rol_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS usuarios (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT    NOT NULL,
    usuario        TEXT    NOT NULL,
    password_hash  TEXT    NOT NULL,
    salt           TEXT    NOT NULL,
    rol_id         INTEGER NOT NULL REFERENCES roles(id),
    activo         INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS bitacora (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id INTEGER REFERENCES usuarios(id),
    accion     TEXT,
    entidad    TEXT,
    entidad_id INTEGER,
    motivo     TEXT,
    fecha      TEXT    NOT NULL
);

-- Estado clave/valor del sistema (nube, asistente inicial, marcas de migración).
-- La clave es única: INSERT OR REPLACE / INSERT OR IGNORE dependen de ello.
CREATE TABLE IF NOT EXISTS app_estado (
    clave TEXT PRIMARY KEY,
    valor TEXT
);

-- ---------------------------------------------------------------- Configuración (una fila, id = 1)
CREATE TABLE IF NOT EXISTS configuracion_negocio (
    id                    INTEGER PRIMARY KEY,
    nombre                TEXT,
    direccion             TEXT,
    telefono              TEXT,
    correo                TEXT,
    logo_path             TEXT,
    moneda                TEXT    DEFAULT 'MXN',
    comision_estancia_dia REAL    NOT NULL DEFAULT 0,
    dias_tolerancia       INTEGER NOT NULL DEFAULT 0,
    comision_tarjeta_pct  REAL    NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS configuracion_ticket (
    id                       INTEGER PRIMARY KEY,
    tamano                   TEXT    DEFAULT '80',
    pie_ticket               TEXT,
    mostrar_logo             INTEGER NOT NULL DEFAULT 1,
    mostrar_politicas        INTEGER NOT NULL DEFAULT 1,
    impresora_predeterminada TEXT,
    abrir_cajon              INTEGER NOT NULL DEFAULT 0,
    cajon_pin                INTEGER NOT NULL DEFAULT 0,
    mensaje_personalizado    TEXT,
    whatsapp_lada            TEXT    NOT NULL DEFAULT '52',
    whatsapp_plantilla       TEXT,
    ticket_accion            TEXT    NOT NULL DEFAULT 'preguntar',
    whatsapp_copiar_imagen   INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS configuracion_respaldo (
    id              INTEGER PRIMARY KEY,
    carpeta         TEXT,
    auto_diario     INTEGER NOT NULL DEFAULT 0,
    ultimo_respaldo TEXT
);

CREATE TABLE IF NOT EXISTS politicas_servicio (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    texto  TEXT    NOT NULL,
    orden  INTEGER NOT NULL DEFAULT 0,
    activo INTEGER NOT NULL DEFAULT 1
);

-- ---------------------------------------------------------------- Clientes y catálogo
CREATE TABLE IF NOT EXISTS clientes (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT NOT NULL,
    telefono       TEXT,
    correo         TEXT,
    direccion      TEXT,
    observaciones  TEXT,
    rfc            TEXT,
    razon_social   TEXT,
    regimen_fiscal TEXT,
    cp_fiscal      TEXT,
    uso_cfdi       TEXT,
    fecha_creacion TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS categorias (
    id      INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre  TEXT    NOT NULL,
    color   TEXT,
    orden   INTEGER NOT NULL DEFAULT 0,
    activo  INTEGER NOT NULL DEFAULT 1,
    maquila INTEGER NOT NULL DEFAULT 0
);

-- La recepción compartida da de alta artículos sin descripcion, stock_minimo ni clave_sat.
CREATE TABLE IF NOT EXISTS servicios (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    categoria_id     INTEGER NOT NULL REFERENCES categorias(id),
    nombre           TEXT    NOT NULL,
    descripcion      TEXT,
    precio           REAL    NOT NULL DEFAULT 0,
    unidad           TEXT,
    es_inventariable INTEGER NOT NULL DEFAULT 0,
    stock            REAL    NOT NULL DEFAULT 0,
    stock_minimo     REAL    NOT NULL DEFAULT 0,
    clave_sat        TEXT,
    codigo_barras    TEXT,
    activo           INTEGER NOT NULL DEFAULT 1
);

-- ---------------------------------------------------------------- Caja
CREATE TABLE IF NOT EXISTS caja_aperturas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id     INTEGER NOT NULL REFERENCES usuarios(id),
    fondo_inicial  REAL    NOT NULL DEFAULT 0,
    fecha_apertura TEXT    NOT NULL,
    observaciones  TEXT,
    abierta        INTEGER NOT NULL DEFAULT 1,
    equipo         TEXT
);

-- tipo: 'ingreso' o 'egreso'.
CREATE TABLE IF NOT EXISTS caja_movimientos (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    apertura_id INTEGER NOT NULL REFERENCES caja_aperturas(id),
    usuario_id  INTEGER NOT NULL REFERENCES usuarios(id),
    tipo        TEXT    NOT NULL,
    concepto    TEXT,
    monto       REAL    NOT NULL DEFAULT 0,
    referencia  TEXT,
    fecha       TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS caja_cortes (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    apertura_id      INTEGER NOT NULL REFERENCES caja_aperturas(id),
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    fondo_inicial    REAL    NOT NULL DEFAULT 0,
    ventas_efectivo  REAL    NOT NULL DEFAULT 0,
    ventas_tarjeta   REAL    NOT NULL DEFAULT 0,
    ventas_credito   REAL    NOT NULL DEFAULT 0,
    abonos           REAL    NOT NULL DEFAULT 0,
    gastos           REAL    NOT NULL DEFAULT 0,
    cortesias        REAL    NOT NULL DEFAULT 0,
    descuentos       REAL    NOT NULL DEFAULT 0,
    total_esperado   REAL    NOT NULL DEFAULT 0,
    efectivo_contado REAL    NOT NULL DEFAULT 0,
    diferencia       REAL    NOT NULL DEFAULT 0,
    fecha_cierre     TEXT    NOT NULL,
    observaciones    TEXT
);

-- ---------------------------------------------------------------- Órdenes y cobros
-- estatus y metodo_pago guardan el nombre del enum (EstatusOrden, MetodoPago).
-- El folio es único: la orden se inserta con un folio provisional "TMP-..." y
-- luego recibe el definitivo.
CREATE TABLE IF NOT EXISTS ordenes (
    id                     INTEGER PRIMARY KEY AUTOINCREMENT,
    folio                  TEXT    NOT NULL UNIQUE,
    cliente_id             INTEGER NOT NULL REFERENCES clientes(id),
    usuario_registro_id    INTEGER NOT NULL REFERENCES usuarios(id),
    apertura_caja_id       INTEGER REFERENCES caja_aperturas(id),
    fecha_recepcion        TEXT    NOT NULL,
    fecha_estimada_entrega TEXT,
    estatus                TEXT    NOT NULL,
    subtotal               REAL    NOT NULL DEFAULT 0,
    descuento              REAL    NOT NULL DEFAULT 0,
    comision_estancia      REAL    NOT NULL DEFAULT 0,
    total                  REAL    NOT NULL DEFAULT 0,
    anticipo               REAL    NOT NULL DEFAULT 0,
    saldo                  REAL    NOT NULL DEFAULT 0,
    metodo_pago            TEXT,
    observaciones          TEXT,
    requiere_domicilio     INTEGER NOT NULL DEFAULT 0,
    entregada              INTEGER NOT NULL DEFAULT 0,
    fecha_real_entrega     TEXT,
    usuario_entrega_id     INTEGER REFERENCES usuarios(id)
);
CREATE INDEX IF NOT EXISTS ix_ordenes_cliente ON ordenes(cliente_id);
CREATE INDEX IF NOT EXISTS ix_ordenes_fecha ON ordenes(fecha_recepcion);

CREATE TABLE IF NOT EXISTS orden_detalle (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id        INTEGER NOT NULL REFERENCES ordenes(id),
    servicio_id     INTEGER REFERENCES servicios(id),
    descripcion     TEXT,
    cantidad        REAL    NOT NULL DEFAULT 0,
    unidad          TEXT,
    precio_unitario REAL    NOT NULL DEFAULT 0,
    importe         REAL    NOT NULL DEFAULT 0,
    observacion     TEXT,
    color           TEXT
);
CREATE INDEX IF NOT EXISTS ix_orden_detalle_orden ON orden_detalle(orden_id);

CREATE TABLE IF NOT EXISTS historial_estatus_orden (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id         INTEGER NOT NULL REFERENCES ordenes(id),
    estatus_anterior TEXT,
    estatus_nuevo    TEXT    NOT NULL,
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    fecha            TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS pagos (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id         INTEGER NOT NULL REFERENCES ordenes(id),
    apertura_caja_id INTEGER REFERENCES caja_aperturas(id),
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    monto            REAL    NOT NULL DEFAULT 0,
    metodo_pago      TEXT    NOT NULL,
    es_anticipo      INTEGER NOT NULL DEFAULT 0,
    fecha            TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS abonos (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id         INTEGER NOT NULL REFERENCES ordenes(id),
    apertura_caja_id INTEGER REFERENCES caja_aperturas(id),
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    monto            REAL    NOT NULL DEFAULT 0,
    metodo_pago      TEXT    NOT NULL,
    fecha            TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS cortesias (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id         INTEGER NOT NULL REFERENCES ordenes(id),
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    apertura_caja_id INTEGER REFERENCES caja_aperturas(id),
    monto            REAL    NOT NULL DEFAULT 0,
    motivo           TEXT,
    fecha            TEXT    NOT NULL
);

-- Una cuenta por orden: UpsertCuentaPorCobrar usa ON CONFLICT(orden_id).
CREATE TABLE IF NOT EXISTS cuentas_por_cobrar (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id            INTEGER NOT NULL UNIQUE REFERENCES ordenes(id),
    cliente_id          INTEGER NOT NULL REFERENCES clientes(id),
    saldo               REAL    NOT NULL DEFAULT 0,
    liquidada           INTEGER NOT NULL DEFAULT 0,
    fecha_actualizacion TEXT    NOT NULL
);

-- ---------------------------------------------------------------- Proveedores, gastos y compras
CREATE TABLE IF NOT EXISTS proveedores (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT    NOT NULL,
    telefono       TEXT,
    contacto       TEXT,
    direccion      TEXT,
    observaciones  TEXT,
    activo         INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS categorias_gasto (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT    NOT NULL,
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS gastos (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    categoria_gasto_id INTEGER REFERENCES categorias_gasto(id),
    proveedor_id       INTEGER REFERENCES proveedores(id),
    concepto           TEXT,
    monto              REAL    NOT NULL DEFAULT 0,
    metodo_pago        TEXT,
    fecha              TEXT    NOT NULL,
    usuario_id         INTEGER NOT NULL REFERENCES usuarios(id),
    apertura_caja_id   INTEGER REFERENCES caja_aperturas(id),
    observaciones      TEXT,
    nota_path          TEXT
);

CREATE TABLE IF NOT EXISTS compras (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id     INTEGER REFERENCES proveedores(id),
    fecha            TEXT    NOT NULL,
    total            REAL    NOT NULL DEFAULT 0,
    metodo_pago      TEXT,
    usuario_id       INTEGER NOT NULL REFERENCES usuarios(id),
    apertura_caja_id INTEGER REFERENCES caja_aperturas(id),
    observaciones    TEXT
);

CREATE TABLE IF NOT EXISTS compra_detalle (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    compra_id      INTEGER NOT NULL REFERENCES compras(id),
    servicio_id    INTEGER REFERENCES servicios(id),
    descripcion    TEXT,
    cantidad       REAL    NOT NULL DEFAULT 0,
    costo_unitario REAL    NOT NULL DEFAULT 0,
    importe        REAL    NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------- Inventario
-- cantidad es el cambio con signo y existencia_resultante, el stock que quedó.
CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    servicio_id           INTEGER NOT NULL REFERENCES servicios(id),
    tipo                  TEXT    NOT NULL,
    cantidad              REAL    NOT NULL DEFAULT 0,
    existencia_resultante REAL    NOT NULL DEFAULT 0,
    motivo                TEXT,
    referencia            TEXT,
    usuario_id            INTEGER REFERENCES usuarios(id),
    fecha                 TEXT    NOT NULL
);

-- ---------------------------------------------------------------- Maquila
CREATE TABLE IF NOT EXISTS destinos_maquila (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre    TEXT    NOT NULL,
    telefono  TEXT,
    direccion TEXT,
    activo    INTEGER NOT NULL DEFAULT 1
);

-- folio: 'M-' + seis dígitos. estatus guarda el nombre de EstatusEnvio.
CREATE TABLE IF NOT EXISTS envios_maquila (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    folio         TEXT    NOT NULL UNIQUE,
    fecha_envio   TEXT    NOT NULL,
    destino_id    INTEGER REFERENCES destinos_maquila(id),
    usuario_id    INTEGER REFERENCES usuarios(id),
    observaciones TEXT,
    estatus       TEXT    NOT NULL DEFAULT 'Enviado',
    fecha_regreso TEXT,
    equipo        TEXT
);

-- El alta del envío no indica activo ni regresado: toman sus valores por omisión.
CREATE TABLE IF NOT EXISTS envio_maquila_detalle (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    envio_id           INTEGER NOT NULL REFERENCES envios_maquila(id),
    orden_id           INTEGER NOT NULL REFERENCES ordenes(id),
    orden_detalle_id   INTEGER NOT NULL REFERENCES orden_detalle(id),
    descripcion        TEXT,
    cantidad           REAL    NOT NULL DEFAULT 0,
    unidad             TEXT,
    observacion        TEXT,
    color              TEXT,
    categoria          TEXT,
    regresado          INTEGER NOT NULL DEFAULT 0,
    cantidad_regresada REAL    NOT NULL DEFAULT 0,
    fecha_regreso      TEXT,
    usuario_regreso_id INTEGER REFERENCES usuarios(id),
    activo             INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS ix_envio_maquila_detalle_envio ON envio_maquila_detalle(envio_id);
-- Un renglón de la nota sólo puede estar en un envío activo. Al cancelar el envío
-- (activo = 0) la prenda puede volver a enviarse.
CREATE UNIQUE INDEX IF NOT EXISTS ux_envio_maquila_detalle_activo
    ON envio_maquila_detalle(orden_detalle_id) WHERE activo = 1;

CREATE TABLE IF NOT EXISTS maquila_regresos (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    detalle_id INTEGER NOT NULL REFERENCES envio_maquila_detalle(id),
    cantidad   REAL    NOT NULL,
    fecha      TEXT    NOT NULL,
    usuario_id INTEGER REFERENCES usuarios(id)
);

-- ---------------------------------------------------------------- Recepción compartida de mercancía
CREATE TABLE IF NOT EXISTS recepciones_compartidas (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id      INTEGER NOT NULL REFERENCES proveedores(id),
    folio             TEXT    NOT NULL,
    folio_normalizado TEXT    NOT NULL,
    revision          INTEGER NOT NULL DEFAULT 0,
    compra_id         INTEGER REFERENCES compras(id),
    UNIQUE (proveedor_id, folio_normalizado)
);

CREATE TABLE IF NOT EXISTS recepciones_partidas (
    recepcion_id   INTEGER NOT NULL REFERENCES recepciones_compartidas(id),
    servicio_id    INTEGER NOT NULL REFERENCES servicios(id),
    cantidad       REAL    NOT NULL DEFAULT 0,
    costo_unitario REAL    NOT NULL DEFAULT 0,
    PRIMARY KEY (recepcion_id, servicio_id)
);

-- Cada escritura se registra una sola vez por (equipo, operacion).
CREATE TABLE IF NOT EXISTS recepciones_operaciones (
    equipo     TEXT    NOT NULL,
    operacion  TEXT    NOT NULL,
    usuario_id INTEGER NOT NULL,
    accion     TEXT    NOT NULL,
    contenido  TEXT,
    resultado  INTEGER NOT NULL,
    PRIMARY KEY (equipo, operacion)
);

-- Cajas emparejadas con la principal (RecepcionServer usa ON CONFLICT(equipo)).
CREATE TABLE IF NOT EXISTS recepcion_equipos (
    equipo     TEXT    PRIMARY KEY,
    nombre     TEXT,
    token_hash TEXT    NOT NULL,
    revocado   INTEGER NOT NULL DEFAULT 0
);
