using System;
using System.IO;
using System.Security.Cryptography;

namespace LavanderiaPOS.Core
{
    /// <summary>
    /// Llave pública con que se comprueba lo que firman los servidores del fabricante. Para correr contra el
    /// servidor sustituto, LAVANDERIAPOS_NUBE_LLAVE nombra el archivo (XML RSAKeyValue) con la suya.
    /// </summary>
    public static class LlaveNube
    {
        /// <summary>Módulo (base64) de la llave del fabricante; su exponente es AQAB.</summary>
        public const string ModuloFabricante = "nRPMukh6YkiLD+OpEokAOVju9oUswUadHf/dgEGW4bvyuvdjvXdrHZp2xet1xUmYayqu8a9pRDEZjqFTUKoe53KWDmZDaHcPPWI0SDtqdj2fwIsnKV3JMhqTUFkGAoWau2jaTvpetmzKH7t5NPb2LOgJAmrbuvrav/OjvNv9VETTTcPUPiPSqwGNK5E4pvDQo8uut1V/MyUSN+DPPEwTUIx28slXDjsruUQaMFrgAtewXrYT4qTRjLGrRWPspgXQ/43JiE6CxY7nRwFBAoh6ePOX5usLUIHS0XegPlYYr1vrX9qAMh7qyj6IQHObIqTVdxVjP3Uw+CZDv2DwXTTJp7Dqg3r+2GrnTj6WS0dlz17VnH58MxFzONBv40vJOBVmUYG42UwjEKeWfvfKA/9f5OQYrrAyp1vIy7xyxzf58HPtyEx+5VYtqQXPGGnZ3NPI2kXfDx2OREBKzr6LitaxWoXZi6CQ4Xg2yi/Adv3Vbv9MppXup+h7SkwgFo6Fg4uR";

        public static RSACryptoServiceProvider Crear(string modulo, string exponente)
        {
            var rsa = new RSACryptoServiceProvider();
            var archivo = Environment.GetEnvironmentVariable("LAVANDERIAPOS_NUBE_LLAVE");
            if (!string.IsNullOrWhiteSpace(archivo)) rsa.FromXmlString(File.ReadAllText(archivo.Trim()));
            else rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulo), Exponent = Convert.FromBase64String(exponente) });
            return rsa;
        }
    }
}
