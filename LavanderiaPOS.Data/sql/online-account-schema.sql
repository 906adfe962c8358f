-- Mi Lavandería POS: datos locales de la cuenta en línea. Se ejecuta en CADA
-- arranque, después de Migrar(). Los identificadores de la cuenta, la sucursal y
-- la base (nube.*, informes.*, inicio.servicios.*) viven en app_estado.

-- Correo de acceso de cada usuario local (AccessAccount): certificado firmado por
-- el servicio de acceso y, si el usuario pospuso confirmarlo, hasta cuándo.
CREATE TABLE IF NOT EXISTS accesos_correo (
    usuario_id    INTEGER PRIMARY KEY REFERENCES usuarios(id),
    cuenta_id     TEXT    NOT NULL,
    correo        TEXT    NOT NULL,
    certificado   TEXT,
    aplazar_hasta TEXT
);

-- Solicitudes de acceso en curso (LocalAccessRequest): verificar un correo o
-- restablecer una contraseña. expira en segundos Unix.
CREATE TABLE IF NOT EXISTS accesos_solicitudes (
    id          TEXT    PRIMARY KEY,
    usuario_id  INTEGER NOT NULL REFERENCES usuarios(id),
    tipo        TEXT    NOT NULL,
    contexto    TEXT    NOT NULL,
    correo      TEXT,
    credencial  TEXT,
    certificado TEXT,
    expira      INTEGER NOT NULL,
    equipo      TEXT
);
