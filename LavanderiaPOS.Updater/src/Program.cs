/*
 * Runs as a separate process that updates the point-of-sale program, given four arguments: the POS
 * process id, the path to LavanderiaPOS.exe, a work folder and a 32-hex-digit token. It takes a
 * machine-wide update mutex and checks release.json and the downloaded setup through UpdateTrust.
 * It then writes a ready file and waits up to two minutes for the POS to exit. With no POS process
 * or session mutex left, it runs the setup elevated into the exe's folder, confirms the installed
 * version, logs the outcome to resultado.log and relaunches the POS.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LavanderiaPOS.Updates;

namespace LavanderiaPOS.Updater;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Any other argument count exits silently, before anything is logged or shown.
        if (args.Length != 4) return;
        var exe = Path.GetFullPath(args[1]);
        var work = Path.GetFullPath(args[2]);
        var readyPath = Path.Combine(work, "ready-" + args[3]);
        bool started = false;
        // The "N" format accepts only 32 hex digits without hyphens, so the token cannot put path
        // separators into the ready file name.
        if (!Guid.TryParseExact(args[3], "N", out _))
            return;
        if (Path.GetFileName(exe) != "LavanderiaPOS.exe" || !File.Exists(exe))
            return;
        using var updateLock = new Mutex(false, @"Global\Dalrarel.LavanderiaPOS.Update");
        bool locked = false;
        try
        {
            // WaitOne(0) never blocks, and an abandoned mutex still grants ownership, so it counts
            // as acquired.
            try { locked = updateLock.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("Ya hay otra actualización en curso.");
            var current = Version.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion!);
            var json = File.ReadAllBytes(Path.Combine(work, "release.json"));
            var manifest = UpdateTrust.Verify(json);
            UpdateTrust.RequireUpgrade(manifest, current);
            var setup = Path.Combine(work, "LavanderiaPOS-Setup-" + manifest.Version + ".exe");
            UpdateTrust.VerifyFile(manifest, setup);
            // A bad or stale process id throws here, before the ready file exists.
            using (var p = Process.GetProcessById(int.Parse(args[0])))
            {
                File.WriteAllText(readyPath, "ready");
                // Mono cannot wait on a process it did not start, so the exit is polled.
                var limite = DateTime.UtcNow.AddMinutes(2);
                while (!p.HasExited && DateTime.UtcNow < limite) Thread.Sleep(250);
                if (!p.HasExited)
                    throw new IOException("El punto de venta sigue abierto. Se canceló la actualización.");
            }
            // The POS has exited by now, so it is relaunched after the try block even if a later
            // step fails.
            started = true;
            var running = Process.GetProcessesByName("LavanderiaPOS");
            try
            {
                if (running.Length > 0) throw new IOException("Hay otra ventana de Mi Lavandería abierta. No se instalará mientras esté en uso.");
            }
            finally
            {
                // The handles are disposed whether or not the check throws.
                foreach (var other in running) other.Dispose();
            }
            using (var posLock = new Mutex(false, @"Global\Dalrarel.LavanderiaPOS.POS"))
            {
                bool posLocked = false;
                try { posLocked = posLock.WaitOne(0); }
                catch (AbandonedMutexException) { posLocked = true; }
                if (!posLocked) throw new IOException("Otra sesión tiene abierto Mi Lavandería. Ciérrala antes de actualizar.");
                // The mutex is only probed, then released at once, to confirm no other session
                // holds it.
                posLock.ReleaseMutex();
            }
            // FileShare.Read blocks writers until the method ends, so the second check covers the
            // same bytes that the installer runs.
            using var verifiedSetup = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
            UpdateTrust.VerifyFile(manifest, setup);
            using var install = Process.Start(new ProcessStartInfo(setup) {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES " +
                    $"/CLOSEAPPLICATIONS /LOGCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS " +
                    $"/DIR=\"{Path.GetDirectoryName(exe)}\" /LOG=\"{Path.Combine(work,"instalacion.log")}\""
            })!;
            // This waits for the installer with no time limit.
            install.WaitForExit();
            if (install.ExitCode != 0) throw new IOException($"Windows no completó la instalación (código {install.ExitCode}).");
            var installed = Version.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion!);
            if (installed < new Version(manifest.Version))
                throw new IOException("No se pudo confirmar la nueva versión instalada.");
            File.WriteAllText(Path.Combine(work, "resultado.log"), "OK: Mi Lavandería " + manifest.Version + " instalada.");
        }
        catch (Exception ex)
        {
            // A failure to write the log is ignored so the message box still appears.
            try { File.WriteAllText(Path.Combine(work, "resultado.log"), "ERROR: " + ex.Message); } catch {}
            MessageBox.Show("No se completó la actualización.\n\n" + ex.Message +
                "\n\nEl respaldo previo se conserva. Si el sistema no abre, contacta a soporte; no restaures datos antiguos mientras haya ventas nuevas.",
                "Mi Lavandería — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The mutex is released only if it was acquired, because ReleaseMutex throws for a
            // thread that doesn't own it.
            if (locked) updateLock.ReleaseMutex();
        }
        if (started)
        {
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! }); }
            catch (Exception ex)
            {
                MessageBox.Show("Abre Mi Lavandería desde su acceso directo.\n" + ex.Message);
            }
        }
    }
}
