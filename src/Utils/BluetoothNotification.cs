using System;
using System.Runtime.InteropServices;

namespace EasyConnectManager.Utils
{
    /// <summary>
    /// 블루투스 노티
    /// </summary>
    public static class BlueToothNotification
    {
        /// <summary>
        /// Standard WM_DEVICECHANGE event codes, compared against wparam in the window hook.
        /// </summary>
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        public const int WM_DEVICE_CHANGED = 0x0219;

        /// <summary>
        /// The Bluetooth setup class, not a device interface class, so no interface is registered
        /// under it. Registration therefore asks for every interface class, and Windows then
        /// ignores this GUID.
        /// </summary>
        private static readonly Guid GuidDevClassBluetooth = new Guid("E0CBF06C-CD8B-4647-BB8A-263B43F0F974");
        /// <summary>
        /// Holds only the most recent registration; registering twice overwrites it, so only the
        /// last one can be unregistered.
        /// </summary>
        private static IntPtr notification = IntPtr.Zero;

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            /// <summary>
            /// Placeholder for the variable-length name; a filter passes it as zero.
            /// </summary>
            internal short Name;
        }

        /// <summary>
        /// 장치 연결 상태 변경 핸들러 등록
        /// </summary>
        /// <param name="windowHandle">window handle</param>
        public static void RegisterDeviceNotificationProc(IntPtr windowHandle)
        {
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE
            {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = GuidDevClassBluetooth,
                Name = 0
            };

            // Size must be the marshaled size of the struct, because the filter's size field is
            // what Windows reads to interpret it.
            devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);
            IntPtr pDevBroadcastDeviceInterface = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, pDevBroadcastDeviceInterface, true);
            // The recipient is a window handle (DEVICE_NOTIFY_WINDOW_HANDLE is 0), so events
            // arrive as WM_DEVICECHANGE on that window; zero is returned on failure. Windows copies
            // the filter, so the buffer is freed right after.
            notification = RegisterDeviceNotification(windowHandle, pDevBroadcastDeviceInterface, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            Marshal.FreeHGlobal(pDevBroadcastDeviceInterface);
        }

        public static void UnregisterDeviceNotificationProc()
        {
            // Passes whatever handle was stored last, which is zero if registration never ran.
            UnregisterDeviceNotification(notification);
        }

        [DllImport(@"user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport(@"user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
