/*
 * Printer operations: readiness check, card type name to station, move and eject.
 */
namespace Plugins.Common
{
    using Fargo.PrinterSDK;

    public interface IPrinterController
    {
        bool IsReady();

        Station CardTypeNameToStation(string cardTypeName);

        void MoveToStation(Station station);

        void Eject();
    }
}
