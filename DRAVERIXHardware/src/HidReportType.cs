namespace DRAVERIX.Hardware
{
    /// <summary>
    /// The kind of a HID report.
    /// </summary>
    public enum HidReportType
    {
        Input,
        Output,
        Feature,
    }
}
