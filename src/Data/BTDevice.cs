/*
 * Describes one Bluetooth device as public string fields. Status starts as
 * Defines.BT_STATUS_PAIRED and CryptoType as "AE", and the remaining fields start null until a
 * caller sets them.
 */
using System;

#pragma warning disable CS1591
namespace EasyConnectManager.Data
{
    /// <summary>
    /// QuavilorAccount and RegistedDevice are string flags defaulting to "0".
    /// </summary>
    public class BTDevice
    {
        public string DeviceName;
        public string OrgDeviceName;
        public string MacAddress;
        public string IconType;
        public string DeviceCode;
        public string Manufacturerdata;
        public string Index;
        public string Status = Defines.BT_STATUS_PAIRED;
        public string QuavilorAccount = "0";
        public string RegistedDevice = "0";
        public string CryptoType = "AE";

        public BTDevice() { }
    }
}
