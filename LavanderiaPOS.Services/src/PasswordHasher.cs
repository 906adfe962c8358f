using System;
using System.Security.Cryptography;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Contraseñas con PBKDF2 (HMAC-SHA256). Se guardan en base64 la huella de 32 bytes y la sal
    /// de 16, el formato que revisa la herramienta de soporte.
    /// </summary>
    public static class PasswordHasher
    {
        private const int Iteraciones = 100000;

        public static void CrearHash(string password, out string hash, out string salt)
        {
            var sal = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            salt = Convert.ToBase64String(sal);
            hash = Convert.ToBase64String(Derivar(password, sal));
        }

        /// <summary>
        /// False también cuando la huella o la sal guardadas no son base64 válido.
        /// </summary>
        public static bool Verificar(string password, string salt, string hash)
        {
            try
            {
                byte[] esperado = Convert.FromBase64String(hash);
                byte[] calculado = Derivar(password, Convert.FromBase64String(salt));
                // Compara todos los bytes, acierte o no, para no delatar cuántos coinciden.
                int diferencia = esperado.Length ^ calculado.Length;
                for (int i = 0; i < esperado.Length && i < calculado.Length; i++) diferencia |= esperado[i] ^ calculado[i];
                return diferencia == 0;
            }
            catch { return false; }
        }

        private static byte[] Derivar(string password, byte[] sal)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, sal, Iteraciones, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
