/*
 * Carries the result of a battery reading for one device. bResult marks the outcome, and Case,
 * Left, Right, Earbuds and ImagePath are string slots that callers fill in. The other constructors
 * copy the identifying fields from a BTDevice or a BLEDevice.
 */
#pragma warning disable CS1591
namespace EasyConnectManager.Data
{
    public class BTBattery
    {
        public bool bResult;
        public string DeviceName;
        public string MacAddress;
        public string DeviceCode;
        public string Case;
        public string Left;
        public string Right;
        public string Earbuds;
        public string ImagePath;
        
        /// <summary>
        /// Sets only the result, so every identity and level field stays null.
        /// </summary>
        public BTBattery(bool result)
        {
            bResult = result;
        }

        public BTBattery(BTDevice bTDevice,bool result)
        {
            DeviceName = bTDevice.DeviceName;
            MacAddress = bTDevice.MacAddress;
            DeviceCode = bTDevice.DeviceCode;
            bResult = result;
        }
        public BTBattery(BLEDevice bleDevice, bool result)
        {
            DeviceName = bleDevice.DeviceName;
            MacAddress = bleDevice.MacAddress;
            DeviceCode = bleDevice.DeviceCode;
            bResult = result;
        }
    }
}
