/*
 * Holds one Bluetooth device record as eight string properties. Each property is backed by a
 * private field that starts as an empty string and is marked with DataMemberAttribute for
 * data-contract serialization. Every setter assigns only when the incoming reference differs from
 * the stored one, and the stored value ends up the same either way. Setters accept null, so after
 * a null assignment the getter returns null rather than an empty string. Compared with BTDevice,
 * it adds an Action string and exposes manufacturer data as ManufacturerData.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace EasyConnectManager.Data
{
    internal class SCBTDevice
    {
        /// <summary>
        /// All backing fields start empty rather than null, so a new instance reads and serializes
        /// as empty strings until values are assigned.
        /// </summary>
        private string deviceNameValue = string.Empty;
        private string macAddress = string.Empty;
        private string statusValue = string.Empty;
        private string action = string.Empty;
        private string iconTypeValue = string.Empty;
        private string manufacturerDataValue = string.Empty;
        private string deviceCodeValue = string.Empty;
        private string crypto = string.Empty;

        [DataMemberAttribute()]
        public string DeviceName
        {
            get
            {
                return this.deviceNameValue;
            }
            set
            {
                // ReferenceEquals compares references, not text. An equal string from another
                // source is still assigned, but the value that can be seen does not change.
                if ((object.ReferenceEquals(this.deviceNameValue, value) != true))
                {
                    this.deviceNameValue = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string MacAddress
        {
            get
            {
                return this.macAddress;
            }
            set
            {
                if ((object.ReferenceEquals(this.macAddress, value) != true))
                {
                    this.macAddress = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string Status
        {
            get
            {
                return this.statusValue;
            }
            set
            {
                if ((object.ReferenceEquals(this.statusValue, value) != true))
                {
                    this.statusValue = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string Action
        {
            get
            {
                return this.action;
            }
            set
            {
                if ((object.ReferenceEquals(this.action, value) != true))
                {
                    this.action = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string IconType
        {
            get
            {
                return this.iconTypeValue;
            }
            set
            {
                if ((object.ReferenceEquals(this.iconTypeValue, value) != true))
                {
                    this.iconTypeValue = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string ManufacturerData
        {
            get
            {
                return this.manufacturerDataValue;
            }
            set
            {
                if ((object.ReferenceEquals(this.manufacturerDataValue, value) != true))
                {
                    this.manufacturerDataValue = value;
                }
            }
        }

        [DataMemberAttribute()]
        public string DeviceCode
        {
            get
            {
                return this.deviceCodeValue;
            }
            set
            {
                if ((object.ReferenceEquals(this.deviceCodeValue, value) != true))
                {
                    this.deviceCodeValue = value;
                }
            }
        }

        /// <summary>
        /// CryptoType starts empty here, unlike the "AE" default in BTDevice and BLEDevice.
        /// </summary>
        [DataMemberAttribute()]
        public string CryptoType
        {
            get
            {
                return this.crypto;
            }
            set
            {
                if ((object.ReferenceEquals(this.crypto, value) != true))
                {
                    this.crypto = value;
                }
            }
        }
    }

}
