// Stand-in step for the main PC's shared-reception certificate: on Windows EstadoRecepcion.Certificado
// creates it with CertificateRequest.CreateSelfSigned, which Mono lacks. This stores a PFX made by
// openssl (sembrar.sh) exactly where and how the program keeps its own: EstadoRecepcion.Save
// ("principal.cert"), in <folder of LAVANDERIAPOS_DB>/recepcion-red, DPAPI-protected for this user.
using System;
using System.IO;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.RecepcionRed;

namespace SembrarCertificado
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Uso: mono SembrarCertificado.exe <certificado.pfx>");
                return 2;
            }
            EstadoRecepcion.Save("principal.cert", File.ReadAllBytes(args[0]));
            Console.WriteLine("principal.cert guardado junto a " + AppServices.RutaBaseDatosPredeterminada());
            return 0;
        }
    }
}
