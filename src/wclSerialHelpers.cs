/*
 * Reads a serial device's display name and port name for a given device instance ID, returning
 * zero on success or a library error code. The public entry point picks one of two readers by OS.
 * On Windows IoT it queries the Configuration Manager; otherwise it reads the device's Enum
 * registry key and its Device Parameters subkey. Both readers fill the out struct with empty
 * strings first, so callers get an initialized value even on failure, and IsModem is set to false
 * on every path.
 */
using System;
using System.Runtime.InteropServices;
using wclCommon;

namespace wclSerial
{
    /// <summary>  This class is a wrapper for static API helper functions.  </summary>
    /// <remarks>  <para>  wclSerialHelpers class represents a set of API 
    /// helper functions used to read information about serial devices.  </para></remarks>
    public static class wclSerialHelpers
    {
        /// <summary>
        /// Library error codes returned by the readers; each 0x0006xxxx code names the step that
        /// failed, and ERROR_NOT_ENOUGH_MEMORY reports a failed native allocation.
        /// </summary>
        private const int WCL_E_DEVICE_OPEN_KEY_FAILED = 0x00060000;
        private const int WCL_E_DEVICE_READ_FRIENDLY_NAME_FAILED = 0x00060001;
        private const int WCL_E_DEVICE_OPEN_PARAMETERS_KEY_FAILED = 0x00060002;
        private const int WCL_E_DEVICE_READ_PORT_NAME_FAILED = 0x00060003;
        private const int WCL_E_DEVICE_LOAD_CONFIG_MANAGER_FAILED = 0x00060021;
        private const int WCL_E_DEVICE_NOT_FOUND = 0x00060022;
        private const int WCL_E_DEVICE_LOCATE_DEVNODE_FAILED = 0x00060023;
        private const int WCL_E_DEVICE_GET_INTERFACE_LIST_FAILED = 0x00060024;
        private const int ERROR_NOT_ENOUGH_MEMORY = 0x00010001;

        /// <summary>
        /// Read-only access is enough because both registry keys are only queried.
        /// </summary>
        private const uint KEY_QUERY_VALUE = 0x0001;

        /// <summary>
        /// Configuration Manager result that the readers report as the device not being found
        /// rather than as a generic failure.
        /// </summary>
        private const uint CR_CALL_NOT_IMPLEMENTED = 0x00000034;
        /// <summary>
        /// Lets CM_Locate_DevNode find a device node even when the device is not currently present.
        /// </summary>
        private const uint CM_LOCATE_DEVNODE_PHANTOM = 0x00000001;
        /// <summary>
        /// Makes the interface list include interfaces that are not currently active.
        /// </summary>
        private const uint CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES = 0x00000001;

        /// <summary>
        /// Registry reader: opens HKLM\SYSTEM\CurrentControlSet\Enum\&lt;Instance&gt; and reads
        /// FriendlyName, then opens the key's Device Parameters subkey and reads PortName. Device
        /// is filled only when both values are read, so any failure keeps the empty strings set
        /// below and returns the code of the failing step.
        /// </summary>
        private static int ReadDeviceInfoRegistry(string Instance, out wclSerialDevice Device)
        {
            // Every field is assigned before any return so the out parameter is definitely set.
            Device.FriendlyName = "";
            Device.IsModem = false;
            Device.DeviceName = "";

            string Key = "SYSTEM\\CurrentControlSet\\Enum\\" + Instance;

            IntPtr hKey;
            if (wclWinReg.RegOpenKeyEx(wclWinReg.HKEY_LOCAL_MACHINE, Key, 0,
                KEY_QUERY_VALUE, out hKey) != wclWinReg.ERROR_SUCCESS) {
                return WCL_E_DEVICE_OPEN_KEY_FAILED;
            }

            int Res = 0;

            // The first query passes no buffer so that sz receives the value's size in bytes; the
            // second query reads into a buffer of exactly that size.
            uint sz = 0;
            if (wclWinReg.RegQueryValueEx(hKey, "FriendlyName",
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref sz) != wclWinReg.ERROR_SUCCESS) {
                Res = WCL_E_DEVICE_READ_FRIENDLY_NAME_FAILED;
            }
            else {
                IntPtr pName = wclHelpers.AllocHGlobal((int)sz);
                if (pName == IntPtr.Zero) {
                    Res = ERROR_NOT_ENOUGH_MEMORY;
                }
                else {
                    if (wclWinReg.RegQueryValueEx(hKey, "FriendlyName",
                        IntPtr.Zero, IntPtr.Zero, pName, ref sz) != wclWinReg.ERROR_SUCCESS) {
                        Res = WCL_E_DEVICE_READ_FRIENDLY_NAME_FAILED;
                    }
                    else {
                        // Reads the buffer as a null-terminated string, which on Windows is
                        // UTF-16.
                        string FriendlyName = Marshal.PtrToStringAuto(pName);

                        // The Enum key is closed before hKey is reused for the subkey; the close
                        // at the end of the method handles whichever key hKey holds last.
                        wclWinReg.RegCloseKey(hKey);

                        Key += "\\Device Parameters";

                        if (wclWinReg.RegOpenKeyEx(wclWinReg.HKEY_LOCAL_MACHINE, Key, 0,
                            KEY_QUERY_VALUE, out hKey) != wclWinReg.ERROR_SUCCESS) {
                            Res = WCL_E_DEVICE_OPEN_PARAMETERS_KEY_FAILED;
                        }
                        else {
                            // sz still holds the FriendlyName size, so it is reset to repeat the
                            // size-only query for PortName.
                            sz = 0;
                            if (wclWinReg.RegQueryValueEx(hKey, "PortName",
                                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref sz) != wclWinReg.ERROR_SUCCESS) {
                                Res = WCL_E_DEVICE_READ_PORT_NAME_FAILED;
                            }
                            else {
                                IntPtr pPort = wclHelpers.AllocHGlobal((int)sz);
                                if (pPort == IntPtr.Zero) {
                                    Res = ERROR_NOT_ENOUGH_MEMORY;
                                }
                                else {
                                    if (wclWinReg.RegQueryValueEx(hKey, "PortName",
                                        IntPtr.Zero, IntPtr.Zero, pPort, ref sz) != wclWinReg.ERROR_SUCCESS) {
                                        Res = WCL_E_DEVICE_READ_PORT_NAME_FAILED;
                                    }
                                    else {
                                        string PortName = Marshal.PtrToStringAuto(pPort);

                                        Device.FriendlyName = FriendlyName;
                                        Device.DeviceName = PortName;
                                    }

                                    Marshal.FreeHGlobal(pPort);
                                }
                            }
                        }
                    }

                    // Freed on every path after a successful allocation, whether or not the later
                    // steps succeeded.
                    Marshal.FreeHGlobal(pName);
                }
            }

            wclWinReg.RegCloseKey(hKey);

            return Res;
        }

        /// <summary>
        /// Configuration Manager reader used on Windows IoT: locates the device node, reads its
        /// friendly name, then finds the device's first COM-port interface and reads that
        /// interface's port name. It returns zero whenever an interface list is obtained, because
        /// the name fields fall back to Instance or the interface path rather than failing.
        /// </summary>
        private static int ReadDeviceInfoCfgMgr(string Instance, out wclSerialDevice Device)
        {
            Device = new wclSerialDevice() { IsModem = false, DeviceName = "", FriendlyName = "" };

            // WinIot requires another scheme to get information about device
            if (!wclCfgMgr.Load()) {
                return WCL_E_DEVICE_LOAD_CONFIG_MANAGER_FAILED;
            }

            int Res;

            uint DevNode;
            // The phantom flag lets a device that is not present be located.
            uint PNPResult = wclCfgMgr.CM_Locate_DevNode(out DevNode, Instance, 
                CM_LOCATE_DEVNODE_PHANTOM);
            if (PNPResult != wclCfgMgr.CR_SUCCESS) {
                if (PNPResult == CR_CALL_NOT_IMPLEMENTED) {
                    Res = WCL_E_DEVICE_NOT_FOUND;
                }
                else {
                    Res = WCL_E_DEVICE_LOCATE_DEVNODE_FAILED;
                }
            }
            else {
                // One 400-byte buffer is shared by the friendly-name and port-name property reads.
                // Sz is in/out: it holds the buffer size going in and the returned size coming
                // out.
                uint Sz = 400;
                IntPtr pBuf = wclHelpers.AllocHGlobal((int) Sz);
                if (pBuf == IntPtr.Zero) {
                    Res = ERROR_NOT_ENOUGH_MEMORY;
                }
                else {
                    uint Typ = 0;
                    PNPResult = wclCfgMgr.CM_Get_DevNode_Property(DevNode,
                        ref wclCfgMgr.DEVPKEY_Device_FriendlyName, ref Typ, pBuf, ref Sz, 0);
                    if (PNPResult == wclCfgMgr.CR_SUCCESS) {
                        Device.FriendlyName = Marshal.PtrToStringUni(pBuf);
                    }
                    else {
                        Device.FriendlyName = Instance;             // to not break, use Instance if name not found
                    }

                    // Sz is overwritten here with the list length in characters, which is why it
                    // is set back to 400 before the port-name read. A zero length means the device
                    // exposes no COM-port interface and is treated as a failure.
                    PNPResult = wclCfgMgr.CM_Get_Device_Interface_List_Size(out Sz,
                        wclSetupApi.GUID_DEVINTERFACE_COMPORT, Instance, CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES);
                    if (PNPResult != wclCfgMgr.CR_SUCCESS || Sz == 0) {
                        if (PNPResult == CR_CALL_NOT_IMPLEMENTED) {
                            Res = WCL_E_DEVICE_NOT_FOUND;
                        }
                        else {
                            Res = WCL_E_DEVICE_GET_INTERFACE_LIST_FAILED;
                        }
                    }
                    else {
                        // Sz counts UTF-16 characters, so the list takes Sz * 2 bytes.
                        IntPtr pList = wclHelpers.AllocHGlobal((int)Sz * 2);
                        if (pList == IntPtr.Zero) {
                            Res = ERROR_NOT_ENOUGH_MEMORY;
                        }
                        else {
                            // The list is a sequence of null-terminated interface paths ended by
                            // an extra null, so passing pList where one string is expected uses
                            // its first path.
                            PNPResult = wclCfgMgr.CM_Get_Device_Interface_List(wclSetupApi.GUID_DEVINTERFACE_COMPORT,
                                Instance, pList, Sz, CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES);
                            if (PNPResult != wclCfgMgr.CR_SUCCESS) {
                                if (PNPResult == CR_CALL_NOT_IMPLEMENTED) {
                                    Res = WCL_E_DEVICE_NOT_FOUND;
                                }
                                else {
                                    Res = WCL_E_DEVICE_GET_INTERFACE_LIST_FAILED;
                                }
                            }
                            else {
                                // Restores the byte size of pBuf. For example, a 60-character list
                                // would otherwise leave Sz at 60, and the property read would see
                                // a 60-byte buffer.
                                Sz = 400;
                                PNPResult = wclCfgMgr.CM_Get_Device_Interface_Property(pList,
                                    ref wclCfgMgr.PKEY_DeviceInterface_Serial_PortName, ref Typ, pBuf, ref Sz, 0);
                                if (PNPResult == wclCfgMgr.CR_SUCCESS && Sz > 0) {
                                    Device.DeviceName = Marshal.PtrToStringUni(pBuf);
                                }
                                else {
                                    Device.DeviceName =
                                        Marshal.PtrToStringUni(pList);     // to not break, use interface path if name not found
                                }

                                // Reported as success even when the interface path stood in for
                                // DeviceName.
                                Res = 0;
                            }

                            Marshal.FreeHGlobal(pList);
                        }
                    }

                    Marshal.FreeHGlobal(pBuf);
                }
            }

            // Runs after every outcome once Load has succeeded, pairing each Load with one Unload.
            wclCfgMgr.Unload();

            return Res;
        }

        /// <summary>
        /// Public entry point: Device is always assigned, and the result is zero on success or one
        /// of the codes above.
        /// </summary>
        public static int ReadDeviceInformation(string Instance, out wclSerialDevice Device)
        {
            if (wclOsVersion.IsWinIot) {
                return ReadDeviceInfoCfgMgr(Instance, out Device);
            }
            else {
                return ReadDeviceInfoRegistry(Instance, out Device);
            }
        }
    }
}
