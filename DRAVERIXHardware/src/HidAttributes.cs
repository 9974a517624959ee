/*
 * Plain holder for a HID device's path and its vendor and product ids.
 */
namespace DRAVERIX.Hardware
{
    public sealed class HidAttributes
    {
        public int ProductId { get; set; }
        public int VendorId { get; set; }
        public string Path { get; set; }
    }
}
