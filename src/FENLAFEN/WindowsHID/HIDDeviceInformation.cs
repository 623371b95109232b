namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// One HID device that PPHIDDevice.FindDevices found.
    /// </summary>
    public class HIDDeviceInformation
    {
        public string DevicePath { get; set; }
        public ushort ProductId { get; set; }
        public string FriendlyName { get; set; }
    }
}
