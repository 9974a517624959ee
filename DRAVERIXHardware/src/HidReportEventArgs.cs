/*
 * Event payload carrying the HID reports received together in one notification.
 */
namespace DRAVERIX.Hardware
{
    public sealed class HidReportEventArgs
    {
        public HidReportEventArgs(HidReport[] reports)
        {
            Reports = reports;
        }

        public HidReport[] Reports { get; private set; }
    }
}
