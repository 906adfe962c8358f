/*
 * Shows the log of sensitive actions for a date range, but only after the session passes the
 * "config.cambiar" permission check. The constructor builds the controls, then checks the
 * permission, then caches a map from user id to name once, then loads the grid. The Filtrar button
 * reloads using the current picker values. Cargar asks the Bitacora service for that range and
 * fills the grid, turning each user id into a name from the cached map.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms;

/// <summary>Bitácora de acciones sensibles con filtro por fechas.</summary>
public class BitacoraForm : AppForm
{
    private readonly AppServices _app;
    private DateTimePicker _desde = null!;
    private DateTimePicker _hasta = null!;
    private DataGridView _grid = null!;
    private Dictionary<int, string> _usuarios = null!;

    public BitacoraForm(AppServices app)
    {
        _app = app;
        ConstruirUI();
        // The controls are built before this check. On failure the message appears and the form
        // closes itself as soon as it is shown, and both the user map and the first load are
        // skipped.
        try { _app.Sesion.ExigirPermiso("config.cambiar"); }
        catch (Exception ex) { MessageBox.Show(ex.Message); Shown += (_, _) => Close(); return; }
        // The map is built once per form, so users created after opening show a blank name until
        // the form is reopened. If an id appears twice, the last name listed wins.
        _usuarios = new Dictionary<int, string>();
        foreach (var u in _app.Sesion.ListarUsuarios())
        {
            _usuarios[u.Id] = u.Nombre;
        }
        Cargar();
    }

    private void ConstruirUI()
    {
        Text = "Bitácora de acciones";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 560);
        BackColor = Theme.Fondo;
        Font = Theme.Fuente(9.5f);

        var header = Theme.Header("Bitácora de acciones");
        Controls.Add(header);

        var filtro = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new Padding(10) };
        filtro.Controls.Add(Theme.Etiqueta("Del:", true).Pos(10, 16));
        // The range defaults to the last seven days ending today.
        _desde = new DateTimePicker
        {
            Location = new Point(50, 12), Width = 140,
            Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7),
            Font = Theme.Fuente(10)
        };
        filtro.Controls.Add(_desde);
        filtro.Controls.Add(Theme.Etiqueta("al:", true).Pos(200, 16));
        _hasta = new DateTimePicker
        {
            Location = new Point(230, 12), Width = 140,
            Format = DateTimePickerFormat.Short, Value = DateTime.Today,
            Font = Theme.Fuente(10)
        };
        filtro.Controls.Add(_hasta);
        var btnFiltrar = new FlatActionButton { Text = "Filtrar", Size = new Size(100, 28), Location = new Point(390, 11) };
        btnFiltrar.SetColores(Theme.Primario, Theme.PrimarioOsc);
        btnFiltrar.Click += (_, _) => Cargar();
        filtro.Controls.Add(btnFiltrar);
        Controls.Add(filtro);

        _grid = new DataGridView { Dock = DockStyle.Fill };
        Theme.EstilizarGrid(_grid);
        _grid.Columns.Add("fecha", "Fecha");
        _grid.Columns.Add("usuario", "Usuario");
        _grid.Columns.Add("accion", "Acción");
        _grid.Columns.Add("entidad", "Entidad");
        _grid.Columns.Add("motivo", "Detalle / motivo");
        _grid.Columns["motivo"]!.FillWeight = 160;

        var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
        cuerpo.Controls.Add(_grid);
        Controls.Add(cuerpo);

        var pie = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
            BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10)
        };
        var btnCerrar = new FlatActionButton { Text = "Cerrar", Size = new Size(110, 38) };
        btnCerrar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
        btnCerrar.Click += (_, _) => Close();
        pie.Controls.Add(btnCerrar);
        Controls.Add(pie);

        // Sending the filter bar and then the header to the back makes them dock first. The header
        // sits at the very top, the filter bar sits under it, the footer docks next, and the Fill
        // panel with the grid takes only the space left.
        filtro.SendToBack();
        header.SendToBack();
    }

    private void Cargar()
    {
        if (_grid == null)
        {
            return;
        }
        _grid.Rows.Clear();
        var desde = _desde.Value.Date;
        // The start is midnight of its day, and the end is the last second of the chosen day. For
        // example, 15/03 becomes 15/03 23:59:59, so that whole day is included.
        var hasta = _hasta.Value.Date.AddDays(1).AddSeconds(-1);
        foreach (var b in _app.Bitacora.Listar(desde, hasta, 1000))
        {
            // Entries with no user id, or with an id missing from the cached map, show an empty
            // user cell.
            var usuario = "";
            if (b.UsuarioId.HasValue && _usuarios.ContainsKey(b.UsuarioId.Value))
            {
                usuario = _usuarios[b.UsuarioId.Value];
            }
            _grid.Rows.Add(b.Fecha.ToString("dd/MM/yyyy HH:mm"), usuario, b.Accion, b.Entidad, b.Motivo);
        }
    }
}
