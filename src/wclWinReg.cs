using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>  The registry API of advapi32.dll.  </summary>
    public static class wclWinReg
    {
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));

        public const int ERROR_SUCCESS = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions,
            uint samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved,
            IntPtr lpType, IntPtr lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(IntPtr hKey);
    }

    public static class wclOsVersion
    {
        private const uint KEY_QUERY_VALUE = 0x0001;

        /// <summary>  True when the Windows edition is an IoT one; read anew each time.  </summary>
        public static bool IsWinIot
        {
            get {
                IntPtr hKey;
                if (wclWinReg.RegOpenKeyEx(wclWinReg.HKEY_LOCAL_MACHINE,
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", 0, KEY_QUERY_VALUE,
                    out hKey) != wclWinReg.ERROR_SUCCESS) {
                    return false;
                }

                string EditionId = "";
                uint sz = 0;
                if (wclWinReg.RegQueryValueEx(hKey, "EditionID", IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, ref sz) == wclWinReg.ERROR_SUCCESS) {
                    IntPtr pData = wclHelpers.AllocHGlobal((int)sz);
                    if (pData != IntPtr.Zero) {
                        if (wclWinReg.RegQueryValueEx(hKey, "EditionID", IntPtr.Zero, IntPtr.Zero,
                            pData, ref sz) == wclWinReg.ERROR_SUCCESS) {
                            EditionId = Marshal.PtrToStringAuto(pData);
                        }
                        Marshal.FreeHGlobal(pData);
                    }
                }

                wclWinReg.RegCloseKey(hKey);

                return EditionId.StartsWith("IoT", StringComparison.Ordinal);
            }
        }
    }
}
