/*
 * Shared sentinel handle values; WaitUntilIdle treats both as a lost device.
 */
using System;

namespace DFULibrary
{
    public static class Handles
    {
        public static IntPtr Zero = System.IntPtr.Zero;

        public static IntPtr Invalid = (System.IntPtr)(-1);

    }
}
