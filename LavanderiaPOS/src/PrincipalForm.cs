/*
 * Builds the main window as a flow of large buttons, each pairing a caption and colours with a
 * factory that returns the form to show modally, or null to show nothing. Boton wraps every
 * factory in the same click handler: an optional open-register check, modal display with disposal,
 * an error box for any exception, and a refresh of the bottom status bar. "Cerrar sesión" uses the
 * same path to set CerroSesion and close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Ventana principal: abre cada pantalla de operación. Las que cobran piden la caja abierta;
    /// los permisos los revisa cada pantalla y cada servicio.
    /// </summary>
    public class PrincipalForm : AppForm
    {
        readonly AppServices _app;
        /// <summary>
        /// Bottom status bar, rewritten by MostrarEstado after construction and after every button
        /// click.
        /// </summary>
        readonly Label _estado = new Label { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) };

        /// <summary>True cuando la ventana se cerró con «Cerrar sesión» y debe volver el inicio de sesión.</summary>
        public bool CerroSesion { get; private set; }

        public PrincipalForm(AppServices app)
        {
            _app = app;
            var negocio = app.ConfiguracionSrv.ObtenerNegocio();
            Text = "Mi Lavandería — " + negocio.Nombre;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 660);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(10f);

            var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), AutoScroll = true };
            Boton(menu, "Nueva orden", Theme.Primario, Theme.PrimarioOsc, () => new RegistroServicioForm(_app), true);
            Boton(menu, "Entregar", Theme.Verde, Theme.VerdeHover, () => new EntregaForm(_app));
            Boton(menu, "Abono", Theme.Verde, Theme.VerdeHover, Abono, true);
            Boton(menu, "Procesos", Theme.Primario, Theme.PrimarioOsc, () => new ProcesosForm(_app));
            Boton(menu, "Clientes", Theme.Secundario, Theme.PrimarioOsc, () => new ClientesForm(_app));
            Boton(menu, "Productos y servicios", Theme.Secundario, Theme.PrimarioOsc, () => new ProductosForm(_app));
            Boton(menu, "Inventario", Theme.Secundario, Theme.PrimarioOsc, () => new InventarioForm(_app));
            Boton(menu, "Maquila", Theme.Secundario, Theme.PrimarioOsc, () => new MaquilaForm(_app));
            Boton(menu, "Gastos", Theme.Secundario, Theme.PrimarioOsc, () => new GastosForm(_app));
            Boton(menu, "Proveedores", Theme.Secundario, Theme.PrimarioOsc, () => new ProveedoresForm(_app));
            Boton(menu, "Compras", Theme.Secundario, Theme.PrimarioOsc, () => new ComprasForm(_app));
            Boton(menu, "Reportes", Theme.Secundario, Theme.PrimarioOsc, () => new ReportesForm(_app));
            // When the register is already open the factory returns null, so the click only
            // refreshes the status bar.
            Boton(menu, "Abrir caja", Theme.Primario, Theme.PrimarioOsc, () => _app.HayCajaAbierta ? null : new AperturaCajaForm(_app));
            Boton(menu, "Corte de caja", Theme.Rojo, Theme.RojoHover, () => new CorteCajaForm(_app), true);
            Boton(menu, "Configuración", Theme.Secundario, Theme.PrimarioOsc, () => new ConfiguracionForm(_app));
            Boton(menu, "Necesito ayuda", Theme.Secundario, Theme.PrimarioOsc, () => new CentroSoporteForm(_app));
            // Returns null so Boton shows no dialog; the flag tells a logout close apart from any
            // other close.
            Boton(menu, "Cerrar sesión", Theme.Rojo, Theme.RojoHover, () => { CerroSesion = true; Close(); return null; });

            // The Fill panel is added before the bottom bar and the header, so those two claim
            // their edges and the button menu fills the remaining area.
            Controls.Add(menu);
            Controls.Add(_estado);
            Controls.Add(Theme.Header("Mi Lavandería · " + negocio.Nombre));
            MostrarEstado();
        }

        void Boton(FlowLayoutPanel menu, string texto, Color normal, Color hover, Func<Form> abrir, bool requiereCaja = false)
        {
            var b = new FlatActionButton { Text = texto, Size = new Size(210, 90), Margin = new Padding(8), Font = Theme.Fuente(12f, FontStyle.Bold) };
            b.SetColores(normal, hover);
            b.Click += (s, e) =>
            {
                // The register check runs before the factory, so for Abono the folio prompt isn't
                // shown while the register is closed.
                if (requiereCaja && !_app.HayCajaAbierta) { MessageBox.Show(this, "Abre la caja antes de continuar.", texto); return; }
                try
                {
                    // Both using and ?. accept a null form, so a factory returning null simply
                    // skips the dialog. Any exception from the factory or the dialog, such as
                    // Abono's unknown folio, ends up in a message box captioned with the button's
                    // text.
                    using (var f = abrir()) f?.ShowDialog(this);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, texto); }
                MostrarEstado();
            };
            menu.Controls.Add(b);
        }

        /// <summary>El abono se registra sobre una orden buscada por su folio.</summary>
        Form Abono()
        {
            string folio = Microsoft.VisualBasic.Interaction.InputBox("Folio de la orden:", "Abono");
            if (string.IsNullOrWhiteSpace(folio)) return null;
            // Surrounding spaces and asterisks are removed before the lookup, so "*A120*" searches
            // for "A120", while the error message keeps the asterisks.
            var orden = _app.Ordenes.ObtenerPorFolio(folio.Trim().Trim('*'));
            if (orden == null) throw new InvalidOperationException("No se encontró la orden " + folio.Trim() + ".");
            return new AbonoForm(_app, orden);
        }

        void MostrarEstado()
        {
            // With no current user the name part is empty, and the terminal suffix appears only
            // when the app runs as a terminal.
            _estado.Text = "Usuario: " + _app.UsuarioActual?.Nombre + "   ·   Equipo: " + _app.Equipo
                + "   ·   " + (_app.HayCajaAbierta ? "Caja abierta" : "Caja cerrada")
                + (_app.EsTerminal ? "   ·   Terminal de " + _app.ServidorInfo : "");
        }
    }
}
