/*
 * Lists the catalogue categories and opens a modal editor to create or change one. Each row keeps
 * its Categoria object in its Tag, and double-clicking a row or pressing Editar reads it back.
 * Editar hands the editor a freshly fetched copy, or null for a new category. The editor writes
 * its fields into that object, then calls create when the Id is 0 and update otherwise. Only an OK
 * result makes the list reload from the service.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms;

/// <summary>Lista de categorías del catálogo (ropa y artículos); alta y edición.</summary>
public class CategoriasForm : AppForm
{
    private readonly AppServices _app;
    private DataGridView _grid = null!;

    public CategoriasForm(AppServices app)
    {
        _app = app;
        ConstruirUI();
        Cargar();
    }

    private void ConstruirUI()
    {
        Text = "Categorías";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 520);
        BackColor = Theme.Fondo;
        Font = Theme.Fuente(9.5f);

        var header = Theme.Header("Categorías del catálogo");
        Controls.Add(header);

        _grid = new DataGridView { Dock = DockStyle.Fill };
        Theme.EstilizarGrid(_grid);
        _grid.Columns.Add("nombre", "Nombre");
        _grid.Columns.Add("orden", "Orden");
        _grid.Columns.Add("activo", "Activa");
        _grid.Columns.Add("maquila", "Maquila");
        _grid.Columns["orden"]!.FillWeight = 35;
        _grid.Columns["activo"]!.FillWeight = 35;
        _grid.Columns["maquila"]!.FillWeight = 35;
        // Clicks on the column header give RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                Editar(Seleccion());
            }
        };

        var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
        cuerpo.Controls.Add(_grid);
        Controls.Add(cuerpo);

        var pie = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(236, 239, 241),
            Padding = new Padding(10), WrapContents = false
        };
        pie.Controls.Add(Btn("Nueva categoría", Theme.Verde, Theme.VerdeHover, (_, _) => Editar(null)));
        // With no current row, Seleccion returns null and there is nothing to edit.
        pie.Controls.Add(Btn("Editar", Theme.Primario, Theme.PrimarioOsc, (_, _) => { var c = Seleccion(); if (c != null) Editar(c); }));
        pie.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), (_, _) => Close()));
        Controls.Add(pie);

        // Sending the header to the back makes it dock first, at the very top. The footer, added
        // after the body, docks before the Fill body, which takes the remaining space.
        header.SendToBack();
    }

    private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
    {
        var x = new FlatActionButton { Text = t, Size = new Size(150, 44), Margin = new Padding(6, 0, 6, 0) };
        x.SetColores(b, h);
        x.Click += onClick;
        return x;
    }

    private void Cargar()
    {
        _grid.Rows.Clear();
        foreach (var c in _app.CatalogoSrv.Categorias(false))
        {
            // Activa shows Sí or No, while Maquila shows Sí or stays blank. The Tag keeps the
            // Categoria so Seleccion can find it without asking the service again.
            var idx = _grid.Rows.Add(c.Nombre, c.Orden, c.Activo ? "Sí" : "No", c.Maquila ? "Sí" : "");
            _grid.Rows[idx].Tag = c;
            // Only the name cell is painted with the category colour, with black or white text
            // chosen by Contraste.
            var col = ParseColor(c.Color);
            _grid.Rows[idx].Cells["nombre"].Style.BackColor = col;
            _grid.Rows[idx].Cells["nombre"].Style.ForeColor = Contraste(col);
            // Inactive categories that come back stay in the list but are drawn in the faint text
            // colour.
            if (!c.Activo)
            {
                _grid.Rows[idx].DefaultCellStyle.ForeColor = Theme.TextoTenue;
            }
        }
    }

    private Categoria? Seleccion() => _grid.CurrentRow?.Tag as Categoria;

    private void Editar(Categoria? c)
    {
        // The editor gets the stored category, so a failed save leaves the row's object as it was.
        using var f = new CategoriaEditForm(_app, c == null ? null : _app.CatalogoSrv.ObtenerCategoria(c.Id));
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            Cargar();
        }
    }

    /// <summary>
    /// A null, empty or unreadable colour string falls back to the theme's primary colour. Any
    /// parse exception is swallowed and the fallback is returned.
    /// </summary>
    private static Color ParseColor(string? hex)
    {
        try
        {
            if (!string.IsNullOrEmpty(hex))
            {
                return ColorTranslator.FromHtml(hex);
            }
        }
        catch { }
        return Theme.Primario;
    }

    /// <summary>
    /// Uses weighted brightness from 0 to 1, and anything above 0.6 gets black text. For example,
    /// #1E88E5 is (30,136,229): 8.97 + 79.83 + 26.11 = 114.91, and 114.91 / 255 ≈ 0.45, so it gets
    /// white text. Yellow (255,255,0) gives ≈ 0.89, so it gets black text.
    /// </summary>
    private static Color Contraste(Color c)
    {
        var l = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255d;
        return l > 0.6 ? Color.Black : Color.White;
    }
}

/// <summary>Alta o edición de una categoría: nombre, color, orden y estado.</summary>
public class CategoriaEditForm : ModalForm
{
    private readonly AppServices _app;
    private readonly Categoria _cat;
    private TextBox _nombre = null!;
    private TextBox _orden = null!;
    private CheckBox _chkActivo = null!;
    private CheckBox _chkMaquila = null!;
    private Panel _colorPreview = null!;
    private string _colorHex;

    public CategoriaEditForm(AppServices app, Categoria? c) : base(c == null ? "Nueva categoría" : "Editar categoría", 440, 400)
    {
        _app = app;
        // A new category starts active, with order 0 and colour #1E88E5. A stored category with no
        // colour also gets that colour in the editor.
        _cat = c ?? new Categoria { Activo = true, Color = "#1E88E5", Orden = 0 };
        _colorHex = string.IsNullOrEmpty(_cat.Color) ? "#1E88E5" : _cat.Color!;
        ConstruirCuerpo();
        BtnAceptar.Text = "Guardar";
        BtnAceptar.Click += (_, _) => Guardar();
    }

    private void ConstruirCuerpo()
    {
        var y = 8;
        Body.Controls.Add(Theme.Etiqueta("Nombre *", true).Pos(16, y));
        _nombre = Theme.TextBox(380);
        _nombre.Location = new Point(16, y + 22);
        _nombre.Text = _cat.Nombre ?? "";
        Body.Controls.Add(_nombre);

        y += 58;
        Body.Controls.Add(Theme.Etiqueta("Color", true).Pos(16, y));
        _colorPreview = new Panel { Location = new Point(16, y + 22), Size = new Size(60, 32), BackColor = ParseColor(_colorHex), BorderStyle = BorderStyle.FixedSingle };
        var btnColor = new Button { Text = "Elegir color...", Location = new Point(86, y + 21), Size = new Size(130, 32), Font = Theme.Fuente(9) };
        btnColor.Click += (_, _) => ElegirColor();
        Body.Controls.Add(_colorPreview);
        Body.Controls.Add(btnColor);

        y += 64;
        Body.Controls.Add(Theme.Etiqueta("Orden (posición en la lista)", true).Pos(16, y));
        _orden = Theme.TextBox(80);
        _orden.Location = new Point(16, y + 22);
        _orden.Text = _cat.Orden.ToString();
        _orden.TextAlign = HorizontalAlignment.Right;
        Body.Controls.Add(_orden);

        y += 58;
        // A new category (Id 0) always starts checked, while an existing one shows its stored
        // state.
        _chkActivo = new CheckBox
        {
            Text = "Activa (visible en Recibir)", Location = new Point(16, y), AutoSize = true,
            Checked = _cat.Id == 0 || _cat.Activo, Font = Theme.Fuente(9.5f)
        };
        Body.Controls.Add(_chkActivo);

        y += 30;
        _chkMaquila = new CheckBox
        {
            Text = "Se envía a maquila (tintorería externa)", Location = new Point(16, y), AutoSize = true,
            Checked = _cat.Maquila, Font = Theme.Fuente(9.5f)
        };
        Body.Controls.Add(_chkMaquila);

        y += 24;
        Body.Controls.Add(new Label
        {
            Text = "Las prendas de esta categoría aparecen en \"Tintorería\" para armar la relación de envío a otra sucursal.",
            Location = new Point(34, y), Size = new Size(380, 34), Font = Theme.Fuente(8.5f), ForeColor = Theme.TextoTenue
        });
    }

    private void ElegirColor()
    {
        using var d = new ColorDialog { Color = ParseColor(_colorHex), FullOpen = true };
        if (d.ShowDialog(this) == DialogResult.OK)
        {
            // The picked colour is kept as an HTML colour string, which ParseColor reads back. It
            // reaches the category only on Guardar, and cancelling the dialog keeps the previous
            // colour.
            _colorHex = ColorTranslator.ToHtml(d.Color);
            _colorPreview.BackColor = d.Color;
        }
    }

    private void Guardar()
    {
        if (string.IsNullOrWhiteSpace(_nombre.Text))
        {
            MessageBox.Show("Capture el nombre de la categoría.");
            return;
        }
        // A blank or non-numeric order is saved as 0, because TryParse leaves the out value at 0
        // on failure. For example, "3a" gives 0.
        int.TryParse(_orden.Text.Trim(), out int orden);
        // The fields are copied into _cat before the service call. If the call throws, the object
        // already holds the edited values and the dialog stays open for another try.
        try
        {
            _cat.Nombre = _nombre.Text.Trim();
            _cat.Color = _colorHex;
            _cat.Orden = orden;
            _cat.Activo = _chkActivo.Checked;
            _cat.Maquila = _chkMaquila.Checked;
            // An Id of 0 marks a category that is not stored yet.
            if (_cat.Id == 0)
            {
                _app.CatalogoSrv.CrearCategoria(_cat);
            }
            else
            {
                _app.CatalogoSrv.ActualizarCategoria(_cat);
            }
            // This OK result is what makes CategoriasForm reload its list.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo guardar");
        }
    }

    private static Color ParseColor(string? hex)
    {
        try
        {
            if (!string.IsNullOrEmpty(hex))
            {
                return ColorTranslator.FromHtml(hex);
            }
        }
        catch { }
        return Theme.Primario;
    }
}
