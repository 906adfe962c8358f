/*
 * An inventory window that lists stockable products with their current and minimum stock, tinting
 * rows at or below the minimum. Each grid row's Tag holds the Servicio returned by the inventory
 * service, and Seleccion reads it back. Movimiento opens MovimientoInventarioForm, dispatches the
 * entered quantity and reason to Entrada, Salida or Ajustar, then reloads the grid. VerMovimientos
 * shows the last three months of movements in a message box, passing a null product id when
 * nothing is selected. MovimientoInventarioForm validates the quantity and exposes Cantidad and
 * Motivo only after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Inventario: existencias de productos y movimientos con kardex.</summary>
    public class InventarioForm : AppForm
    {
        private readonly AppServices _app;
        private DataGridView _grid;

        public InventarioForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            Cargar();
        }

        private void ConstruirUI()
        {
            Text = "Inventario";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(960, 580);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var header = Theme.Header("Inventario de productos");
            Controls.Add(header);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _grid.Columns.Add("producto", "Producto");
            _grid.Columns.Add("categoria", "Categoría");
            _grid.Columns.Add("stock", "Existencia");
            _grid.Columns.Add("minimo", "Mínimo");
            // A FillWeight of 45 against the default 100 of the text columns makes the numeric
            // columns proportionally narrower when columns share the grid width.
            _grid.Columns["stock"].FillWeight = 45f;
            _grid.Columns["minimo"].FillWeight = 45f;

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            body.Controls.Add(_grid);
            Controls.Add(body);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10), WrapContents = false };
            bar.Controls.Add(Btn("Nuevo producto", Theme.Verde, Theme.VerdeHover, (s, e) => NuevoProducto()));
            bar.Controls.Add(Btn("Entrada", Theme.Verde, Theme.VerdeHover, (s, e) => Movimiento("Entrada")));
            bar.Controls.Add(Btn("Salida", Theme.Primario, Theme.PrimarioOsc, (s, e) => Movimiento("Salida")));
            bar.Controls.Add(Btn("Ajuste", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Movimiento("Ajuste")));
            bar.Controls.Add(Btn("Movimientos", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => VerMovimientos()));
            bar.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (s, e) => Close()));
            Controls.Add(bar);

            // Moving the header to the back gives it the highest index, so it docks to the top
            // before the body fills the rest.
            header.SendToBack();
        }

        private Controls.FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            var btn = new Controls.FlatActionButton { Text = t, Size = new Size(130, 48), Margin = new Padding(6, 0, 6, 0) };
            btn.SetColores(b, h);
            btn.Click += onClick;
            return btn;
        }

        private void Cargar()
        {
            // Rows are rebuilt from scratch on every reload, after a new product or a movement, so
            // the current selection resets.
            _grid.Rows.Clear();
            foreach (var v in _app.InventarioSrv.Inventariables())
            {
                // "0.###" shows up to three decimals without trailing zeros: 2.500 becomes "2.5"
                // and 3 becomes "3".
                int i = _grid.Rows.Add(v.Nombre, v.CategoriaNombre, v.Stock.ToString("0.###"), v.StockMinimo.ToString("0.###"));
                _grid.Rows[i].Tag = v;
                // The comparison is <=, so a product whose stock equals its minimum (5 and 5) is
                // also tinted.
                if (v.Stock <= v.StockMinimo) _grid.Rows[i].DefaultCellStyle.BackColor = Theme.FilaRetraso;
            }
        }

        /// <summary>
        /// Returns null when there is no current row or its Tag is not a Servicio.
        /// </summary>
        private Servicio Seleccion() => _grid.CurrentRow?.Tag as Servicio;

        private void NuevoProducto()
        {
            using var f = new ProductoEditForm(_app, null, true);
            // The grid is reloaded only when the product editor returns OK.
            if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Movimiento(string tipo)
        {
            var s = Seleccion();
            if (s == null) { MessageBox.Show("Seleccione un producto."); return; }
            // For Ajuste the dialog asks for the new stock level and starts from the current
            // stock. For Entrada and Salida it asks for a quantity starting at 1.
            bool esAjuste = tipo == "Ajuste";
            using var f = new MovimientoInventarioForm(tipo + " — " + s.Nombre, esAjuste, s.Stock);
            if (f.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The tipo strings come from the button bar. Ajuste and Entrada are matched
                // explicitly, and any other value goes to Salida.
                if (esAjuste) _app.InventarioSrv.Ajustar(s.Id, f.Cantidad, f.Motivo);
                else if (tipo == "Entrada") _app.InventarioSrv.Entrada(s.Id, f.Cantidad, f.Motivo);
                else _app.InventarioSrv.Salida(s.Id, f.Cantidad, f.Motivo);
                // Reloads only after the service call succeeds. On an exception the message is
                // shown and the grid keeps its previous data.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void VerMovimientos()
        {
            var s = Seleccion();
            int? servicioId = s?.Id;
            // The window runs from three months before now until now. With nothing selected, s is
            // null and so is the id passed.
            var movs = _app.InventarioSrv.Movimientos(servicioId, DateTime.Now.AddMonths(-3), DateTime.Now);
            // Each line holds the date as dd/MM/yy HH:mm, the display text of the type, the
            // quantity, an arrow, the resulting stock and the product name.
            string texto = movs.Count == 0 ? "Sin movimientos." : string.Join(Environment.NewLine,
                movs.ConvertAll(m => m.Fecha.ToString("dd/MM/yy HH:mm") + "  " + TipoInventarioMovimiento.Display(m.Tipo) + "  " +
                                     m.Cantidad.ToString("0.###") + "  →  " + m.ExistenciaResultante.ToString("0.###") + "  " + m.ServicioNombre));
            MessageBox.Show(texto, "Movimientos de inventario" + (s != null ? " — " + s.Nombre : ""));
        }
    }

    /// <summary>Diálogo de captura de un movimiento de inventario.</summary>
    public class MovimientoInventarioForm : ModalForm
    {
        /// <summary>
        /// Controls the field label, the initial text and the validation rule in Aceptar.
        /// </summary>
        private readonly bool _esAjuste;
        private TextBox _txtCantidad;
        private TextBox _txtMotivo;

        public decimal Cantidad { get; private set; }
        public string Motivo { get; private set; }

        public MovimientoInventarioForm(string titulo, bool esAjuste, decimal existenciaActual) : base(titulo, 420, 300)
        {
            _esAjuste = esAjuste;

            Body.Controls.Add(new Label
            {
                Text = "Existencia actual: " + existenciaActual.ToString("0.###"),
                Location = new Point(20, 8), AutoSize = true,
                Font = Theme.Fuente(10f, FontStyle.Bold)
            });

            Body.Controls.Add(Theme.Etiqueta(esAjuste ? "Nueva existencia" : "Cantidad", true, 9.5f).Pos(20, 44));
            _txtCantidad = Theme.TextBox(160);
            _txtCantidad.Location = new Point(20, 68);
            _txtCantidad.TextAlign = HorizontalAlignment.Right;
            _txtCantidad.Font = Theme.Fuente(13f, FontStyle.Bold);
            // An adjustment starts from the current stock, so accepting it unchanged keeps the
            // same level. Other movements start from "1".
            _txtCantidad.Text = esAjuste ? existenciaActual.ToString("0.###") : "1";
            Body.Controls.Add(_txtCantidad);

            Body.Controls.Add(Theme.Etiqueta("Motivo", true, 9.5f).Pos(20, 116));
            _txtMotivo = Theme.TextBox(360);
            _txtMotivo.Location = new Point(20, 140);
            Body.Controls.Add(_txtMotivo);

            BtnAceptar.Text = "Aplicar";
            BtnAceptar.Click += (s, e) => Aceptar();
        }

        private void Aceptar()
        {
            // Unparsable text is always rejected, and so is any negative value. A movement also
            // needs a value above 0, while an adjustment allows 0 to set stock to zero. For
            // example, "0" passes for Ajuste but fails for Entrada.
            if (!decimal.TryParse(_txtCantidad.Text.Trim(), out var c) || (!_esAjuste && c <= 0) || c < 0)
            {
                MessageBox.Show("Cantidad inválida.");
                return;
            }
            // Cantidad and Motivo are assigned only on valid input, so the caller reads them only
            // after ShowDialog returns OK.
            Cantidad = c;
            Motivo = _txtMotivo.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
