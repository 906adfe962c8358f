using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Abre una conversación de WhatsApp con un mensaje prellenado, por el método
    /// que el cliente deja configurado: la app instalada (whatsapp://) o WhatsApp Web
    /// en el navegador (web.whatsapp.com). La operación YA está guardada antes de abrir;
    /// cualquier error aquí se reporta al operador y no revierte ni reintenta nada.
    /// </summary>
    public static class WhatsAppLauncher
    {
        /// <summary>
        /// Applied before URL escaping, so the final link can be longer: each "á" becomes the six
        /// characters "%C3%A1".
        /// </summary>
        public const int MaxCaracteres = 1500;
        /// <summary>
        /// Used only when the caller passes a null or blank lada.
        /// </summary>
        public const string LadaPredeterminada = "52";

        /// <summary>
        /// Normaliza a solo dígitos; si ya trae código de país lo deja igual. Un celular
        /// de 10 dígitos usa la lada configurada, pero no si el operador escribe un
        /// signo + o el prefijo 00.
        /// </summary>
        public static string NormalizarTelefono(string telefono, string lada)
        {
            if (string.IsNullOrWhiteSpace(telefono)) return null;
            string entrada = telefono.Trim();
            var sb = new StringBuilder();
            for (int i = 0; i < entrada.Length; i++)
            {
                char c = entrada[i];
                // Only digits are kept. Spaces, '-', '(', ')' and '.' are dropped, and '+' is
                // allowed only as the first character. Anything else rejects the whole entry, so
                // two numbers in one field give null.
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (char.IsWhiteSpace(c) || c == '-' || c == '(' || c == ')' || c == '.')
                    continue;
                else if (c == '+' && i == 0)
                    continue;
                else return null;
            }
            string t = sb.ToString();
            // The lada is validated even when the number already has a country code, so a bad lada
            // rejects every number.
            string codigoPais = NormalizarCodigoPais(
                string.IsNullOrWhiteSpace(lada) ? LadaPredeterminada : lada);
            if (codigoPais == null) return null;
            // "00" works as an international prefix: "0052 55 1234 5678" becomes "525512345678".
            if (t.StartsWith("00")) t = t.Substring(2);
            // 10 dígitos: celular local, le anteponemos la lada del país
            if (t.Length == 10 && !entrada.StartsWith("+") && !entrada.StartsWith("00"))
            {
                // "55 1234 5678" with lada "52" gives "525512345678". Ten digits typed with a
                // leading + or 00 skip this branch and end as null.
                var conPais = codigoPais + t;
                return conPais.Length <= 15 ? conPais : null;
            }
            // ya con código de país (11-15 dígitos) y no empieza en 0
            if (t.Length >= 11 && t.Length <= 15 && t[0] != '0') return t;
            // Reached by fewer than 10 digits, by 10 digits marked as international, by more than
            // 15 digits, or by a number starting with 0.
            return null;
        }

        public static string NormalizarCodigoPais(string lada)
        {
            string l = (lada ?? "").Trim();
            if (l.StartsWith("+")) l = l.Substring(1);
            // Accepts 1 to 4 digits with one optional leading '+' and no leading zero: "+52" gives
            // "52", and "052" gives null.
            if (l.Length < 1 || l.Length > 4 || l[0] == '0' || l.Any(c => c < '0' || c > '9'))
                return null;
            return l;
        }

        public static bool TelefonoValido(string telefono, string lada)
            => NormalizarTelefono(telefono, lada) != null;

        /// <summary>Para mostrar al operador: con "+" y partido en grupos de tres.</summary>
        public static string Bonito(string telefonoNormalizado)
        {
            if (string.IsNullOrEmpty(telefonoNormalizado)) return "";
            string t = telefonoNormalizado;
            // Expects the digits from NormalizarTelefono. The last ten digits are grouped 3-3-4
            // and the rest is shown as the country code, so "525512345678" becomes "+52 551 234
            // 5678".
            if (t.Length <= 10) return "+" + t;
            string local = t.Substring(t.Length - 10);
            string lada = t.Substring(0, t.Length - 10);
            return "+" + lada + " " + local.Substring(0, 3) + " "
                + local.Substring(3, 3) + " " + local.Substring(6);
        }

        /// <summary>Enlace a la app: abre la conversación ya escrita con el teléfono.</summary>
        public static string UriApp(string telefonoNormalizado, string texto)
            => "whatsapp://send?phone=" + telefonoNormalizado + "&text=" + Escapar(texto);

        /// <summary>Enlace a WhatsApp Web en el navegador (mismo número y texto).</summary>
        public static string UriWeb(string telefonoNormalizado, string texto)
            => "https://wa.me/" + telefonoNormalizado + "?text=" + Escapar(texto);

        /// <summary>
        /// La dirección web directa de WhatsApp Web, usada para abrir en el navegador.
        /// </summary>
        public static string UriNavegador(string telefonoNormalizado, string texto)
            => "https://web.whatsapp.com/send?phone=" + telefonoNormalizado
               + "&text=" + Escapar(texto);

        /// <summary>
        /// Data-escaping keeps '&amp;', '#', spaces and line breaks in the message from breaking
        /// the query string. Null sends an empty text. The phone is not escaped, so callers pass
        /// normalized digits only.
        /// </summary>
        private static string Escapar(string texto)
            => Uri.EscapeDataString(texto ?? "");

        /// <summary>True si la app de WhatsApp está registrada en Windows.</summary>
        public static bool AppInstalada()
        {
            try
            {
                // Windows treats a class key as a URL scheme only when it has a "URL Protocol"
                // value. Any registry error counts as not installed, which leads the caller to the
                // browser.
                using (var clave = Registry.ClassesRoot.OpenSubKey("whatsapp"))
                    return clave != null && clave.GetValue("URL Protocol") != null;
            }
            catch { return false; }
        }

        /// <summary>Usa la preferencia guardada; si no se puede leer, devuelve un mensaje en vez de lanzar.</summary>
        public static ResultadoWhatsApp Abrir(string telefono, string lada, string texto)
        {
            // Reads the file on every call. A missing file yields default preferences. An
            // unreadable or invalid file becomes a message, and nothing is launched.
            try { return Abrir(telefono, lada, texto, WhatsAppPreferenciasStore.Cargar().Modo); }
            catch { return new ResultadoWhatsApp
            { Mensaje = "No se pudo leer la preferencia local de WhatsApp. Abra Configuración → "
                + "WhatsApp, seleccione Web o Escritorio y guarde de nuevo." }; }
        }

        public static ResultadoWhatsApp Abrir(string telefono, string lada, string texto, ModoWhatsApp modo)
            => AbrirCon(telefono, lada, texto, modo, AppInstalada, Lanzar);

        /// <summary>
        /// The two delegates let the registry check and the process start be replaced.
        /// </summary>
        internal static ResultadoWhatsApp AbrirCon(
            string telefono, string lada, string texto, ModoWhatsApp modo,
            Func<bool> appRegistrada, Func<string, bool> lanzar)
        {
            string tel = NormalizarTelefono(telefono, lada);
            if (tel == null) return new ResultadoWhatsApp
            { Abierto = false, Mensaje = "El teléfono no es válido. Capture los 10 dígitos del celular (o el número completo con código de país)." };
            texto = texto ?? "";
            if (texto.Length > MaxCaracteres) texto = Tickets.TicketTexto.Recortar(texto, MaxCaracteres);
            // Blocks integers cast to the enum that are not members of it.
            if (!Enum.IsDefined(typeof(ModoWhatsApp), modo))
                return new ResultadoWhatsApp { Mensaje = "Seleccione WhatsApp Web o Escritorio en Configuración." };
            // Every mode except Web tries the app first when it is registered, and the browser is
            // the fallback if that launch fails. Web never queries the registry.
            if (modo != ModoWhatsApp.Web && appRegistrada() && lanzar(UriApp(tel, texto)))
                return new ResultadoWhatsApp { Abierto = true, Via = "app", Telefono = tel };
            if (lanzar(UriNavegador(tel, texto)))
                return new ResultadoWhatsApp { Abierto = true, Via = "web", Telefono = tel };
            return new ResultadoWhatsApp
            { Abierto = false, Telefono = tel, Mensaje = "Windows no pudo abrir WhatsApp ni el navegador. Configure un navegador predeterminado y pruebe WhatsApp Web. Su operación sigue guardada." };
        }

        private static bool Lanzar(string uri)
        {
            try
            {
                // Shell execution hands the URI to its registered handler or to the default
                // browser. True means only that Windows accepted the start, not that the chat
                // opened.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                return true;
            }
            catch (System.ComponentModel.Win32Exception) when (Type.GetType("Mono.Runtime") != null)
            {
                // Mono halla xdg-open pero no lo ejecuta desde la ejecución por shell: se le pasa la dirección directo.
                try { Process.Start("xdg-open", "\"" + uri + "\""); return true; } catch { return false; }
            }
            catch { return false; }
        }
    }

    public class WhatsAppPreferencias
    {
        public ModoWhatsApp Modo { get; set; }
        public string TelefonoPrueba { get; set; } = "";
    }

    /// <summary>Preferencia por caja en archivo local atómico. Nunca modifica la base.</summary>
    public static class WhatsAppPreferenciasStore
    {
        public static string Ruta => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS", "whatsapp.config");
        public static WhatsAppPreferencias Cargar() => Cargar(Ruta);
        internal static WhatsAppPreferencias Cargar(string ruta)
        {
            // A missing file is not an error, and defaults are returned.
            if (!File.Exists(ruta)) return new WhatsAppPreferencias();
            var doc = new XmlDocument { XmlResolver = null };
            // DTDs are prohibited, external resolution is off and the file is capped at 4096
            // characters. Malformed XML throws from Load.
            using (var lector = XmlReader.Create(ruta, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096
            })) doc.Load(lector);
            ModoWhatsApp modo;
            // Enum.TryParse also accepts numeric text such as "7", so IsDefined is still required.
            if (doc.DocumentElement?.Name != "whatsapp"
                || !Enum.TryParse(doc.DocumentElement.GetAttribute("modo"), out modo)
                || !Enum.IsDefined(typeof(ModoWhatsApp), modo))
                throw new InvalidDataException("La preferencia local de WhatsApp no es válida.");
            return new WhatsAppPreferencias
            { Modo = modo, TelefonoPrueba = doc.DocumentElement.GetAttribute("prueba") };
        }
        public static void Guardar(WhatsAppPreferencias cfg) => Guardar(Ruta, cfg);
        internal static void Guardar(string ruta, WhatsAppPreferencias cfg)
        {
            if (cfg == null || !Enum.IsDefined(typeof(ModoWhatsApp), cfg.Modo))
                throw new ArgumentException("Seleccione cómo abrir WhatsApp.");
            // The test phone is checked with lada "52" whatever lada the station uses, and is
            // limited to 100 characters.
            if ((cfg.TelefonoPrueba ?? "").Length > 100
                || (!string.IsNullOrEmpty(cfg.TelefonoPrueba)
                    && !WhatsAppLauncher.TelefonoValido(cfg.TelefonoPrueba, "52")))
                throw new ArgumentException("El teléfono de prueba debe contener un solo número válido.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            var doc = new XmlDocument();
            var root = doc.CreateElement("whatsapp");
            root.SetAttribute("modo", cfg.Modo.ToString());
            root.SetAttribute("prueba", cfg.TelefonoPrueba ?? "");
            doc.AppendChild(root);
            // The temporary file sits next to the target so File.Replace or File.Move swaps it in
            // whole, and a reader never sees a half-written file. After a successful swap the temp
            // is gone; on failure the finally removes it.
            var temp = ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                doc.Save(temp);
                if (File.Exists(ruta)) File.Replace(temp, ruta, null);
                else File.Move(temp, ruta);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
