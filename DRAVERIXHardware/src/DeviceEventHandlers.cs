namespace DRAVERIX.Hardware
{
    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);

    public delegate void DeviceMessageEventHandler(object sender, DeviceMessageEventArgs e);

    public delegate void DeviceUpdateProgressChangedEventHandler(object sender, DeviceUpdateProgressChangedEventArgs e);

    public delegate void DeviceOperationCompletedEventHandler(object sender, DeviceOperationCompletedEventArgs e);

    public delegate void HidReportEventHandler(object sender, HidReportEventArgs e);
}
