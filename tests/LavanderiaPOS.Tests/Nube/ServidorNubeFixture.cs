using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Services;
using Xunit;

namespace LavanderiaPOS.Tests.Nube
{
    /// <summary>
    /// Las pruebas contra el servidor de nube sustituto cambian variables del proceso (LAVANDERIAPOS_NUBE y las
    /// de Equipo): corren en esta colección, sin otra prueba en paralelo, con un solo servidor por corrida.
    /// </summary>
    [CollectionDefinition(Nombre, DisableParallelization = true)]
    public class ColeccionNube : ICollectionFixture<ServidorNubeFixture> { public const string Nombre = "Nube"; }

    /// <summary>
    /// Inicia stubs/ServidorNube (ServidorNube.exe, copiado junto a las pruebas) en un puerto libre de 127.0.0.1
    /// con una carpeta de datos temporal, apunta el programa a él y lee los códigos que deja en su buzón.
    /// </summary>
    public sealed class ServidorNubeFixture : IDisposable
    {
        private readonly int puerto;
        private Process proceso;
        private readonly string nube = Environment.GetEnvironmentVariable("LAVANDERIAPOS_NUBE");
        private readonly string llave = Environment.GetEnvironmentVariable("LAVANDERIAPOS_NUBE_LLAVE");
        public string Datos { get; } = Path.Combine(Path.GetTempPath(), "lavpos-nube-" + Guid.NewGuid().ToString("N"));
        public string Raiz { get; }

        public ServidorNubeFixture()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            Iniciar();
            Raiz = "http://127.0.0.1:" + puerto + "/";
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_NUBE", Raiz);
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_NUBE_LLAVE", Path.Combine(Datos, "llave-publica.xml"));
        }

        /// <summary>Arranca el servidor en el puerto de la corrida, con los datos que ya tenga; Detener lo apaga.</summary>
        public void Iniciar()
        {
            proceso = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServidorNube.exe"),
                "--puerto " + puerto + " --datos \"" + Datos + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string linea;
            while ((linea = proceso.StandardOutput.ReadLine()) != null && !linea.StartsWith("Servidor de nube listo")) { }
            if (linea == null) throw new InvalidOperationException("El servidor de nube no arrancó.");
            // Su consola sigue escribiendo; se descarta para que no se llene.
            var salida = proceso.StandardOutput;
            Task.Run(() => salida.ReadToEnd());
        }

        public void Detener()
        {
            proceso.Kill();
            proceso.WaitForExit();
            proceso.Dispose();
        }

        /// <summary>El código de seis dígitos del correo más reciente del buzón para esa dirección.</summary>
        public string Codigo(string correo)
        {
            var ultimo = Directory.GetFiles(Path.Combine(Datos, "buzon"), "*-" + correo + ".txt").OrderBy(f => f, StringComparer.Ordinal).Last();
            return Regex.Match(File.ReadAllText(ultimo), @"\b\d{6}\b").Value;
        }

        /// <summary>Como CloudBackupForm: valida, pide el código de register, login o reset y lo confirma con el del buzón.</summary>
        public async Task<CloudReply> Dueno(string accion, string correo, string clave)
        {
            var cliente = new CloudBackupClient();
            string valido = CloudAccountValidation.Validate(accion, correo, clave, clave);
            var reto = await cliente.Request("shared/account/" + accion, null, new CloudAuthRequest { Email = valido, Password = clave, NewPassword = clave });
            return await cliente.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = reto.OperationId, Code = Codigo(valido) });
        }

        /// <summary>
        /// Repite la consulta hasta que responde (y cumple listo): lo publica el tick de nube de AppServices, que
        /// corre a los 30 s de crearse y luego cada 30 s. Un 404 del servidor cuenta como "todavía no".
        /// </summary>
        public static async Task<T> Esperar<T>(Func<Task<T>> consulta, Func<T, bool> listo = null)
        {
            for (var limite = DateTime.UtcNow.AddSeconds(90); ; await Task.Delay(1000))
            {
                try { var r = await consulta(); if (listo == null || listo(r)) return r; }
                catch (CloudRequestException ex) when (ex.StatusCode == 404) { }
                if (DateTime.UtcNow > limite) throw new TimeoutException("El tick de nube no publicó en 90 s.");
            }
        }

        public void Dispose()
        {
            try { proceso.Kill(); proceso.WaitForExit(5000); } catch (InvalidOperationException) { }
            proceso.Dispose();
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_NUBE", nube);
            Environment.SetEnvironmentVariable("LAVANDERIAPOS_NUBE_LLAVE", llave);
            try { Directory.Delete(Datos, true); } catch { }
        }
    }
}
