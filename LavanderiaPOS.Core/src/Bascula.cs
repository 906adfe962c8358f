using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LavanderiaPOS.Core
{
    /// <summary>
    /// Interpreta las tramas de texto de una báscula serie, por ejemplo "ST,GS,+  1.250kg",
    /// "  2.50 lb" o "001.234". Los campos antes de la última coma son de estado (ST estable,
    /// US inestable, OL sobrecarga); el último trae el peso y, a veces, la unidad. Sin unidad en
    /// la trama se usa la configurada.
    /// </summary>
    public static class BasculaWeightParser
    {
        private const decimal KgPorLibra = 0.45359237m;
        private static readonly Regex Peso = new Regex(@"^([+-]?)\s*(\d+(?:\.\d*)?|\.\d+)\s*(kgs?|g|gr|lbs?)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>"kg", "g" o "lb"; null si la unidad no es una de ellas.</summary>
        public static string NormalizarUnidad(string unidad)
        {
            switch ((unidad ?? "").Trim().ToLowerInvariant())
            {
                case "kg": case "kgs": return "kg";
                case "g": case "gr": return "g";
                case "lb": case "lbs": return "lb";
                default: return null;
            }
        }

        /// <summary>
        /// Convierte una trama a kilos, redondeados a tres decimales. Devuelve false con el motivo
        /// en <paramref name="motivo"/> si la trama es inestable, negativa o no se reconoce.
        /// </summary>
        public static bool TryDeTrama(string trama, string unidad, out decimal kg, out string motivo)
        {
            kg = 0; motivo = null;
            string configurada = NormalizarUnidad(unidad);
            if (configurada == null) { motivo = "Selecciona kg, g o lb como unidad de la báscula."; return false; }
            // Quita STX/ETX y otros caracteres de control que algunas básculas agregan.
            var limpia = new StringBuilder();
            foreach (char c in trama ?? "") if (!char.IsControl(c)) limpia.Append(c);
            string texto = limpia.ToString().Trim();
            if (texto.Length == 0) { motivo = "La báscula envió una trama vacía."; return false; }

            string[] campos = texto.Split(',');
            for (int i = 0; i < campos.Length - 1; i++)
            {
                string estado = campos[i].Trim().ToUpperInvariant();
                if (estado == "US") { motivo = "Peso inestable: espera a que la báscula se estabilice."; return false; }
                if (estado == "OL") { motivo = "La báscula indica sobrecarga."; return false; }
            }

            var m = Peso.Match(campos[campos.Length - 1].Trim());
            if (!m.Success) { motivo = "Trama de báscula no reconocida: " + texto; return false; }
            decimal valor = decimal.Parse(m.Groups[2].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            if (m.Groups[1].Value == "-" && valor != 0) { motivo = "Peso negativo: retira la carga y pon la báscula en cero."; return false; }

            switch (m.Groups[3].Success ? NormalizarUnidad(m.Groups[3].Value) : configurada)
            {
                case "g": valor /= 1000m; break;
                case "lb": valor *= KgPorLibra; break;
            }
            kg = decimal.Round(valor, 3);
            return true;
        }
    }

    /// <summary>
    /// Junta los pedazos que llegan del puerto serie y entrega cada trama completa, terminada en
    /// CR o LF. Lo que queda sin terminar espera al siguiente pedazo.
    /// </summary>
    public sealed class BasculaFrameBuffer
    {
        private readonly StringBuilder _pendiente = new StringBuilder();

        public IEnumerable<string> Agregar(string chunk)
        {
            var tramas = new List<string>();
            foreach (char c in chunk ?? "")
            {
                if (c == '\r' || c == '\n')
                {
                    string trama = _pendiente.ToString();
                    if (trama.Trim().Length > 0) tramas.Add(trama);
                    _pendiente.Clear();
                }
                else _pendiente.Append(c);
            }
            return tramas;
        }
    }
}
