using System;
using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// Unmanaged memory that native calls can read; each block from malloc goes back through free.
    /// </summary>
    public static class Win32Helper
    {
        public static IntPtr malloc(uint size)
        {
            return Marshal.AllocHGlobal((IntPtr)size);
        }

        public static void free(IntPtr ptr)
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
