using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.Tests.Formularios
{
    /// <summary>
    /// Contesta en orden las ventanas modales que abre la pantalla bajo prueba (ShowDialog no regresa hasta que se
    /// cierran): cada MessageBox se anota en Avisos y se contesta con Respuesta; cada otra ventana recibe el siguiente
    /// paso, que corre en el ciclo de mensajes de esa ventana (no en el reloj) y puede abrir otra. Si un paso falla,
    /// o la ventana sigue abierta 15 s después, se cierra y la falla queda en Falla: la prueba falla, no se cuelga.
    /// </summary>
    internal sealed class Modales : IDisposable
    {
        private readonly Queue<Action<Form>> _pasos;
        private readonly Dictionary<Form, DateTime> _vistas = new Dictionary<Form, DateTime>();
        private readonly Timer _reloj = new Timer { Interval = 40 };
        public readonly List<string> Avisos = new List<string>();
        public DialogResult Respuesta = DialogResult.Yes;
        public Exception Falla { get; private set; }

        public Modales(params Action<Form>[] pasos)
        {
            _pasos = new Queue<Action<Form>>(pasos);
            _reloj.Tick += (s, e) =>
            {
                foreach (var vieja in _vistas.Where(v => v.Key.Visible && DateTime.Now - v.Value > TimeSpan.FromSeconds(15)).ToList())
                {
                    Falla = Falla ?? new TimeoutException(vieja.Key.GetType().Name + " siguió abierta.");
                    _vistas[vieja.Key] = DateTime.MaxValue;
                    vieja.Key.Close();
                }
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !_vistas.ContainsKey(x));
                if (f == null) return;
                _vistas[f] = DateTime.Now;
                f.BeginInvoke(new Action(() => Contestar(f)));
            };
            _reloj.Start();
        }

        private void Contestar(Form f)
        {
            try
            {
                if (f.GetType().Name == "MessageBoxForm")
                {
                    // Mono dibuja el texto del MessageBox (no hay etiqueta que leer) y rotula sus botones en inglés.
                    Avisos.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    var botones = Pantalla.Controles(f).OfType<Button>().ToList();
                    (botones.FirstOrDefault(b => b.Text == Respuesta.ToString()) ?? botones.First()).PerformClick();
                }
                else if (_pasos.Count > 0) _pasos.Dequeue()(f);
                else throw new InvalidOperationException("Se abrió " + f.GetType().Name + " sin un paso que la atienda.");
            }
            catch (Exception ex) { Falla = Falla ?? ex; f.Close(); }
        }

        public void Dispose() => _reloj.Dispose();

        /// <summary>Pulsa el botón, enlace o mosaico con ese texto (o su primera línea) o nombre, y deja correr lo que abra.</summary>
        public static void Pulsar(Control v, string texto)
        {
            var c = Pantalla.Controles(v).First(x => (x is Button || x is LinkLabel || x is CatalogTile)
                && (x.Text == texto || x.Text.StartsWith(texto + "\n") || x.Name == texto || (x as CatalogTile)?.Titulo == texto));
            if (c is Button b) b.PerformClick();
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>Escribe en las cajas de texto de la ventana, en el orden en que se agregaron; null salta una.</summary>
        public static void Escribir(Control v, params string[] textos)
        {
            var cajas = Pantalla.Controles(v).OfType<TextBox>().ToList();
            for (int i = 0; i < textos.Length; i++) if (textos[i] != null) cajas[i].Text = textos[i];
        }

        public static void EscribirEn(Control v, string nombre, string texto)
            => Pantalla.Controles(v).OfType<TextBox>().First(t => t.Name == nombre || t.AccessibleName == nombre).Text = texto;

        /// <summary>Elige en la lista desplegable que lo tiene el elemento con ese texto.</summary>
        public static void Elegir(Control v, string item)
        {
            var combo = Pantalla.Controles(v).OfType<ComboBox>().First(c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == item));
            combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => combo.GetItemText(i) == item);
        }

        public static List<DataGridViewRow> Filas(Control v) => Pantalla.Controles(v).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().ToList();

        /// <summary>
        /// En el diálogo de archivo de Mono (abrir o guardar): abre la carpeta de la ruta, escribe la ruta en la caja del
        /// nombre de archivo y acepta. Mono rechaza el nombre si no existe la carpeta que muestra el diálogo, y con lo que
        /// recuerda en ~/.mono/mwf_config puede mostrar ~/Desktop, que aquí no existe.
        /// </summary>
        public static void ElegirArchivo(Form dialogo, string ruta)
        {
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Instance;
            var archivo = dialogo.GetType().GetField("owner", privado).GetValue(dialogo);
            var vista = typeof(FileDialog).GetField("mwfFileView", privado).GetValue(archivo);
            vista.GetType().GetMethod("ChangeDirectory", new[] { typeof(object), typeof(string) }).Invoke(vista, new object[] { null, System.IO.Path.GetDirectoryName(ruta) });
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", privado).GetValue(archivo)).Text = ruta;
            ((Button)typeof(FileDialog).GetField("openSaveButton", privado).GetValue(archivo)).PerformClick();
        }
    }
}
