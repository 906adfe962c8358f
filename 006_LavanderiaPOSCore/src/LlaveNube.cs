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
