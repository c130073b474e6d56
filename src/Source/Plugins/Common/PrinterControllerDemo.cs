/*
 * Printer controller that needs no printer: it is always ready, and moves and ejects do nothing. A
 * card type name maps to the Station member of that exact name.
 */
namespace Plugins.Common
{
    using System;

    using Fargo.PrinterSDK;

    public class PrinterControllerDemo : IPrinterController
    {
        public bool IsReady()
        {
            return true;
        }

        public Station CardTypeNameToStation(string cardTypeName)
        {
            return (Station)Enum.Parse(typeof(Station), cardTypeName);
        }

        public void MoveToStation(Station station)
        {
        }

        public void Eject()
        {
        }
    }
}
