using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Licensing;
using LavanderiaPOS.Services.Red;
using LavanderiaPOS.UI.Forms;

namespace LavanderiaPOS
{
    internal static class Program
    {
        /// <summary>
        /// Arranque: primera decisión y modo del equipo, servicios, asistente inicial, licencia,
        /// inicio de sesión y la ventana principal. El mutex se conserva toda la ejecución porque
        /// el actualizador lo consulta para saber si el punto de venta sigue abierto.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            using var mutex = new Mutex(true, @"Global\Dalrarel.LavanderiaPOS.POS");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool agregarSucursal = false;
            if (!RedConfigStore.Existe())
            {
                RedConfig inicial = null;
                using (var eleccion = new InstallationChoiceForm())
                {
                    if (eleccion.ShowDialog() != DialogResult.OK) return;
                    agregarSucursal = eleccion.AddBranch;
                    // La recuperación escribe en la carpeta de la base antes de que nada la cree.
                    if (eleccion.Recover)
                        using (var recuperar = new CloudRecoveryForm(Path.GetDirectoryName(Path.GetFullPath(AppServices.RutaBaseDatosPredeterminada()))))
                            if (recuperar.ShowDialog() != DialogResult.OK) return;
                    if (eleccion.Connect) inicial = new RedConfig { Modo = ModoRed.Terminal };
                }
                using (var modo = new SeleccionModoForm(inicial))
                {
                    if (modo.ShowDialog() != DialogResult.OK) return;
                    RedConfigStore.Guardar(modo.Resultado);
                }
            }

            AppServices app;
            try { app = new AppServices(RedConfigStore.Cargar()); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Lavandería"); return; }
            try
            {
                bool autenticado = false;
                if (app.Factory != null && new FirstRunService(app.Factory).Pendiente)
                    using (var asistente = new AsistenteInicialForm(app, null, agregarSucursal))
                    {
                        if (asistente.ShowDialog() != DialogResult.OK) return;
                        autenticado = asistente.AutenticadoEnEstaInstalacion;
                    }

                var licencia = new LicenseService();
                if (!PermiteUso(licencia))
                {
                    using (var activacion = new ActivacionForm(licencia, true)) activacion.ShowDialog();
                    if (!PermiteUso(licencia)) return;
                }

                while (true)
                {
                    if (!autenticado)
                        using (var login = new LoginForm(app))
                            if (login.ShowDialog() != DialogResult.OK) return;
                    autenticado = false;
                    app.BackupSrv?.VerificarAutoDiario();
                    if (app.ServidorRecepcion == null) app.IniciarRecepcionRed();
                    if (!app.HayCajaAbierta)
                        using (var apertura = new AperturaCajaForm(app)) apertura.ShowDialog();
                    using (var principal = new PrincipalForm(app))
                    {
                        Application.Run(principal);
                        if (!principal.CerroSesion) return;
                    }
                    app.UsuarioActual = null;
                }
            }
            finally { app.Detener(); }
        }

        /// <summary>
        /// Cierra el programa desde un diálogo: Mono pierde un Application.Exit hecho dentro de uno, así que se
        /// cierran los diálogos abiertos y la salida corre en el ciclo de la ventana principal cuando ya no queda ninguno.
        /// </summary>
        internal static void SalirDesdeDialogo()
        {
            var salir = new System.Windows.Forms.Timer { Interval = 100 };
            salir.Tick += (s, e) => { foreach (Form f in Application.OpenForms) if (f.Modal) return; salir.Dispose(); Application.Exit(); };
            salir.Start();
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--) if (Application.OpenForms[i].Modal) Application.OpenForms[i].Close();
        }

        static bool PermiteUso(LicenseService licencia)
        {
            var estado = licencia.Estado().Estado;
            return estado == EstadoLicencia.Demo || estado == EstadoLicencia.Activa;
        }
    }
}
