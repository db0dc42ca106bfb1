namespace wclSerial
{
    /// <summary>  A serial device's names, as wclSerialHelpers.ReadDeviceInformation reads them.  </summary>
    public struct wclSerialDevice
    {
        public string FriendlyName;
        public bool IsModem;
        public string DeviceName;
    }
}
