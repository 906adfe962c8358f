/*
 * Network discovery constants: a UDP discovery port, a default TCP port, and the query string and
 * reply prefix used for discovery.
 */
using System.Net.Sockets;

namespace LavanderiaPOS.Services.Red
{
    public static class RedConstantes
    {
        public const int PuertoUdpDescubrimiento = 8734;
        public const int PuertoTcpDefault = 8733;

        public const string Pregunta = "LAVANDERIAPOS?";
        public const string RespuestaPrefijo = "LAVANDERIAPOS:";
    }
}
