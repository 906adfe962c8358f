/*
 * Three WhatsApp modes: automatic, web and desktop.
 */
using LavanderiaPOS.Core.Models;
using System.Drawing.Printing;

namespace LavanderiaPOS.Services
{
    public enum ModoWhatsApp { Automatico, Web, Escritorio }
}
