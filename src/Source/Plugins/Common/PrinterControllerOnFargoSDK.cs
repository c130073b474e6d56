/*
 * Drives the named printer through the Fargo Printer SDK. Each call builds a fresh PrinterInfo or
 * Movement for the stored name, so nothing is held between calls. Readiness means the current
 * activity is exactly Ready.
 */
namespace Plugins.Common
{
    using System;

    using Fargo.PrinterSDK;

    public class PrinterControllerOnFargoSDK : IPrinterController
    {
        private string printerName;

        public PrinterControllerOnFargoSDK(string printerName)
        {
            this.printerName = printerName;
        }

        public bool IsReady()
        {
            return new PrinterInfo(this.printerName).CurrentActivity() == CurrentActivity.CurrentActivityReady;
        }

        public Station CardTypeNameToStation(string cardTypeName)
        {
            // Enum.Parse is case-sensitive and throws on a name outside Station, such as
            // "Magnetic".
            return (Station)Enum.Parse(typeof(Station), cardTypeName);
        }

        public void MoveToStation(Station station)
        {
            new Movement(this.printerName).MoveTo(station, 0);
        }

        public void Eject()
        {
            this.MoveToStation(Station.Eject);
        }
    }
}
