/*
 * Holds the state of one BLE device record. Most string fields start empty, Status starts as
 * Defines.BT_STATUS_PAIRED and CryptoType as "AE". An instance can be built from a BTDevice or
 * refreshed from one with Update, and both copy the name, MAC address, status and device code.
 */
using System;
using EasyConnectManager.Events;

#pragma warning disable CS1591
namespace EasyConnectManager.Data
{
    public class BLEDevice
    {
        public bool bOpenSocket = false;
        public string DeviceName = string.Empty;
        public string DeviceNameScanResponse = string.Empty;
        public string MacAddress = string.Empty;
        public string BLEMacAddress = string.Empty;
        public string Status = Defines.BT_STATUS_PAIRED;
        public string SequenceNumber = string.Empty;
        public string DeviceCode = string.Empty;
        public string Index = string.Empty;
        public string CryptoType = "AE";
        

        public BLEDevice() { }

        /// <summary>
        /// Also clears SequenceNumber and bOpenSocket, so the object starts with no sequence and no
        /// socket marked open.
        /// </summary>
        public BLEDevice(BTDevice bTDevice)
        {
            DeviceName = bTDevice.DeviceName;
            MacAddress = bTDevice.MacAddress;
            Status = bTDevice.Status;
            DeviceCode = bTDevice.DeviceCode;
            SequenceNumber = string.Empty;
            bOpenSocket = false;
        }

        /// <summary>
        /// Copies the same four fields as the constructor. SequenceNumber, bOpenSocket,
        /// BLEMacAddress, Index and DeviceNameScanResponse keep their current values across a
        /// refresh.
        /// </summary>
        public void Update(BTDevice bTDevice)
        {
            DeviceName = bTDevice.DeviceName;
            MacAddress = bTDevice.MacAddress;
            Status = bTDevice.Status;
            DeviceCode = bTDevice.DeviceCode;
        }
    }

}
