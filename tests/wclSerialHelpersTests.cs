using System.IO;
using wclCommon;
using Xunit;

namespace wclSerial.Tests
{
    // All of these write the stand-in registry, registry/ in the current directory, so they share
    // one class and never run in parallel.
    public class wclSerialHelpersTests
    {
        private const string Instance = "USB\\VID_0403&PID_6001\\A1B2C3";
        private const string FriendlyName = "USB Serial Port \u00e9\u20ac";

        public wclSerialHelpersTests()
        {
            Reset();
        }

        private static void Reset()
        {
            if (Directory.Exists("registry")) Directory.Delete("registry", true);
        }

        private static void SetValue(string Key, string Name, string Value)
        {
            string Folder = Path.Combine(("registry\\HKEY_LOCAL_MACHINE\\" + Key).Split('\\'));
            Directory.CreateDirectory(Folder);
            if (Name != null) File.WriteAllText(Path.Combine(Folder, Name), Value);
        }

        private static void SetDevice(string Edition, bool HasFriendlyName, bool HasParameters, bool HasPortName)
        {
            Reset();
            SetValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "EditionID", Edition);
            string Key = "SYSTEM\\CurrentControlSet\\Enum\\" + Instance;
            SetValue(Key, HasFriendlyName ? "FriendlyName" : null, FriendlyName);
            if (HasParameters) SetValue(Key + "\\Device Parameters", HasPortName ? "PortName" : null, "COM3");
        }

        private static void AssertRead(int Expected, string ExpectedFriendlyName, string ExpectedDeviceName)
        {
            wclSerialDevice Device;
            Assert.Equal(Expected, wclSerialHelpers.ReadDeviceInformation(Instance, out Device));
            Assert.Equal(ExpectedFriendlyName, Device.FriendlyName);
            Assert.Equal(ExpectedDeviceName, Device.DeviceName);
            Assert.False(Device.IsModem);
        }

        [Fact]
        public void IsWinIotFalseForOtherEditions()
        {
            Assert.False(wclOsVersion.IsWinIot);
            SetDevice("Professional", true, true, true);
            Assert.False(wclOsVersion.IsWinIot);
        }

        [Fact]
        public void RegistryReadsBothNames()
        {
            SetDevice("Professional", true, true, true);
            AssertRead(0, FriendlyName, "COM3");
        }

        [Fact]
        public void RegistryFailuresLeaveBothNamesEmpty()
        {
            SetDevice("Professional", true, true, true);
            Directory.Delete(Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SYSTEM"), true);
            AssertRead(0x00060000, "", "");
            SetDevice("Professional", false, true, true);
            AssertRead(0x00060001, "", "");
            SetDevice("Professional", true, false, false);
            AssertRead(0x00060002, "", "");
            SetDevice("Professional", true, true, false);
            AssertRead(0x00060003, "", "");
        }

        [Fact]
        public void ConfigManagerReadsBothNames()
        {
            SetDevice("IoTUAP", true, true, true);
            AssertRead(0, FriendlyName, "COM3");
        }

        [Fact]
        public void ConfigManagerFallbacksAndFailures()
        {
            SetDevice("IoTUAP", false, true, true);
            AssertRead(0, Instance, "COM3");
            SetDevice("IoTUAP", true, true, false);
            AssertRead(0, FriendlyName,
                "\\\\?\\USB#VID_0403&PID_6001#A1B2C3#{86e0d1e0-8089-11d0-9ce4-08003e301f73}");
            SetDevice("IoTUAP", true, false, false);
            AssertRead(0x00060024, FriendlyName, "");
            SetDevice("IoTUAP", true, true, true);
            Directory.Delete(Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SYSTEM"), true);
            AssertRead(0x00060023, "", "");
        }
    }
}
