/*
 * Show runs one update in strict order: it reads the running assembly's file version, fetches and
 * verifies the latest manifest, asks the user, and downloads the installer into a per-version
 * folder. It then checks the installer, backs up the data, starts the updater and waits for its
 * ready file, and only then exits the program. Any failure after the user's confirmation shows a
 * warning and returns without exiting. Buscar and Canal are the only network entry points, both
 * built on AppServices.RaizNube.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.Updates;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Tarjeta "Actualizaciones": busca la última versión en el canal de actualizaciones y, si el usuario acepta,
    /// la descarga, la comprueba, respalda la base y deja la instalación a LavanderiaPOS.Updater.exe, que espera a
    /// que el programa cierre.
    /// </summary>
    public static class UpdateCoordinator
    {
        const string Titulo = "Mi Lavandería — Actualizaciones";

        public static void Show(IWin32Window owner, AppServices app)
        {
            var exe = typeof(UpdateCoordinator).Assembly.Location;
            var actual = Version.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion);
            byte[] json;
            UpdateManifest manifest;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                json = Buscar();
                manifest = json == null ? null : UpdateTrust.Verify(json);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "No se pudo comprobar si hay una versión nueva.\n\n" + ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally { Cursor.Current = Cursors.Default; }
            // The comparison uses System.Version ordering, so 1.10.0 counts as newer than 1.9.0,
            // which a string comparison would not give. A null manifest, from a 404 in Buscar,
            // reads as up to date.
            if (manifest == null || new Version(manifest.Version) <= actual)
            {
                MessageBox.Show(owner, $"Tienes la versión más reciente ({actual}).", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(owner, $"Hay una versión nueva: {manifest.Version} (tienes la {actual}).\n\n" +
                "Antes de instalarla se respaldan tus datos y el programa se cierra; vuelve a abrirse al terminar. " +
                "Hazlo cuando termines tus operaciones.\n\n¿Descargar e instalar ahora?", Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The folder is per version, so trying the same version again reuses it and overwrites
            // its files.
            var trabajo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS", "actualizaciones", manifest.Version);
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                Directory.CreateDirectory(trabajo);
                // These are the exact bytes that passed UpdateTrust.Verify, not a re-encoding of
                // the manifest object.
                File.WriteAllBytes(Path.Combine(trabajo, "release.json"), json);
                var setup = Path.Combine(trabajo, "LavanderiaPOS-Setup-" + manifest.Version + ".exe");
                // The download address is the channel plus version plus "/setup", for example
                // releases/2.3.0/setup. The ten-minute timeout leaves room for a large installer.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    File.WriteAllBytes(setup, http.GetByteArrayAsync(Canal() + manifest.Version + "/setup").GetAwaiter().GetResult());
                // Both checks run before the backup, so a rejected installer throws into the catch
                // and no backup is made and no updater is started.
                UpdateTrust.RequireUpgrade(manifest, actual);
                UpdateTrust.VerifyFile(manifest, setup);
                // A terminal keeps no database, so it has nothing to back up.
                app.BackupSrv?.RespaldarParaActualizacion(Path.Combine(trabajo, "respaldo"));

                // A fresh token on each attempt means a ready file left in the reused folder by an
                // earlier run is never mistaken for this one.
                var token = Guid.NewGuid().ToString("N");
                var listo = Path.Combine(trabajo, "ready-" + token);
                // The updater gets this process id, the program path, the working folder and the
                // token. Disposing the Process object here releases only the handle; the updater
                // keeps running. The wait loop polls every 200 ms for at most one minute and stops
                // early if the updater exits.
                using (var updater = Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(exe), "LavanderiaPOS.Updater.exe"),
                    $"{Process.GetCurrentProcess().Id} \"{exe}\" \"{trabajo}\" {token}") { UseShellExecute = false }))
                {
                    // The updater writes the ready file after its own checks, then waits for this program to exit.
                    var limite = DateTime.UtcNow.AddMinutes(1);
                    while (!File.Exists(listo) && !updater.HasExited && DateTime.UtcNow < limite) Thread.Sleep(200);
                }
                // A missing ready file covers both an updater that exited early and one that did
                // not answer within the minute.
                if (!File.Exists(listo))
                    throw new IOException("El actualizador no pudo continuar. Consulta resultado.log en " + trabajo + ".");
            }
            catch (Exception ex)
            {
                // The try has no finally, so the wait cursor is reset here. On success it stays
                // until the program closes.
                Cursor.Current = Cursors.Default;
                MessageBox.Show(owner, "No se instaló la actualización.\n\n" + ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The program exits only after the updater has reported ready. The updater waits for
            // this process to end.
            Program.SalirDesdeDialogo();
        }

        /// <summary>El release.json de la última versión publicada, o null si el canal no tiene ninguna.</summary>
        public static byte[] Buscar()
        {
            using (var http = new HttpClient())
            using (var respuesta = http.GetAsync(Canal() + "latest").GetAwaiter().GetResult())
            {
                // A 404 means nothing is published yet. Any other failing status throws, and Show
                // reports it as a failed check.
                if (respuesta.StatusCode == HttpStatusCode.NotFound) return null;
                respuesta.EnsureSuccessStatusCode();
                return respuesta.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The base ends in "/", so "latest" or a version number is appended directly.
        /// </summary>
        static string Canal() => AppServices.RaizNube() + "lavanderia-local-actualizaciones/api/v1/releases/";
    }
}
