/*
 * Wraps the native STDFU.dll firmware-upgrade API for a USB device. Each native call returns a
 * uint status code, which callers compare against the RET_ constants, and device state is read
 * back through DFU_Status. EraseSector, SetAddressPointer, WriteData, ReadData, ReturnToApp and
 * SetConfig all call WaitUntilIdle before their native transfers. WaitUntilIdle polls the status,
 * clears errors, and raises the Disconnected or Timeout event when it gives up. WriteData and
 * ReadData send the address only for block 0, so a sequence of blocks must begin with block 0 to
 * set the start address. The remaining public methods pass straight through to the native
 * functions.
 */
using System;
using System.Runtime.InteropServices;

namespace DFULibrary
{
    public class DFU
    {
        #region Constants
        /// <summary>
        /// Every status code shares the 0x1234 upper half. RET_NOERROR equals this offset, so
        /// success is the offset plus zero and each error adds its own index.
        /// </summary>
        public const uint RET_ERROR_OFFSET = 0x12340000U;
        public const uint RET_NOERROR = 0x12340000U;
        public const uint RET_MEMORY = 0x12340001U;
        public const uint RET_BAD_PARAMETER = 0x12340002U;
        public const uint RET_NOT_IMPLEMENTED = 0x12340003U;
        public const uint RET_ENUM_FINISHED = 0x12340004U;
        public const uint RET_OPEN_DRIVER_ERROR = 0x12340005U;
        public const uint RET_ERROR_DESCRIPTOR_BUILDING = 0x12340006U;
        public const uint RET_PIPE_CREATION_ERROR = 0x12340007U;
        public const uint RET_PIPE_RESET_ERROR = 0x12340008U;
        public const uint RET_PIPE_ABORT_ERROR = 0x12340009U;
        public const uint RET_STRING_DESCRIPTOR_ERROR = 0x1234000AU;
        public const uint RET_DRIVER_IS_CLOSED = 0x1234000BU;
        public const uint RET_VENDOR_RQ_PB = 0x1234000CU;
        public const uint RET_ERROR_WHILE_READING = 0x1234000DU;
        public const uint RET_ERROR_BEFORE_READING = 0x1234000EU;
        public const uint RET_ERROR_WHILE_WRITING = 0x1234000FU;
        public const uint RET_ERROR_BEFORE_WRITING = 0x12340010U;
        public const uint RET_DEVICE_RESET_ERROR = 0x12340011U;
        public const uint RET_CANT_USE_UNPLUG_EVENT = 0x12340012U;
        public const uint RET_INCORRECT_BUFFER_SIZE = 0x12340013U;
        public const uint RET_DESCRIPTOR_NOT_FOUND = 0x12340014U;
        public const uint RET_PIPES_ARE_CLOSED = 0x12340015U;
        public const uint RET_PIPES_ARE_OPEN = 0x12340016U;
        public const uint RET_TIMEOUT_WAITING_FOR_RESET = 0x12340017U;

        // Device Status Codes
        public const byte STATE_IDLE = 0;
        public const byte STATE_DETACH = 1;

        /// <summary>
        /// Values 2 through 10 are bState values reported in DevStatus; of these, WaitUntilIdle
        /// tests only for STATE_DFU_IDLE.
        /// </summary>
        public const byte STATE_DFU_IDLE = 2;
        public const byte STATE_DFU_DOWNLOAD_SYNC = 3;
        public const byte STATE_DFU_DOWNLOAD_BUS = 4;

        public const byte STATE_DFU_DOWNLOAD_IDLE = 5;

        public const byte STATE_DFU_MANIFEST_SYNC = 6;
        public const byte STATE_DFU_MANIFEST = 7;
        public const byte STATE_DFU_MANIFEST_WAIT_RESET = 8;

        public const byte STATE_DFU_UPLOAD_IDLE = 9;

        public const byte STATE_DFU_ERROR = 10;

        public const byte STATE_DFU_UPLOAD_SYNC = 0x91;
        public const byte STATE_DFU_UPLOAD_BUSY = 0x92;

        #endregion
        /// <summary>
        /// Upper bound in bytes on DataLength for WriteData and ReadData. It is 0x800 (2048) unless
        /// the constructor is given another value, and the public setter lets it change between
        /// calls.
        /// </summary>
        public int MaxWriteBlockSize { get; set; }

        /// <summary>
        /// Raised by WaitUntilIdle through OnDisconnected for a zero or -1 handle or a fatal status
        /// code. The handle is passed in MyEventArgs&lt;IntPtr&gt;.
        /// </summary>
        public event DisconnectedEventHandler Disconnected;
        /// <summary>
        /// Raised by WaitUntilIdle through OnTimeout when the device has not reached STATE_DFU_IDLE
        /// before the deadline.
        /// </summary>
        public event TimeoutEventHandler Timeout;

        // Constructor
        public DFU(int MaxWriteBlockSize = 0x800)
        {
            // Initialize max packet size
            this.MaxWriteBlockSize = MaxWriteBlockSize;

            Disconnected= null;
            Timeout= null;
        }

        /// <summary>
        /// Only drops both event subscriptions; closing a device handle stays the caller's job
        /// through Close.
        /// </summary>
        public void Dispose()
        {
            Disconnected = null;
            Timeout= null;
        }

        public void OnDisconnected(IntPtr hDevice)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            var eh = Disconnected;
            if (eh != null)
                eh(this, new MyEventArgs<IntPtr>(hDevice));
        }

        public void OnTimeout(IntPtr hDevice)
        {
            var eh = Timeout;
            // Same copy-then-check pattern as OnDisconnected.
            if (!(eh is null))
                eh(this, new MyEventArgs<IntPtr>(hDevice));
        }

        public void RemoveDisconnectedEH()
        {
            Disconnected = null;
        }

        public void RemoveTimeoutEH()
        {
            Timeout= null;
        }

        /// <summary>
        /// P/Invoke declarations for STDFU.dll. ANSI marshalling sends device paths as 8-bit
        /// strings, and the handle is passed by ref so the native side can read and update it.
        /// </summary>
        internal class SafeNativeMethods
        {
            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_Open")]
            internal static extern uint STDFU_Open([MarshalAs(UnmanagedType.LPStr)] string szDevicePath, out IntPtr hDevice);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_Close")]
            internal static extern uint STDFU_Close(ref IntPtr hDevice);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_Abort")]
            internal static extern uint STDFU_Abort(ref IntPtr hDevice);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_SelectCurrentConfiguration")]
            internal static extern uint STDFU_SelectCurrentConfiguration(ref IntPtr hDevice, uint ConfigIndex, uint InterfaceIndex, uint AlternateSetIndex);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_GetDeviceDescriptor")]
            internal static extern uint STDFU_GetDeviceDescriptor(ref IntPtr handle, ref USB_DeviceDescriptor descriptor);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_GetDFUDescriptor")]
            internal static extern uint STDFU_GetDFUDescriptor(ref IntPtr handle, ref uint DFUInterfaceNum, ref uint NBOfAlternates, ref DFU_FunctionalDescriptor dfuDescriptor);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_GetInterfaceDescriptor")]
            internal static extern uint STDFU_GetInterfaceDescriptor(ref IntPtr handle, uint ConfigIndex, uint InterfaceIndex, uint AlternateIndex, ref USB_InterfaceDescriptor usbDescriptor);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_GetStringDescriptor")]
            internal static extern uint STDFU_GetStringDescriptor(ref IntPtr handle, uint Index, IntPtr StringBuffer, uint BufferSize);

            /// <summary>
            /// SetLastError lets the Win32 error from a failed download or upload be read through
            /// Marshal.GetLastWin32Error immediately after the call.
            /// </summary>
            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "STDFU_Dnload")]
            internal static extern uint STDFU_Dnload(ref IntPtr hDevice, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, uint nBytes, ushort nBlocks);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "STDFU_Upload")]
            internal static extern uint STDFU_Upload(ref IntPtr hDevice, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, uint nBytes, ushort nBlocks);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_Getstatus")]
            internal static extern uint STDFU_GetStatus(ref IntPtr hDevice, ref DFU_Status dfuStatus);

            [DllImport("STDFU.dll", CharSet = CharSet.Ansi, EntryPoint = "STDFU_Clrstatus")]
            internal static extern uint STDFU_ClrStatus(ref IntPtr hDevice);
        }



        /// <summary>
        /// Waits for the device to reset to an Idle State, issuing proper Clear Status commands
        /// </summary>
        /// <param name="hDevice"></param>
        /// <param name="Timeout_ms">Timeout in milliseconds for starting to monitor the device state</param>
        /// <returns>True if device is idle, False if timed out, fatally errored, or was disconnected</returns>
        public bool WaitUntilIdle(ref IntPtr hDevice, Int64 Timeout_ms = 10000)
        {
            // A zero or -1 handle is treated like a lost device: the Disconnected event fires and
            // no native call is made.
            if ((IntPtr.Zero == hDevice) || (Handles.Invalid == hDevice))
            {
                OnDisconnected(hDevice);
                return (false);
            }

            uint DFURetCode;
            DFU_Status DevStatus = new DFU_Status();

            // Deadline in wall-clock milliseconds from Time.Now_ms. With the default 10000 the
            // loop gives up about ten seconds after entry.
            Int64 TimeoutAbsolute = Time.Now_ms() + Timeout_ms;
            Boolean Timedout = false;
            // The first status read happens before the loop. A device already in STATE_DFU_IDLE
            // therefore returns true at once, without its return code being inspected.
            DFURetCode = SafeNativeMethods.STDFU_GetStatus(ref hDevice, ref DevStatus);
            while (DevStatus.bState != STATE_DFU_IDLE)
            {
                // Fatal codes are 0x12340001–0x12340003 and 0x12340005–0x12340014. RET_NOERROR,
                // RET_ENUM_FINISHED and codes from RET_PIPES_ARE_CLOSED upward fall outside both
                // ranges, so on those the loop keeps polling until idle or timeout.
                if( ((RET_MEMORY <= DFURetCode) && (RET_NOT_IMPLEMENTED >= DFURetCode)) ||                  // First fatal error codes range
                    ((RET_OPEN_DRIVER_ERROR <= DFURetCode) && (RET_DESCRIPTOR_NOT_FOUND >= DFURetCode)) )   // Second fatal error codes range
                {
                    // Way out for fatal errors (e.g. if device was disconnected)
                    OnDisconnected(hDevice);
                    return (false);
                }

                // The deadline is checked only after the fatal-code test, so a fatal code found
                // past the deadline still reports Disconnected rather than Timeout.
                if (TimeoutAbsolute < Time.Now_ms())
                {
                    Timedout = true;
                    break;
                }

                // ClrStatus is sent on every pass, whatever the state. Its return code is ignored;
                // only the following GetStatus result feeds the next fatal-code test.
                SafeNativeMethods.STDFU_ClrStatus(ref hDevice);
                DFURetCode = SafeNativeMethods.STDFU_GetStatus(ref hDevice, ref DevStatus);
            }

            if (Timedout)
            {
                OnTimeout(hDevice);
                return (false);
            }
            else
                return (true);
        }
    
        /// <summary>
        /// Selects configuration 0 through SetConfig, then sends a 5-byte command as block 0 and
        /// waits for idle. A download code other than RET_NOERROR throws an Exception carrying the
        /// code in hex.
        /// </summary>
        public void EraseSector(IntPtr hDevice, uint Address)
        {
            uint DFURetCode;
            byte[] ECmd = new byte[16] { 0x41, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            // Address is packed little-endian into bytes 1–4; for example, 0x08004000 gives 00 40
            // 00 08.
            ECmd[1] = (byte)(Address & 0xFF);
            ECmd[2] = (byte)((Address >> 8) & 0xFF);
            ECmd[3] = (byte)((Address >> 16) & 0xFF);
            ECmd[4] = (byte)((Address >> 24) & 0xFF);

            SetConfig(ref hDevice);
            WaitUntilIdle(ref hDevice);

            // nBytes is 5, so only the first byte and the four address bytes leave the 16-byte
            // buffer, and the trailing 0xFF bytes are not sent.
            DFURetCode = SafeNativeMethods.STDFU_Dnload(ref hDevice, ECmd, 5, 0);

            if (RET_NOERROR != DFURetCode)
                throw (new Exception("STDFU_Dnload returned 0x" + DFURetCode.ToString("X8")));

            WaitUntilIdle(ref hDevice);
        }

        /// <summary>
        /// Sends a 5-byte command as block 0: a fixed first byte followed by SectorStartAddress
        /// little-endian, the same layout as EraseSector. WriteData and ReadData call it for block
        /// 0.
        /// </summary>
        public void SetAddressPointer(IntPtr hDevice, uint SectorStartAddress)
        {
            uint DFURetCode;
            byte[] bArray = new byte[5];
            bArray[0] = 0x21;
            bArray[1] = (byte)(SectorStartAddress & 0xFF);
            bArray[2] = (byte)((SectorStartAddress >> 8) & 0xFF);
            bArray[3] = (byte)((SectorStartAddress >> 16) & 0xFF);
            bArray[4] = (byte)((SectorStartAddress >> 24) & 0xFF);

            WaitUntilIdle(ref hDevice);
            DFURetCode = SafeNativeMethods.STDFU_Dnload(ref hDevice, bArray, 5, 0);
            if (RET_NOERROR != DFURetCode)
                throw (new Exception("STDFU_Dnload returned 0x" + DFURetCode.ToString("X8")));
            WaitUntilIdle(ref hDevice);
        }

        public void WriteData(IntPtr hDevice, uint Address, byte[] Data, uint DataLength, uint BlockNumber)
        {
            uint DFURetCode;
            // A block larger than MaxWriteBlockSize throws before anything is sent; with the
            // default 0x800, a DataLength of 2049 is rejected.
            if (DataLength > MaxWriteBlockSize)
            {
                throw (new Exception("Block size too big (" + DataLength.ToString() + ")"));
            }

            // Address is used only when BlockNumber is 0; for any other block it is ignored.
            if (BlockNumber == 0)
            {
                SetAddressPointer(hDevice, Address);
            }

            WaitUntilIdle(ref hDevice);
            // The block number sent is BlockNumber + 2 cast to ushort. Block 0 therefore goes out
            // as 2, apart from the 0 used by the address and erase commands.
            DFURetCode = SafeNativeMethods.STDFU_Dnload(ref hDevice, Data, DataLength, (ushort)(BlockNumber + 2));
            if (RET_NOERROR != DFURetCode)
                throw (new Exception("STDFU_Dnload returned 0x" + DFURetCode.ToString("X8")));
            // Unlike ReadData, a device that is not idle afterwards (timeout, fatal code or bad
            // handle) throws here.
            if (WaitUntilIdle(ref hDevice) == false)
                throw (new Exception("Device not idle after STDFU_Dnload"));
        }

        public void ReadData(IntPtr hDevice, uint Address, ref byte[] Data, uint DataLength, uint BlockNumber)
        {
            uint DFURetCode;
            // Rejects requests above MaxWriteBlockSize or larger than the supplied buffer; for
            // example, DataLength 100 with a 64-byte Data throws.
            if ((DataLength > MaxWriteBlockSize) || (DataLength > Data.Length))
            {
                throw (new Exception("Requested size too big (" + DataLength.ToString() + ")"));
            }

            if (BlockNumber == 0)
            {
                SetAddressPointer(hDevice, Address);
            }

            WaitUntilIdle(ref hDevice);
            // Uses the same BlockNumber + 2 offset as WriteData. The bytes the native call writes
            // into Data are what the caller reads back.
            DFURetCode = SafeNativeMethods.STDFU_Upload(ref hDevice, Data, DataLength, (ushort)(BlockNumber + 2));
            if (RET_NOERROR != DFURetCode)
                throw (new Exception("STDFU_Upload returned 0x" + DFURetCode.ToString("X8")));
            WaitUntilIdle(ref hDevice);
        }

        /// <summary>
        /// Sends a zero-length download as block 0, then reads the status, clears it and reads it
        /// again. The method passes nothing from these calls back to its caller.
        /// </summary>
        public void ReturnToApp(IntPtr hDevice)
        {
            DFU_Status DevStatus = new DFU_Status();

            WaitUntilIdle(ref hDevice);
            // new byte[1] gives the call a non-null buffer, while nBytes 0 keeps the transfer
            // empty.
            SafeNativeMethods.STDFU_Dnload(ref hDevice, new byte[1], 0, 0);
            SafeNativeMethods.STDFU_GetStatus(ref hDevice, ref DevStatus);
            SafeNativeMethods.STDFU_ClrStatus(ref hDevice);
            SafeNativeMethods.STDFU_GetStatus(ref hDevice, ref DevStatus);
        }

        /// <summary>
        /// Selects configuration, interface and alternate setting 0, waiting for idle before and
        /// after. Any code other than RET_NOERROR throws with the code in hex.
        /// </summary>
        public void SetConfig(ref IntPtr hDevice)
        {
            uint DFURetCode;
            WaitUntilIdle(ref hDevice);

            DFURetCode = SafeNativeMethods.STDFU_SelectCurrentConfiguration(ref hDevice, 0, 0, 0);
            if (DFURetCode != RET_NOERROR)
                throw (new Exception("STDFU_SelectCurrentConfiguration returned " + DFURetCode.ToString("X8")));

            WaitUntilIdle(ref hDevice);
        }

        /// <summary>
        /// This and the following methods return the native status code unchanged, for the caller
        /// to compare with the RET_ constants.
        /// </summary>
        public uint Open(
            [MarshalAs(UnmanagedType.LPStr)]  string szDevicePath,
            out IntPtr hDevice)
        {
            return (SafeNativeMethods.STDFU_Open(szDevicePath, out hDevice));
        }

        public uint Close(
            ref IntPtr hDevice)
        {
            return (SafeNativeMethods.STDFU_Close(ref hDevice));
        }

        public uint Abort(
            ref IntPtr hDevice)
        {
            return (SafeNativeMethods.STDFU_Abort(ref hDevice));
        }

        public uint GetDeviceDescriptor(
            ref IntPtr handle,
            ref USB_DeviceDescriptor descriptor)
        {
            return (SafeNativeMethods.STDFU_GetDeviceDescriptor(ref handle, ref descriptor));
        }

        public uint GetDFUDescriptor(
            ref IntPtr handle,
            ref uint DFUInterfaceNum,
            ref uint NBOfAlternates,
            ref DFU_FunctionalDescriptor dfuDescriptor)
        {
            return (SafeNativeMethods.STDFU_GetDFUDescriptor(ref handle, ref DFUInterfaceNum, ref NBOfAlternates, ref dfuDescriptor));
        }

        public uint GetInterfaceDescriptor(
            ref IntPtr handle,
            uint ConfigIndex,
            uint InterfaceIndex,
            uint AlternateIndex,
            ref USB_InterfaceDescriptor usbDescriptor)
        {
            return (SafeNativeMethods.STDFU_GetInterfaceDescriptor(ref handle, ConfigIndex, InterfaceIndex, AlternateIndex, ref usbDescriptor));
        }

        public uint GetStringDescriptor(
            ref IntPtr handle,
            uint Index,
            IntPtr StringBuffer,
            uint BufferSize)
        {
            // StringBuffer must point to memory the caller has allocated, with its size given in
            // BufferSize.
            return (SafeNativeMethods.STDFU_GetStringDescriptor(ref handle, Index, StringBuffer, BufferSize));
        }
    }
}
