// Stand-in for HID's Fargo Printer SDK and the printer behind it, not served by any registry:
// only the members that PrinterControllerOnFargoSDK calls. The printer is always ready and a move does nothing.
namespace Fargo.PrinterSDK
{
    public enum Station
    {
        Prox,
        iCLASS,
        MIFARE,
        Eject
    }

    public enum CurrentActivity
    {
        CurrentActivityReady
    }

    public class PrinterInfo
    {
        public PrinterInfo(string printerName)
        {
        }

        public CurrentActivity CurrentActivity()
        {
            return PrinterSDK.CurrentActivity.CurrentActivityReady;
        }
    }

    public class Movement
    {
        public Movement(string printerName)
        {
        }

        public void MoveTo(Station station, int option)
        {
        }
    }
}
