/*
 * Defines the event payloads for the BLE and Bluetooth managers. Each payload carries an event
 * type plus the device MAC, status and name as strings, with BLE events adding Index and
 * DeviceCode and Bluetooth events adding ImagePath.
 */
using System;
using EasyConnectManager.Events;

#pragma warning disable CS1591

namespace EasyConnectManager.Events
{
    public class BLEManagerEventArgs : EventArgs
    {
        public BLEEventType EventName { get; set; }
        public string Mac { get; set; }
        public string Status { get; set; }
        public string DeviceName { get; set; }
        public string Index { get; set; }
        public string DeviceCode { get; set; }
    }

    public class BTManagerEventArgs : EventArgs
    {
        public BTEventType EventName { get; set; }

        public string Mac { get; set; }
        public string Status { get; set; }
        public string DeviceName { get; set; }
        public string ImagePath { get; set; }
    }
}
