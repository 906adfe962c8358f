using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace LavanderiaPOS.Services.Red
{
    /// <summary>Serialización JSON compartida (System.Web.Extensions).</summary>
    public static class Json
    {
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 300 };
        public static string Write(object o) { return S.Serialize(o); }
        public static T Read<T>(string s) { return (T)S.Deserialize(s, typeof(T)); }
        /// <summary>
        /// Argumentos y resultados de la red: JavaScriptSerializer devuelve las fechas en UTC y aquí
        /// regresan a la hora local, como las guarda el servidor.
        /// </summary>
        public static object Read(string s, Type t) { return HoraLocal(S.Deserialize(s, t)); }

        // JavaScriptSerializer no llena KeyValuePair (sus propiedades son de solo lectura); el
        // resumen de los reportes viaja como {Key, Value}.
        static Json() { S.RegisterConverters(new JavaScriptConverter[] { new ConvertidorPar() }); }

        sealed class ConvertidorPar : JavaScriptConverter
        {
            public override IEnumerable<Type> SupportedTypes { get { return new[] { typeof(KeyValuePair<string, string>) }; } }
            public override object Deserialize(IDictionary<string, object> d, Type t, JavaScriptSerializer s)
            { return new KeyValuePair<string, string>(d["Key"] as string, d["Value"] as string); }
            public override IDictionary<string, object> Serialize(object o, JavaScriptSerializer s)
            { var par = (KeyValuePair<string, string>)o; return new Dictionary<string, object> { { "Key", par.Key }, { "Value", par.Value } }; }
        }

        static object HoraLocal(object o)
        {
            // DateTime.MinValue (fecha sin capturar) se deja tal cual para que siga siendo default.
            if (o is DateTime d) return d.Kind == DateTimeKind.Utc && d != DateTime.MinValue ? d.ToLocalTime() : d;
            if (o == null || o is string || o is decimal || o.GetType().IsPrimitive || o.GetType().IsEnum) return o;
            if (o is System.Collections.IList l) { for (int i = 0; i < l.Count; i++) l[i] = HoraLocal(l[i]); return o; }
            foreach (var p in o.GetType().GetProperties())
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(o, HoraLocal(p.GetValue(o)));
            return o;
        }
    }

    /// <summary>Llamada remota: nombre de interfaz, método y argumentos serializados a JSON.</summary>
    public class RpcRequest
    {
        public string Interfaz { get; set; }
        public string Metodo { get; set; }
        public List<string> Args { get; set; } = new List<string>();
        public List<bool> ArgNulo { get; set; } = new List<bool>();
    }

    public class RpcResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Resultado { get; set; }
        public bool ResultadoNulo { get; set; }
    }

    /// <summary>
    /// Marco de mensajes: cada mensaje se envía como [longitud int32 LE][JSON UTF-8].
    /// Para cada conexión el cliente manda un RpcRequest y el servidor responde con un
    /// RpcResponse, en bucle.
    /// </summary>
    public static class Marco
    {
        public static void Escribir(Stream s, string texto)
        {
            byte[] datos = Encoding.UTF8.GetBytes(texto ?? "");
            byte[] cab = BitConverter.GetBytes(datos.Length);
            s.Write(cab, 0, 4);
            s.Write(datos, 0, datos.Length);
            s.Flush();
        }

        /// <summary>Lee un mensaje; devuelve null si la conexión se cierra limpiamente.</summary>
        public static string Leer(Stream s)
        {
            byte[] cab = LeerExacto(s, 4);
            if (cab == null) return null;
            int len = BitConverter.ToInt32(cab, 0);
            if (len < 0 || len > 64 * 1024 * 1024) throw new IOException("Mensaje de tamaño inválido.");
            byte[] datos = LeerExacto(s, len);
            if (datos == null) return null;
            return Encoding.UTF8.GetString(datos);
        }

        static byte[] LeerExacto(Stream s, int n)
        {
            byte[] b = new byte[n];
            int off = 0;
            while (off < n)
            {
                int leidos = s.Read(b, off, n - off);
                if (leidos <= 0) return null;
                off += leidos;
            }
            return b;
        }
    }
}
