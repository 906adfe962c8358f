/*
 * Setting keys for the cloud backup folder and the automatic-backup switch, kept in one place.
 */
namespace LavanderiaPOS.Services
{
    internal static class CloudConfigKeys
    {
        public const string RespaldoCarpeta = "nube.respaldo.carpeta";
        public const string RespaldoAutomatico = "nube.respaldo.automatico";
    }
}
