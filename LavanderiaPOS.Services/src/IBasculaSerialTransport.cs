/*
 * A disposable serial connection: text goes out with Write, and when DatosDisponibles fires,
 * whatever has arrived is read with ReadExisting.
 */
using System;
using System.IO.Ports;

namespace LavanderiaPOS.Services
{
    public interface IBasculaSerialTransport : IDisposable
    {
        event EventHandler DatosDisponibles;
        bool IsOpen { get; }
        string PortName { get; }
        void Open();
        string ReadExisting();
        void Write(string texto);
    }
}
