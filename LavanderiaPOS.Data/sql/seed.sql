-- Mi Lavandería POS: datos iniciales. Se ejecuta en CADA arranque, antes de
-- Migrar(): sólo INSERT OR IGNORE con ids fijos, y sin las columnas que Migrar()
-- añade a las bases viejas (esas toman su valor por omisión).

-- ---------------------------------------------------------------- Roles
INSERT OR IGNORE INTO roles (id, nombre, descripcion, es_sistema) VALUES
    (1, 'Administrador', 'Acceso completo: usuarios, configuración, reportes y utilidad.', 1),
    (2, 'Encargado', 'Opera la sucursal: descuentos, cortesías, inventario, maquila y reportes de venta.', 1),
    (3, 'Cajero', 'Mostrador: órdenes, cobros, entregas y caja.', 1);

-- ---------------------------------------------------------------- Permisos que revisa el sistema
INSERT OR IGNORE INTO permisos (id, clave, descripcion) VALUES
    (1,  'usuarios.crear',       'Administrar usuarios y roles'),
    (2,  'config.cambiar',       'Cambiar la configuración'),
    (3,  'caja.abrir',           'Abrir caja'),
    (4,  'caja.movimiento',      'Registrar entradas, retiros y gastos de caja'),
    (5,  'caja.cerrar',          'Hacer el corte y cerrar caja'),
    (6,  'cobro.descuento',      'Aplicar descuentos'),
    (7,  'cobro.cortesia',       'Aplicar cortesías'),
    (8,  'entrega.con_saldo',    'Entregar órdenes con saldo pendiente'),
    (9,  'ticket.reimprimir',    'Reimprimir y reenviar tickets'),
    (10, 'catalogo.precios',     'Dar de alta artículos y cambiar precios'),
    (11, 'inventario.modificar', 'Registrar entradas, salidas y ajustes de inventario'),
    (12, 'maquila.enviar',       'Enviar prendas a maquila'),
    (13, 'maquila.regresar',     'Registrar el regreso de maquila'),
    (14, 'maquila.cancelar',     'Cancelar envíos a maquila'),
    (15, 'reportes.ver',         'Ver reportes'),
    (16, 'reportes.utilidad',    'Ver ganancias y utilidad'),
    (17, 'traspasos.ver',        'Consultar y registrar traspasos entre sucursales'),
    (18, 'traspasos.configurar', 'Configurar los traspasos entre sucursales');

-- El Administrador tiene todos los permisos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT r.id, p.id FROM roles r, permisos p WHERE r.nombre = 'Administrador';

INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT r.id, p.id FROM roles r, permisos p
    WHERE r.nombre = 'Encargado' AND p.clave IN (
        'caja.abrir', 'caja.movimiento', 'caja.cerrar', 'cobro.descuento', 'cobro.cortesia',
        'entrega.con_saldo', 'ticket.reimprimir', 'catalogo.precios', 'inventario.modificar',
        'maquila.enviar', 'maquila.regresar', 'maquila.cancelar', 'reportes.ver', 'traspasos.ver');

INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT r.id, p.id FROM roles r, permisos p
    WHERE r.nombre = 'Cajero' AND p.clave IN (
        'caja.abrir', 'caja.movimiento', 'caja.cerrar', 'ticket.reimprimir',
        'maquila.enviar', 'maquila.regresar');

-- ---------------------------------------------------------------- Configuración (las pantallas sólo actualizan id = 1)
INSERT OR IGNORE INTO configuracion_negocio
    (id, nombre, moneda, comision_estancia_dia, dias_tolerancia, comision_tarjeta_pct)
    VALUES (1, 'Mi Lavandería', 'MXN', 0, 30, 0);

INSERT OR IGNORE INTO configuracion_ticket
    (id, tamano, pie_ticket, mostrar_logo, mostrar_politicas, abrir_cajon)
    VALUES (1, '80', '¡Gracias por su preferencia!', 1, 1, 0);

INSERT OR IGNORE INTO configuracion_respaldo (id, auto_diario) VALUES (1, 0);

INSERT OR IGNORE INTO politicas_servicio (id, texto, orden, activo) VALUES
    (1, 'Presente este ticket para recoger sus prendas.', 1, 1),
    (2, 'Revise sus bolsillos: no respondemos por objetos olvidados en las prendas.', 2, 1),
    (3, 'No respondemos por daños causados por defectos de fabricación o por etiquetas de cuidado incorrectas.', 3, 1),
    (4, 'Las prendas no recogidas después de los días de tolerancia generan un cargo por almacenaje.', 4, 1);

-- ---------------------------------------------------------------- Catálogos
INSERT OR IGNORE INTO categorias_gasto (id, nombre, activo) VALUES
    (1, 'Renta', 1),
    (2, 'Luz', 1),
    (3, 'Agua', 1),
    (4, 'Gas', 1),
    (5, 'Sueldos', 1),
    (6, 'Insumos', 1),
    (7, 'Mantenimiento', 1),
    (8, 'Otros', 1);

-- Migrar() marca una sola vez como maquila las categorías 'Tintor%'.
INSERT OR IGNORE INTO categorias (id, nombre, color, orden, activo) VALUES
    (1, 'Lavado', '#1E88E5', 1, 1),
    (2, 'Planchado', '#43A047', 2, 1),
    (3, 'Tintorería', '#8E24AA', 3, 1);
