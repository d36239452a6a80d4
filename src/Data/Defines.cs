/*
 * Holds shared constants: settings file names, Bluetooth status strings, a theme enum and custom
 * window message codes.
 */
namespace EasyConnectManager.Data
{
    class Defines
    {
        public Defines()
        {

        }
        public static readonly string DATA_FILE_NAME = "SettingsUWA.ini";
        public static readonly string BT_DATA_FILE_NAME = "SettingsBT.BT";
        public static readonly string BLE_DATA_FILE_NAME = "SettingsBLE.BLE";

        public static readonly string BT_STATUS_CONNECTED = "Connected";
        public static readonly string BT_STATUS_PAIRED = "Paired";
        /// <summary>
        /// Light is pinned to 0, so Dark follows as 1.
        /// </summary>
        public  enum WindowsTheme
        {
            Light = 0,
            Dark
        }

        /// <summary>
        /// Being static readonly rather than const, these codes cannot serve as switch case labels;
        /// each adds its own offset to 0x400, e.g. WM_TRAY_ON is 1024 + 301 = 1325.
        /// </summary>
        public static readonly int WM_USER = 0x400;
        public static readonly int WM_TRAY_ON = WM_USER + 301;
        public static readonly int WM_TRAY_OFF = WM_USER + 302;
        public static readonly int WM_BUDS_CONNECT = WM_USER + 303;
        public static readonly int WM_BUDS_DISCONNECT = WM_USER + 304;
        public static readonly int WM_DEVICE_LIST = WM_USER + 305;
        public static readonly int WM_SHOW_NOTI = WM_USER + 306;
        public static readonly int WM_SYNC_ON = WM_USER + 307;
        public static readonly int WM_SYNC_OFF = WM_USER + 308;
        public static readonly int WM_FORCE_BLE_WATCHER_START = WM_USER + 309;
    }
}
