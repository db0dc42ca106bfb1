using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    public class wclException : Exception
    {
        public wclException(string message) : base(message) { }
    }

    public static class wclHelpers
    {
        /// <summary>  Returns IntPtr.Zero where the memory can't be allocated.  </summary>
        public static IntPtr AllocHGlobal(int Size)
        {
            try {
                return Marshal.AllocHGlobal(Size);
            }
            catch (OutOfMemoryException) {
                return IntPtr.Zero;
            }
        }
    }
}
