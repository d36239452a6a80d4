/*
 * Holds P/Invoke declarations for Bluetooth radio enumeration, DeviceIoControl, closing handles
 * and registry change notification. DisconnectBTNative uses the radio functions: it walks the
 * local Bluetooth radios and sends each one a device I/O control carrying a 64-bit address,
 * stopping at the first radio that accepts it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EasyConnectManager.Utils
{
    internal static class NativeAPI
    {
        public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

        [DllImport("Irprops.cpl", SetLastError = true)]
        private static extern uint BluetoothRemoveDevice(ref ulong pAddress);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, ref IntPtr phRadio);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern bool BluetoothFindNextRadio(IntPtr hFind, ref IntPtr phRadio);

        [DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
        internal static extern bool BluetoothFindRadioClose(IntPtr hFind);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool DeviceIoControl(
            IntPtr DeviceHandle,
            int IoControlCode,
            ref long InBuffer,
            int InBufferSize,
            IntPtr OutBuffer,
            int OutBufferSize,
            ref int BytesReturned,
            IntPtr Overlapped
        );

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The safe handle types let the marshaller pass the registry key and the event handle
        /// directly. The int result is a Win32 error code, zero on success.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey,
            bool watchSubtree,
            int dwNotifyFilter,
            SafeWaitHandle hEvent,
            bool fAsynchronous);

        /// <summary>
        /// blue tooth address
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal class BluetoothAddress
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U8)]
            internal ulong ullLong;

            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] rgBytes;

            /// <summary>
            /// ctor
            /// </summary>
            internal BluetoothAddress()
            {
                ullLong = 0;
                rgBytes = new byte[6];
            }
        }

        internal struct BLUETOOTH_FIND_RADIO_PARAMS
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwSize;
        }

        /// <summary>
        /// BT 연결 끊기
        /// </summary>
        /// <param name="addr">address</param>
        /// <returns>result</returns>
        public static bool DisconnectBTNative(long addr)
        {
            Logger.Get().Debug($"DisconnectBTNative");

            // Starts false, so the method returns false when no radio is found or when an
            // exception occurs before any call succeeds.
            bool firstResult = false;
            try
            {
                IntPtr hRadio = IntPtr.Zero;
                int ioctrlcode = 0x41000C;
                BLUETOOTH_FIND_RADIO_PARAMS radioParam = new BLUETOOTH_FIND_RADIO_PARAMS();
                // BluetoothFindFirstRadio requires dwSize to equal the structure size before the
                // call.
                radioParam.dwSize = Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS));
                // The return value is the search handle, and hRadio receives the first radio; when
                // no radio is found hRadio stays zero, the loop is skipped and false is returned.
                var hFind = NativeAPI.BluetoothFindFirstRadio(ref radioParam, ref hRadio);
                int bytesReturned = 0;

                // The loop ends at the first radio whose DeviceIoControl returns true. With two
                // radios where the first fails and the second succeeds, this makes two calls and
                // returns true.
                while (!firstResult && hRadio != IntPtr.Zero)
                {
                    // The address is passed by reference as the 8-byte input buffer, matching the
                    // size of a long; no output buffer is supplied.
                    firstResult = NativeAPI.DeviceIoControl(
                        hRadio,
                        ioctrlcode,
                            ref addr,
                            8,
                            IntPtr.Zero, 0,
                            ref bytesReturned,
                            IntPtr.Zero);

                    // Each radio handle is closed right after its attempt, whether or not the call
                    // succeeded.
                    CloseHandle(hRadio);

                    if (!firstResult)
                    {
                        // When enumeration ends, hRadio is cleared so the loop exits with the last
                        // result, false.
                        if (!BluetoothFindNextRadio(hFind, ref hRadio))
                            hRadio = IntPtr.Zero;
                    }
                }

                // The search handle is closed once, after the loop, whatever the result.
                BluetoothFindRadioClose(hFind);

                Logger.Get().Debug($"DisconnectBTNative - result = {firstResult}");
            }
            catch (Exception e)
            {
                // The exception is only logged, and the method returns whatever firstResult held
                // when it was thrown.
                Logger.Get().Error($"DisconnectBTNative - ex = {e.Message}");
            }

            return firstResult;
        }
    }
}
