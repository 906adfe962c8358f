/*
 * Horizontal alignment choices for ticket text: left, center or right.
 */
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Services.Tickets
{
    public enum TicketAlign { Left, Center, Right }
}
