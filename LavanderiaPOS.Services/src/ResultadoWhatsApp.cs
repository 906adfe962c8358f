namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Resultado de abrir WhatsApp. Via es "app" o "web"; Telefono, el número ya normalizado;
    /// Mensaje explica al operador por qué no se abrió.
    /// </summary>
    public class ResultadoWhatsApp
    {
        public bool Abierto { get; set; }
        public string Via { get; set; }
        public string Telefono { get; set; }
        public string Mensaje { get; set; }
    }
}
