// Stand-in for Microsoft.WindowsAPICodePack.ApplicationServices.PowerManager (Windows API Code
// Pack), which no NuGet feed here serves. It holds only the two members that this program calls and
// asks Windows for the monitor's power state: when the first handler is attached, a hidden window of
// its own registers for the console display state (RegisterPowerSettingNotification), and Windows
// then sends the current state at once and each change after it.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public static class PowerManager
    {
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        // POWERBROADCAST_SETTING: the setting's GUID (16 bytes), a 32-bit DataLength, then the data.
        private const int POWERBROADCAST_SETTING_DATA_OFFSET = 20;

        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

        private static readonly object eventLock = new object();
        private static volatile bool isMonitorOn = true;
        private static EventHandler isMonitorOnChanged;
        private static HwndSource source;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        public static event EventHandler IsMonitorOnChanged
        {
            add
            {
                lock (eventLock)
                {
                    isMonitorOnChanged += value;
                    if (source == null)
                    {
                        // WindowStyle 0 keeps the window hidden.
                        source = new HwndSource(new HwndSourceParameters("PowerManager") { WindowStyle = 0 });
                        source.AddHook(WndProc);
                        RegisterPowerSettingNotification(source.Handle, ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_WINDOW_HANDLE);
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    isMonitorOnChanged -= value;
                }
            }
        }

        public static bool IsMonitorOn
        {
            get
            {
                return isMonitorOn;
            }
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE
                && Marshal.PtrToStructure<Guid>(lParam) == GUID_CONSOLE_DISPLAY_STATE)
            {
                // 0 is off; 1 (on) and 2 (dimmed) count as on.
                bool isOn = Marshal.ReadInt32(lParam, POWERBROADCAST_SETTING_DATA_OFFSET) != 0;
                if (isOn != isMonitorOn)
                {
                    isMonitorOn = isOn;

                    // The handlers sleep while they hold a lock, so they run off the UI thread.
                    EventHandler handler = isMonitorOnChanged;
                    if (handler != null)
                    {
                        Task.Run(() => handler(null, EventArgs.Empty));
                    }
                }
            }

            return IntPtr.Zero;
        }
    }
}
