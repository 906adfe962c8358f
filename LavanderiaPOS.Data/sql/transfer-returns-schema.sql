-- Devoluciones de lo recibido por traspaso (TransferSchema.Ensure, en cada
-- arranque). Cada renglón de una devolución descuenta lo que aún puede
-- devolverse del renglón y producto del envío original.
CREATE TABLE IF NOT EXISTS traspasos_devoluciones (
    devolucion_id TEXT    NOT NULL,
    traspaso_id   TEXT    NOT NULL,
    renglon       INTEGER NOT NULL,
    servicio_id   INTEGER NOT NULL REFERENCES servicios(id),
    cantidad      REAL    NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_traspasos_devoluciones_traspaso ON traspasos_devoluciones(traspaso_id);
