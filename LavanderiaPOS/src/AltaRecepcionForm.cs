using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Alta de un artículo nuevo durante la recepción compartida, con el código escaneado. Aplica
    /// las mismas reglas que la recepción (RecepcionCompartidaService) antes de devolver Producto.
    /// </summary>
    public class AltaRecepcionForm : ModalForm
    {
        private TextBox _txtNombre, _txtCodigo, _txtPrecio;
        private ComboBox _cboCategoria, _cboUnidad;
        private Label _lblAviso;

        /// <summary>El artículo capturado, tras DialogResult.OK.</summary>
        public Servicio Producto { get; private set; }

        public AltaRecepcionForm(string codigo, List<Categoria> categorias) : base("Nuevo producto en la recepción", 460, 420)
        {
            int x = 16;
            Body.Controls.Add(Theme.Etiqueta("Nombre del producto", true, 10).Pos(x, 10));
            _txtNombre = Theme.TextBox(428);
            _txtNombre.Location = new Point(x, 34);
            _txtNombre.MaxLength = 140;
            _txtNombre.AccessibleName = "Nombre del producto";
            Body.Controls.Add(_txtNombre);

            Body.Controls.Add(Theme.Etiqueta("Código de barras", true, 10).Pos(x, 70));
            _txtCodigo = Theme.TextBox(260);
            _txtCodigo.Location = new Point(x, 94);
            _txtCodigo.MaxLength = 100;
            _txtCodigo.Text = codigo;
            _txtCodigo.AccessibleName = "Código de barras";
            Body.Controls.Add(_txtCodigo);

            Body.Controls.Add(Theme.Etiqueta("Categoría", true, 10).Pos(x, 130));
            _cboCategoria = new ComboBox { Location = new Point(x, 154), Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10), DisplayMember = "Nombre", AccessibleName = "Categoría" };
            _cboCategoria.Items.AddRange((categorias ?? new List<Categoria>()).Cast<object>().ToArray());
            Body.Controls.Add(_cboCategoria);

            Body.Controls.Add(Theme.Etiqueta("Se vende por", true, 10).Pos(x, 190));
            _cboUnidad = new ComboBox { Location = new Point(x, 214), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10), AccessibleName = "Unidad" };
            _cboUnidad.Items.AddRange(new object[] { "Pieza", "Kilo" });
            _cboUnidad.SelectedIndex = 0;
            Body.Controls.Add(_cboUnidad);

            Body.Controls.Add(Theme.Etiqueta("Precio de venta", true, 10).Pos(x + 190, 190));
            _txtPrecio = Theme.TextBox(140);
            _txtPrecio.Location = new Point(x + 190, 214);
            _txtPrecio.TextAlign = HorizontalAlignment.Right;
            _txtPrecio.Text = "0.00";
            _txtPrecio.AccessibleName = "Precio de venta";
            Body.Controls.Add(_txtPrecio);

            Body.Controls.Add(new Label
            {
                Text = "La cantidad y el costo de la factura se capturan después en la partida.",
                Location = new Point(x, 252), AutoSize = true, ForeColor = Theme.TextoTenue, Font = Theme.Fuente(8.5f)
            });
            _lblAviso = new Label { Location = new Point(x, 280), Size = new Size(428, 44), ForeColor = Theme.Rojo, Font = Theme.Fuente(9.5f, FontStyle.Bold), AccessibleName = "Aviso" };
            Body.Controls.Add(_lblAviso);

            BtnAceptar.Text = "Dar de alta";
            BtnAceptar.Click += (s, e) => Aceptar();
            Shown += (s, e) => _txtNombre.Focus();
        }

        private void Aceptar()
        {
            var nombre = _txtNombre.Text.Trim();
            var codigo = _txtCodigo.Text.Trim();
            // Los mismos mensajes que da la recepción al rechazar un alta.
            if (nombre.Length == 0 || nombre.Any(char.IsControl) || codigo.Length == 0 || codigo.Any(char.IsControl))
            {
                _lblAviso.Text = "Escribe el nombre y el código de barras del artículo.";
                return;
            }
            var categoria = _cboCategoria.SelectedItem as Categoria;
            decimal precio;
            if (categoria == null || !decimal.TryParse(_txtPrecio.Text.Replace("$", "").Trim(), out precio) || precio < 0 || precio > 999999999m)
            {
                _lblAviso.Text = "Revisa la categoría, el precio y la unidad del artículo.";
                return;
            }
            Producto = new Servicio
            {
                Nombre = nombre,
                CodigoBarras = codigo,
                CategoriaId = categoria.Id,
                Unidad = _cboUnidad.SelectedIndex == 1 ? "kg" : "pieza",
                Precio = precio
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
