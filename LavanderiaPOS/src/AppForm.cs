using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Formulario base: aplica el ícono de la app y limita su tamaño al área visible del monitor.</summary>
    public class AppForm : Form
    {
        /// <summary>
        /// Shared by every form, so the executable's icon is extracted only once per process.
        /// </summary>
        static Icon _iconoApp;

        protected AppForm()
        {
            try
            {
                _iconoApp ??= Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (_iconoApp != null) Icon = _iconoApp;
            }
            catch
            {
                // El ícono es solo cosmético; no debe impedir abrir el formulario.
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            AjustarAlMonitor();
        }

        protected void AjustarAlMonitor() => AjustarAlMonitor(this, HabilitarScroll);

        /// <summary>
        /// Evita que una ventana pase de la barra de Windows o nazca fuera del escritorio.
        /// </summary>
        internal static void AjustarAlMonitor(Form form, Action habilitarScroll)
        {
            // Maximized or minimized windows are left untouched.
            if (form.WindowState != FormWindowState.Normal || !form.TopLevel) return;

            var area = Screen.FromControl(form).WorkingArea;
            // A 16 px margin is kept inside the working area. For example, a 1024x768 form on a
            // 1366x728 area becomes 1024x712.
            int maximoAncho = Math.Min(form.Width, area.Width - 16);
            int maximoAlto = Math.Min(form.Height, area.Height - 16);
            if (maximoAncho != form.Width || maximoAlto != form.Height)
            {
                // Scrolling is enabled so content cut off by the smaller size can still be
                // reached.
                habilitarScroll();
                // Cleared first, because a MinimumSize larger than the new size would stop the
                // shrink.
                form.MinimumSize = Size.Empty;
                form.Size = new Size(maximoAncho, maximoAlto);
            }

            // Math.Max keeps the top-left corner inside the working area even when the form is
            // still wider or taller than it.
            form.Location = new Point(
                area.Left + Math.Max(0, (area.Width - form.Width) / 2),
                area.Top + Math.Max(0, (area.Height - form.Height) / 2));
        }

        protected virtual void HabilitarScroll() => AutoScroll = true;
    }
}
