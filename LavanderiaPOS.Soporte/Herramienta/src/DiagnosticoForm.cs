using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LavanderiaPOS.Soporte
{
    /// <summary>
    /// Muestra el informe de DatabaseSupport.Diagnose sin modificar la base; el usuario decide si
    /// lo guarda para compartirlo.
    /// </summary>
    internal sealed class DiagnosticoForm : Form
    {
        public DiagnosticoForm(string rutaBase)
        {
            Text = "Mi Lavandería — Diagnóstico del sistema";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 600);

            string informe;
            // Una base inexistente o ilegible muestra el mensaje del propio diagnóstico.
            try { informe = DatabaseSupport.Diagnose(rutaBase).Text(); }
            catch (Exception ex) { informe = ex.Message; }

            var texto = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font(FontFamily.GenericMonospace, 9.5f), Text = informe
            };
            var guardar = new Button { Text = "Guardar informe", Dock = DockStyle.Bottom, Height = 40 };
            guardar.Click += (_, _) =>
            {
                using (var dialogo = new SaveFileDialog { Filter = "Texto (*.txt)|*.txt", FileName = "diagnostico-lavanderia.txt" })
                    if (dialogo.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialogo.FileName, texto.Text);
            };
            Controls.Add(texto); Controls.Add(guardar);
            // Al abrir, el informe se muestra desde el principio y sin seleccionar.
            Shown += (_, _) => texto.Select(0, 0);
        }
    }
}
