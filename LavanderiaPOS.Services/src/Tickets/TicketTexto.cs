using System;
using System.Collections.Generic;
using System.Text;

namespace LavanderiaPOS.Services.Tickets
{
    /// <summary>
    /// Serializa un <see cref="TicketDocument"/> a texto plano, para enviarlo por
    /// canales que imprimen en bruto (WhatsApp, SMS, correo). Las líneas a dos columnas
    /// se envuelven aquí al ancho de <see cref="Columnas"/> y el importe queda a la
    /// derecha como en el ticket impreso.
    ///
    /// WhatsApp muestra texto monoespaciado dentro de comillas invertidas triples, así
    /// que los bloques de texto plano se rodean con cercas triples: dentro del cerco las
    /// espacios se conservan, de modo que la columna derecha del total no se desplaza.
    /// La negrita (*texto*) sólo existe fuera del cerco. Las líneas sin dos columnas
    /// (DosColumnas=false) no necesitan el cerco.
    /// </summary>
    public static class TicketTexto
    {
        /// <summary>
        /// Ancho de línea dentro del cerco de WhatsApp (monoespaciado) y en la ventana
        /// de SMS/correo.
        /// </summary>
        public const int Columnas = 30;

        const string Separador = "------------------------------"; // 30

        /// <param name="omitirGrupo">
        /// Si no es nulo, se omiten las líneas con ese Grupo. Lo usa GenerarAcotado
        /// para recortar primero lo que no pertenece al cuerpo del ticket (políticas de
        /// servicio) cuando se excede el límite de un canal; el comportamiento por
        /// defecto (null) no cambia nada.
        /// </param>
        public static string Generar(TicketDocument doc, string omitirGrupo = null)
        {
            if (doc == null) return "";
            var salida = new List<string>();
            var bloque = new List<string>();                  // líneas monoespaciadas bajo la cerca

            Action volcarBloque = () =>
            {
                if (bloque.Count == 0) return;
                salida.Add("```");
                salida.AddRange(bloque);
                salida.Add("```");
                bloque.Clear();
            };

            bool seOmitioAlgo = false;
            foreach (var l in doc.Lineas)
            {
                if (omitirGrupo != null && l.Grupo == omitirGrupo)
                {
                    seOmitioAlgo = true;
                    continue;
                }
                if (l.DosColumnas)                            // dentro de la cerca
                {
                    bloque.AddRange(DosColumnas(l.ColIzq, l.ColDer, Columnas));
                    continue;
                }
                volcarBloque();                               // sale de la cerca
                if (l.Salto) { salida.Add(""); continue; }
                if (l.Separador) { salida.Add(Separador); continue; }
                string t = Limpiar(l.Texto);
                if (t.Length == 0) { salida.Add(""); continue; }
                salida.Add(l.Bold ? Negrita(t) : t);
            }
            volcarBloque();
            if (seOmitioAlgo && omitirGrupo == "politicas")
                salida.Add("Políticas de servicio: consulte su ticket impreso.");
            return Compactar(salida);
        }

        /// <summary>
        /// Como <see cref="Generar"/>, pero se asegura de no exceder
        /// <paramref name="maxCaracteres"/>: si el ticket se pasa del límite, primero
        /// quita las políticas de servicio (conservando la cabecera, las partidas y el
        /// total, que son el cuerpo del ticket); como último recurso, recorta el texto
        /// cuidando no cortar una cerca de código a la mitad.
        /// </summary>
        public static string GenerarAcotado(TicketDocument doc, int maxCaracteres)
        {
            string txt = Generar(doc);
            if (txt.Length <= maxCaracteres) return txt;
            txt = Generar(doc, "politicas");
            if (txt.Length <= maxCaracteres) return txt;
            return Recortar(txt, maxCaracteres);
        }

        /// <summary>
        /// Recorta un texto al límite exacto de caracteres, añadiendo «…» cuando hubo
        /// corte. Si el corte deja una cerca de código sin cerrar (número impar de
        /// «```»), la cierra para que el resto del mensaje salga bien formateado.
        /// </summary>
        public static string Recortar(string texto, int max)
        {
            if (string.IsNullOrEmpty(texto) || texto.Length <= max) return texto ?? "";
            if (max < 8) return texto.Substring(0, Math.Max(0, max));
            string recorte = texto.Substring(0, max - 5);   // margen para «…» y un posible cierre de cerca
            // no dejar un surrogado alto huérfano al final (emojis de 4 bytes)
            if (recorte.Length > 0 && char.IsHighSurrogate(recorte[recorte.Length - 1]))
                recorte = recorte.Substring(0, recorte.Length - 1);
            int cercas = recorte.Split(new[] { "```" }, StringSplitOptions.None).Length - 1;
            recorte = recorte.TrimEnd() + "…";
            if (cercas % 2 == 1) recorte += "\n```";
            return recorte;
        }

        // ---- Cuerpo del mensaje: plantilla editable + ticket, con redacción por canal

        /// <summary>Plantilla por defecto del saludo, editable en Configuración.</summary>
        public const string PlantillaPredeterminada =
            "Hola {cliente}, gracias por su preferencia. Le compartimos su ticket de *{negocio}*.";

        /// <summary>
        /// Resuelve las variables de la plantilla del saludo con los valores dados (sin
        /// distinguir mayúsculas); una variable sin dato queda vacía y un marcador
        /// desconocido se deja tal cual.
        /// </summary>
        public static string AplicarPlantilla(string plantilla,
                                              System.Collections.Generic.IDictionary<string, string> variables)
        {
            if (string.IsNullOrWhiteSpace(plantilla)) return "";
            if (variables == null) return plantilla.Trim();
            var valores = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var kv in variables) valores[kv.Key] = kv.Value ?? "";
            return System.Text.RegularExpressions.Regex.Replace(plantilla, @"\{([^{}]+)\}", m =>
            {
                string v;
                return valores.TryGetValue(m.Groups[1].Value, out v) ? v : m.Value;
            }).Trim();
        }

        /// <summary>
        /// Cuerpo del mensaje acotado al límite del canal, recortando el ticket de la
        /// forma elegante de <see cref="GenerarAcotado"/> en vez de truncar a ciegas:
        /// saludo y ticket van separados por una línea en blanco, sin exceder el total.
        /// </summary>
        public static string MensajeAcotado(string saludo, TicketDocument doc, int maxCaracteres)
        {
            if (maxCaracteres <= 0) return "";
            saludo = (saludo ?? "").Trim();
            string ticket = GenerarAcotado(doc, maxCaracteres);
            string mensaje = Mensaje(saludo, ticket);
            if (mensaje.Length <= maxCaracteres) return mensaje;
            // El saludo tan largo que el ticket solo no cabría: se le da presupuesto y se
            // rearma el ticket al espacio restante para no comérselo entero.
            saludo = Recortar(saludo, Math.Min(400, maxCaracteres / 3));
            int restante = Math.Max(0, maxCaracteres - saludo.Length - (saludo.Length > 0 ? 2 : 0));
            return Mensaje(saludo, GenerarAcotado(doc, restante));
        }

        /// <summary>Une saludo y ticket en un solo mensaje con un salto de línea en blanco.</summary>
        public static string Mensaje(string saludo, string ticket)
        {
            saludo = (saludo ?? "").Trim();
            ticket = (ticket ?? "").Trim();
            if (saludo.Length == 0) return ticket;
            if (ticket.Length == 0) return saludo;
            return saludo + "\n\n" + ticket;
        }

        public static IEnumerable<string> DosColumnas(string izq, string der, int columnas)
        {
            izq = Limpiar(izq); der = Limpiar(der);
            if (der.Length >= columnas) { yield return der; yield break; }   // total solo, a la derecha
            if (izq.Length + 1 + der.Length <= columnas)
            {
                yield return der.Length == 0
                    ? izq
                    : izq + new string(' ', columnas - izq.Length - der.Length) + der;
                yield break;
            }
            foreach (var l in Envolver(izq, columnas)) yield return l;
            // La continuación del importe queda alineada a la derecha sobre la columna derecha.
            yield return new string(' ', columnas - der.Length) + der;
        }

        public static IEnumerable<string> Envolver(string texto, int ancho)
        {
            texto = Limpiar(texto);
            if (texto.Length <= ancho) { yield return texto; yield break; }
            var linea = new StringBuilder();
            foreach (var p in texto.Split(' '))
            {
                string parte = p;
                while (parte.Length > ancho)               // palabra más larga que el ancho
                {
                    if (linea.Length > 0) { yield return linea.ToString(); linea.Clear(); }
                    yield return parte.Substring(0, ancho);
                    parte = parte.Substring(ancho);
                }
                if (linea.Length == 0) linea.Append(parte);
                else if (linea.Length + 1 + parte.Length <= ancho) linea.Append(' ').Append(parte);
                else { yield return linea.ToString(); linea.Clear(); linea.Append(parte); }
            }
            if (linea.Length > 0) yield return linea.ToString();
        }

        static string Negrita(string t)
        {
            t = t.Replace("*", "").Trim();
            return t.Length == 0 ? "" : "*" + t + "*";
        }

        static string Limpiar(string t)
        {
            if (t == null) return "";
            return t.Replace("`", "'").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        // Colapsa las líneas en blanco consecutivas y recorta los extremos.
        static string Compactar(List<string> lineas)
        {
            var sb = new StringBuilder();
            bool blanco = true;
            foreach (var l in lineas)
            {
                bool esBlanco = l.Length == 0;
                if (esBlanco && blanco) continue;
                sb.Append(l).Append('\n');
                blanco = esBlanco;
            }
            return sb.ToString().Trim();
        }
    }
}
