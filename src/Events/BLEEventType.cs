/*
 * Declares the BLE event kinds, currently one member valued zero.
 */
namespace EasyConnectManager.Events
{
    public enum BLEEventType
    {
        ShowConnnetRequestToast,
    }
}
