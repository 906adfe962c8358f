-- Traspasos entre sucursales (TransferSchema.Ensure, en cada arranque: todo es
-- CREATE ... IF NOT EXISTS). El servicio de traspasos guarda el estado del
-- envío; aquí queda la copia local de cada documento (payload JSON y su
-- SHA-256), las operaciones pendientes de enviar, las recepciones, la mercancía
-- apartada por cada despacho y las entradas recibidas con su costo.

-- Una sola fila: identidad, época y avance de la sincronización.
CREATE TABLE IF NOT EXISTS traspasos_estado (
    id                    INTEGER PRIMARY KEY CHECK (id = 1),
    cuenta_id             TEXT,
    negocio_id            TEXT,
    sucursal_id           TEXT,
    base_id               TEXT,
    equipo_id             TEXT,
    generacion            INTEGER NOT NULL DEFAULT 0,
    epoca                 TEXT,
    habilitado            INTEGER NOT NULL DEFAULT 0,
    secuencia_local       INTEGER NOT NULL DEFAULT 0,
    secuencia_confirmada  INTEGER NOT NULL DEFAULT 0,
    cursor_sincronizacion INTEGER NOT NULL DEFAULT 0,
    motivo_bloqueo        TEXT
);
INSERT OR IGNORE INTO traspasos_estado (id) VALUES (1);

-- fecha es la creación del documento (ISO 8601 UTC) y ordena la lista.
CREATE TABLE IF NOT EXISTS traspasos_documentos (
    id           TEXT PRIMARY KEY,
    payload      TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    estatus      TEXT NOT NULL,
    fecha        TEXT NOT NULL
);

-- Operaciones que esperan la confirmación del servicio, en orden de secuencia.
CREATE TABLE IF NOT EXISTS traspasos_salida (
    operacion_id    TEXT    PRIMARY KEY,
    tipo            TEXT    NOT NULL,
    documento_id    TEXT    NOT NULL,
    recepcion_id    TEXT,
    payload         TEXT    NOT NULL,
    payload_hash    TEXT    NOT NULL,
    request_hash    TEXT    NOT NULL,
    secuencia_local INTEGER NOT NULL
);

-- fase: 'pendiente' hasta que el servicio la confirma, 'aplicada' al mover el stock.
CREATE TABLE IF NOT EXISTS traspasos_recepciones (
    id              TEXT    PRIMARY KEY,
    documento_id    TEXT    NOT NULL,
    payload         TEXT    NOT NULL,
    payload_hash    TEXT    NOT NULL,
    fase            TEXT    NOT NULL,
    secuencia_local INTEGER,
    usuario_id      INTEGER NOT NULL DEFAULT 0
);

-- Lo apartado por renglón despachado; descontado es lo que ya salió del stock
-- porque el destino lo confirmó.
CREATE TABLE IF NOT EXISTS traspasos_apartados (
    documento_id TEXT    NOT NULL,
    renglon      INTEGER NOT NULL,
    servicio_id  INTEGER NOT NULL REFERENCES servicios(id),
    cantidad     REAL    NOT NULL,
    descontado   REAL    NOT NULL DEFAULT 0,
    PRIMARY KEY (documento_id, renglon)
);

-- Entradas recibidas al costo promedio del origen; cuentan en el costo promedio.
CREATE TABLE IF NOT EXISTS traspasos_entradas (
    recepcion_id   TEXT    NOT NULL,
    renglon        INTEGER NOT NULL,
    documento_id   TEXT    NOT NULL,
    servicio_id    INTEGER NOT NULL REFERENCES servicios(id),
    cantidad       REAL    NOT NULL,
    costo_unitario REAL    NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_traspasos_entradas_documento ON traspasos_entradas(documento_id);
