/*
 * Declares five Bluetooth event kinds, valued zero through four in order.
 */
using EasyConnectManager.Data;

namespace EasyConnectManager.Events
{
    public enum BTEventType
    {
        BleWatcherUpdateStatus,
        ShowConnectedToast,
        RemoveToast,
        BTStatus_ONOFF,
        ShowEasyConnectToast,
    }
}
