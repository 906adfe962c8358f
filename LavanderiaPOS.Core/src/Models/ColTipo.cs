namespace LavanderiaPOS.Core.Models
{
    /// <summary>
    /// Tipo de una columna de reporte; sólo decide cómo se muestra, nunca se guarda. Los nombres
    /// que usan las pantallas (Numero, Moneda, DateTime) son otros nombres de los mismos tipos.
    /// </summary>
    public enum ColTipo
    {
        Texto,
        Entero,
        Cantidad,
        Dinero,
        Decimal2,
        Porcenta,
        Fecha,
        FechaHora,
        Numero = Cantidad,
        Moneda = Dinero,
        DateTime = FechaHora
    }
}
