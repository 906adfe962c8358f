/*
 * Runs a cash count and closing. The form asks the cash service for the expected totals and lists
 * them, and compares them live with the cash the user types in. Close stays disabled until the
 * count parses as a non-negative amount. Registering an expense opens GastoRapidoForm, records an
 * outflow, then recalculates. Closing asks for confirmation, calls the service and prints the
 * closing ticket when a default printer is set. The form then closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using LavanderiaPOS.Services.Tickets;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.UI.Forms;

/// <summary>Arqueo y corte de caja con desglose por método de pago.</summary>
public class CorteCajaForm : ModalForm
{
    private readonly AppServices _app;
    /// <summary>
    /// Replaced on every CalcularYMostrar; ActualizarDiferencia and the table read from it.
    /// </summary>
    private LavanderiaPOS.Core.Models.CajaCorte _arqueo = null!;
    private TableLayoutPanel _tabla = null!;
    private TextBox _txtContado = null!;
    private Label _lblDiferencia = null!;

    public CorteCajaForm(AppServices app)
        : base("Arqueo / Corte de caja", 480, 690)
    {
        _app = app;
        ConstruirCuerpo();
        BtnAceptar.Text = "Cerrar caja";
        BtnAceptar.Click += (s, e) => CerrarCaja();
        // Runs after the body exists. ActualizarDiferencia tolerates a null _arqueo for any
        // TextChanged raised before this first calculation.
        CalcularYMostrar();
    }

    private void ConstruirCuerpo()
    {
        _tabla = new TableLayoutPanel
        {
            Location = new Point(16, 6),
            Size = new Size(440, 360),
            ColumnCount = 2,
            BackColor = Color.White
        };
        // Two columns: Fila adds a label then its value, so each pair lands on one row.
        _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        Body.Controls.Add(_tabla);

        // Gasto / retiro
        var btnGasto = new FlatActionButton
        {
            Text = "Registrar gasto / retiro",
            Size = new Size(230, 36),
            Location = new Point(16, 384)
        };
        btnGasto.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
        btnGasto.Click += (s, e) => RegistrarGasto();
        Body.Controls.Add(btnGasto);

        // Conteo real
        var pnlConteo = new Panel
        {
            Location = new Point(16, 436),
            Size = new Size(440, 86),
            BackColor = Color.FromArgb(248, 250, 252)
        };
        pnlConteo.Controls.Add(Theme.Etiqueta("Efectivo contado", true, 11f).Pos(12, 10));
        _txtContado = Theme.TextBox(180);
        _txtContado.Location = new Point(12, 38);
        _txtContado.Text = "";
        _txtContado.TextAlign = HorizontalAlignment.Right;
        _txtContado.Font = Theme.Fuente(16, FontStyle.Bold);
        _txtContado.TextChanged += (s, e) => ActualizarDiferencia();
        pnlConteo.Controls.Add(_txtContado);

        pnlConteo.Controls.Add(Theme.Etiqueta("Diferencia", true, 11f).Pos(230, 10));
        _lblDiferencia = new Label
        {
            Location = new Point(230, 38),
            AutoSize = true,
            Font = Theme.Fuente(16, FontStyle.Bold)
        };
        pnlConteo.Controls.Add(_lblDiferencia);

        Body.Controls.Add(pnlConteo);
    }

    private void Fila(string etiqueta, decimal valor, bool destacar = false)
    {
        var colorTexto = destacar ? Theme.PrimarioOsc : Theme.Texto;
        var fuente = destacar ? 12f : 10f;
        var style = destacar ? FontStyle.Bold : FontStyle.Regular;

        var lblE = new Label
        {
            Text = etiqueta,
            AutoSize = true,
            ForeColor = colorTexto,
            Font = Theme.Fuente(fuente, style),
            Margin = new Padding(2, destacar ? 8 : 4, 2, 4)
        };
        var lblV = new Label
        {
            Text = valor.ToString("$0.00"),
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleRight,
            Dock = DockStyle.Right,
            ForeColor = colorTexto,
            Font = Theme.Fuente(fuente, style),
            Margin = new Padding(2, destacar ? 8 : 4, 2, 4)
        };
        _tabla.Controls.Add(lblE);
        _tabla.Controls.Add(lblV);
    }

    private void CalcularYMostrar()
    {
        _arqueo = _app.CajaSrv.CalcularArqueo();
        // Clearing before re-adding keeps rows from piling up after an expense triggers a
        // recalculation.
        _tabla.Controls.Clear();

        Fila("Fondo inicial", _arqueo.FondoInicial);
        Fila("Ventas en efectivo", _arqueo.VentasEfectivo);
        Fila("Ventas con tarjeta", _arqueo.VentasTarjeta);
        Fila("Ventas a crédito", _arqueo.VentasCredito);
        Fila("Abonos recibidos", _arqueo.Abonos);
        // The cash/card breakdown of payments appears only when either part is non-zero.
        if (_arqueo.AbonosEfectivo > 0 || _arqueo.AbonosTarjeta > 0)
        {
            Fila("      · en efectivo", _arqueo.AbonosEfectivo);
            Fila("      · con tarjeta", _arqueo.AbonosTarjeta);
        }
        Fila("Cortesías", _arqueo.Cortesias);
        Fila("Descuentos", _arqueo.Descuentos);
        Fila("Gastos / retiros", _arqueo.Gastos);
        // The expected total comes from the service as is; the form does not add the rows itself.
        Fila("EFECTIVO ESPERADO", _arqueo.TotalEsperado, destacar: true);

        ActualizarDiferencia();
    }

    private void ActualizarDiferencia()
    {
        decimal contado = 0;
        // Without a calculation or a valid count, the difference is hidden and closing is blocked.
        var listo = _arqueo is not null && LeerContado(out contado);
        _lblDiferencia.Visible = listo;
        BtnAceptar.Enabled = listo;
        if (!listo) { _lblDiferencia.Text = ""; return; }
        // Counted minus expected: expected 1500.00 and counted 1480.00 shows -20.00 in red; only
        // an exact match is green.
        var dif = contado - _arqueo!.TotalEsperado;
        _lblDiferencia.Text = dif.ToString("$0.00");
        _lblDiferencia.ForeColor = dif == 0 ? Theme.Verde : Theme.Rojo;
    }

    private bool LeerContado(out decimal contado)
    {
        // Strips "$" and spaces, parses with the current culture and rejects negatives, so "$ 250"
        // reads as 250 and "-5" is invalid.
        return decimal.TryParse(_txtContado.Text.Replace("$", "").Trim(), out contado) && contado >= 0;
    }

    private void RegistrarGasto()
    {
        using var f = new GastoRapidoForm();
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            try
            {
                // Records the amount as a cash outflow, then recalculates so the expenses row and
                // the expected cash update. On failure the message is shown and the table is left
                // as it was.
                _app.CajaSrv.RegistrarMovimiento(TipoMovimientoCaja.Salida, f.Concepto, f.Monto);
                CalcularYMostrar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void CerrarCaja()
    {
        // Checked again here as well as through the enabled state, before the irreversible
        // confirmation.
        if (!LeerContado(out var contado))
        {
            MessageBox.Show("Ingrese el efectivo contado.");
            return;
        }
        if (MessageBox.Show("¿Cerrar la caja? Esta acción no se puede deshacer.",
            "Confirmar corte", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            var corte = _app.CajaSrv.CerrarCaja(contado, "");
            // Printing happens before the result message. ImprimirCorte swallows its own errors,
            // so a printer problem never turns a completed close into a reported failure.
            ImprimirCorte(corte);
            MessageBox.Show(
                "Caja cerrada. Diferencia: " + corte.Diferencia.ToString("$0.00"),
                "Corte realizado", MessageBoxButtons.OK,
                corte.Diferencia == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo cerrar la caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ImprimirCorte(CajaCorte corte)
    {
        try
        {
            var ticket = _app.ConfiguracionSrv.ObtenerTicket();
            // Without a default printer, no ticket is printed.
            if (string.IsNullOrEmpty(ticket.ImpresoraPredeterminada)) return;
            var negocio = _app.ConfiguracionSrv.ObtenerNegocio();
            var renderer = new TicketRenderer();
            renderer.Imprimir(renderer.Corte(corte, negocio, ticket, _app.UsuarioActual?.Nombre ?? ""));
        }
        catch { }
    }
}

/// <summary>Diálogo rápido para registrar un gasto / retiro.</summary>
public class GastoRapidoForm : ModalForm
{
    private TextBox _txtConcepto = null!;
    private TextBox _txtMonto = null!;
    public string Concepto { get; private set; } = "";
    public decimal Monto { get; private set; }

    public GastoRapidoForm()
        : base("Gasto / Retiro de caja", 400, 260)
    {
        _txtConcepto = Theme.TextBox(340);
        _txtConcepto.Location = new Point(20, 36);

        _txtMonto = Theme.TextBox(160);
        _txtMonto.Location = new Point(20, 108);
        _txtMonto.TextAlign = HorizontalAlignment.Right;
        _txtMonto.Text = "0.00";

        Body.Controls.Add(Theme.Etiqueta("Concepto", true).Pos(20, 12));
        Body.Controls.Add(_txtConcepto);
        Body.Controls.Add(Theme.Etiqueta("Monto", true).Pos(20, 84));
        Body.Controls.Add(_txtMonto);

        BtnAceptar.Text = "Registrar";
        BtnAceptar.Click += (s, e) => Aceptar();
    }

    /// <summary>
    /// Concept must be non-blank and the amount positive after removing "$". Concepto and Monto are
    /// set only on success, so callers read them only after OK.
    /// </summary>
    private void Aceptar()
    {
        if (string.IsNullOrWhiteSpace(_txtConcepto.Text)) { MessageBox.Show("Capture el concepto."); return; }
        if (!decimal.TryParse(_txtMonto.Text.Replace("$", "").Trim(), out var m) || m <= 0)
        { MessageBox.Show("Monto inválido."); return; }
        Concepto = _txtConcepto.Text.Trim();
        Monto = m;
        DialogResult = DialogResult.OK;
        Close();
    }
}
