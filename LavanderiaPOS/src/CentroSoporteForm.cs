/*
 * Shows a help window that works with or without a signed-in session. It offers three cards: a
 * browser chat, a local diagnostic tool and remote assistance. Each card button runs its action
 * through Try, so any failure becomes a message pointing to the help portal instead of an
 * unhandled exception. The diagnostic and remote actions look for installed programs on disk and
 * fall back to a section of the help portal when none qualifies. A summary with the application
 * version and session mode is shown and can be copied to the clipboard.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms;

public sealed class CentroSoporteForm : AppForm
{
    private const string Portal = "https://soporte.ayudapos.example/ayuda/";
    private readonly AppServices? _app;
    private readonly string _version;

    public CentroSoporteForm(AppServices? app)
    {
        _app = app;
        var info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
        // Only major.minor.build of the executable's file version is used, for example 2.3.1. The
        // version is escaped when it is placed in the chat address.
        _version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";

        Text = "Mi Lavandería — Necesito ayuda";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(740, 690);
        MinimumSize = new Size(560, 480);
        BackColor = AccessStyle.Soft;
        Font = Theme.Fuente(9.5f);

        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var stack = AccessStyle.Stack();
        stack.BackColor = AccessStyle.Soft;
        AccessStyle.Add(stack, AccessStyle.Copy("Estamos para ayudarte", 23, true));
        AccessStyle.Add(stack, AccessStyle.Copy("Cuéntanos qué necesitas. Puedes pedir ayuda sin iniciar sesión.", 10, false));

        AccessStyle.Add(stack, Card("Hablemos", "Resuelve tus dudas con nuestro equipo en el chat del navegador.", "Abrir chat de soporte", () => Open($"{Portal}?producto=lavanderia&version={Uri.EscapeDataString(_version)}"), true));
        AccessStyle.Add(stack, Card("Revisar mi sistema", "Genera un diagnóstico sin cambiar tus datos ni contraseñas. Tú decides si compartes el informe.", "Abrir diagnóstico", Diagnose));
        // The install check here only picks the button label. Remote checks again on click, so a
        // program installed in the meantime is still opened.
        AccessStyle.Add(stack, Card("Asistencia remota", "Comparte tu ID de RustDesk con soporte. Tú aceptas la conexión y puedes desconectarla al terminar.", RustDeskPath() is null ? "Preparar asistencia" : "Abrir RustDesk", Remote));

        var summary = $"Mi Lavandería {_version} · {Mode()}";
        AccessStyle.Add(stack, AccessStyle.Copy(summary, 9, false));
        var copy = new LinkLabel { Text = "Copiar información del equipo", AutoSize = true, LinkColor = AccessStyle.Accent, Margin = new Padding(0, 0, 0, 12) };
        // Clipboard access also goes through Try, and the link text changes only after a
        // successful copy.
        copy.Click += (_, _) => Try(() => { Clipboard.SetText(summary); copy.Text = "Información copiada"; });
        AccessStyle.Add(stack, copy);

        body.Controls.Add(stack);
        // Setting DialogResult to Cancel together with CancelButton lets Esc close the window.
        var closeButton = new Button { Text = "Volver", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.Cancel };
        closeButton.Click += (_, _) => Close();
        Controls.Add(body); Controls.Add(closeButton); CancelButton = closeButton;
    }

    private Control Card(string title, string description, string action, Action clicked, bool primary = false)
    {
        var panel = AccessStyle.Stack();
        panel.Padding = new Padding(20); panel.Margin = new Padding(0, 0, 0, 14);
        AccessStyle.Add(panel, AccessStyle.Copy(title, 15, true));
        AccessStyle.Add(panel, AccessStyle.Copy(description, 10, false));
        var button = AccessStyle.Action(action);
        // Only the primary card keeps the default action colours. The others get a soft background
        // with accent-coloured text.
        if (!primary) { button.SetColores(AccessStyle.Soft, Color.FromArgb(225, 221, 242)); button.ForeColor = AccessStyle.Accent; }
        button.Click += (_, _) => Try(clicked);
        AccessStyle.Add(panel, button);
        return panel;
    }

    /// <summary>
    /// Terminal takes precedence over Servidor when both flags are set.
    /// </summary>
    private string Mode() => _app is null ? "Sin sesión" : _app.EsTerminal ? "Terminal" : _app.EsServidor ? "Servidor" : "Equipo local";

    private void Diagnose()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Soporte", "LavanderiaPOS-Soporte.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dalrarel", "LavanderiaSoporte", "LavanderiaPOS-Soporte.exe")
        };
        // Candidates are tried in order, starting with the copy beside the application. The first
        // one whose files pass DiagnosticoActual wins.
        var exe = candidates.FirstOrDefault(DiagnosticoActual);
        if (exe is null)
        {
            Open($"{Portal}#diagnostico");
            return;
        }
        // UseShellExecute must be false for the environment variable to be passed to the process.
        // The database path is added only when a factory exists.
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        if (_app?.Factory is not null) start.EnvironmentVariables["LAVANDERIAPOS_DB"] = _app.Factory.DatabasePath;
        Process.Start(start);
    }

    private static bool DiagnosticoActual(string exe)
    {
        var minimo = new Version(1, 0, 2, 0);
        foreach (var archivo in new[] { exe, Path.Combine(Path.GetDirectoryName(exe)!, "Soporte.Core.dll") })
        {
            if (!File.Exists(archivo)) return false;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(archivo);
                if (new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) < minimo) return false;
            }
            catch { return false; }
        }
        return true;
    }

    private static string? RustDeskPath()
    {
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var path = Path.Combine(Environment.GetFolderPath(root), "RustDesk", "rustdesk.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private void Remote()
    {
        // Abrimos RustDesk si está instalado y, si no, la página de ayuda
        // con el procedimiento para conectarse.
        Open(RustDeskPath() ?? $"{Portal}#asistencia");
    }
    private static void Open(string destination)
    {
        // Shell execution lets the same call open a web address in the default browser or launch
        // an executable path. Exceptions not caught here go up to Try.
        try { Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true }); }
        // Mono halla xdg-open pero no lo ejecuta desde la ejecución por shell: se le pasa la dirección directo.
        catch (System.ComponentModel.Win32Exception) when (Type.GetType("Mono.Runtime") != null) { Process.Start("xdg-open", "\"" + destination + "\""); }
    }
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, $"No pudimos abrir esta opción. Puedes entrar a {Portal}\r\n\r\n{ex.Message}", "Centro de soporte", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
}
