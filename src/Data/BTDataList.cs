/*
 * Holds Bluetooth device records in a static list shared by every BTDataList object, reached
 * mainly through the lazily created Instance, and saves them as JSON under Util.GetDataPath().
 * SetBTData merges records by MacAddress and gives each new one a numeric string Index. Other
 * members set DeviceCode, remove entries, or return live entries and copies, and
 * GetLocalBTDeviceList filters on RegistedDevice. LoadFile swaps in the file's contents after
 * passing MacAddress and Manufacturerdata through Util.Decryption. SaveFile writes copies of those
 * fields through Util.Encryption, waits one second, and then sends an EVENT_DEVICE_CHANGE notice
 * through Util.SendCustomData.
 */
using EasyConnectManager.Utils;
using Newtonsoft.Json;
using Quavilor.ProductDiscovery.DeviceDB.Device.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace EasyConnectManager.Data
{
    class BTDataList
    {
        /// <summary>
        /// Static, unlike the fields below: every BTDataList object reads and writes this one list,
        /// and LoadFile on any of them replaces it for all.
        /// </summary>
        private static List<BTDevice> BTDevices = new List<BTDevice>();
        
        private static BTDataList _instance = null;

        public static BTDataList Instance
        {
            get
            {
                // Built on the first read of Instance; the constructor is public, so other objects
                // can exist, and they share the static list.
                if (_instance == null)
                {
                    _instance = new BTDataList();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The constructor replaces this with the file name appended directly to
        /// Util.GetDataPath().
        /// </summary>
        string FilePath = @"C:\ProgramData\Quavilor\QuavilorSettings\GalaxyBTSettings.BT";

        /// <summary>
        /// An instance field, so it only orders SaveFile calls made on the same object; saves
        /// through two objects share the list and the file but not this lock.
        /// </summary>
        private readonly object btDataLock = new object();
        public BTDataList()
        {
            FilePath = Util.GetDataPath() + @"GalaxyBTSettings.BT";

            // Creates a missing file so LoadFile can find it; errors are ignored, and LoadFile
            // then takes its not-found branch and clears the list.
            if (!File.Exists(FilePath))
            {
                try
                {
                    Util.CreateFile(FilePath);
                }
                catch
                {
                    // nothing to do
                }
            }
        }

        /// <summary>
        /// Clears and nulls the static list that every instance shares, but only for the Instance
        /// object, so a second instance that is collected leaves the list alone.
        /// </summary>
        ~BTDataList()
        {
            if (this == _instance)
            {
                BTDevices.Clear();
                BTDevices = null;
            }
        }

        #region BT Data
        /// <summary>
        /// A new entry gets Index = one above the highest stored Index, so the first is "0" and,
        /// after removing "1" from "0","1","2", the next add gets "3": no two entries share one.
        /// </summary>
        public void SetBTData(BTDevice data)
        {
            if (BTDevices != null)
            {
                BTDevice temp = BTDevices.Find(x => x.MacAddress == data.MacAddress);
                if (temp == null) // added
                {
                    // Each stored Index that parses as an int contributes index + 1, any other
                    // value contributes 0, and an empty list gives 0 through DefaultIfEmpty. For
                    // stored values "0", "2" and "x" the new entry gets "3". The caller's own
                    // object is stored, and its Index is overwritten.
                    data.Index = BTDevices.Select(x => int.TryParse(x.Index, out int index) ? index + 1 : 0).DefaultIfEmpty(0).Max().ToString();
                    BTDevices.Add(data);
                }
                else // update
                {
                    // A null or empty OrgDeviceName keeps the stored one; the other fields below
                    // are copied even when null, and Index is never changed on update.
                    if (!string.IsNullOrEmpty(data.OrgDeviceName))
                    {
                        temp.OrgDeviceName = data.OrgDeviceName;
                    }
                    temp.MacAddress = data.MacAddress;
                    temp.DeviceName = data.DeviceName;
                    temp.Status = data.Status;
                    temp.IconType = data.IconType;
                    temp.DeviceCode = data.DeviceCode;
                    temp.Manufacturerdata = data.Manufacturerdata;
                    temp.QuavilorAccount = data.QuavilorAccount;
                    temp.RegistedDevice = data.RegistedDevice;
                }
            }
        }

        /// <summary>
        /// An unknown address is ignored, and any exception is logged rather than thrown.
        /// </summary>
        public void SetDeviceCode(string macAddress, string deviceCode)
        {
            try
            {
                if (BTDevices != null)
                {
                    BTDevice temp = BTDevices.Find(x => x.MacAddress == macAddress);
                    if (temp != null)
                    {
                        temp.DeviceCode = deviceCode;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Get().Error(e.Message);
            }
        }

        /// <summary>
        /// Returns string.Empty when nothing matches, but returns the stored DeviceCode as is,
        /// possibly null, when an entry is found.
        /// </summary>
        public string GetBTDeviceCode(string macAddress)
        {
            string code = string.Empty;
            try
            {
                if (BTDevices != null)
                {
                    BTDevice temp = BTDevices.Find(x => x.MacAddress == macAddress);
                    if (temp != null)
                    {
                        code = temp.DeviceCode;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Get().Error(e.Message);
            }
            return code;
        }

        /// <summary>
        /// Removes the first entry with data's MacAddress; an unknown address is ignored. The file
        /// changes only on a later SaveFile.
        /// </summary>
        public void RemoveBTData(BTDevice data)
        {
            if (BTDevices != null)
            {
                BTDevice temp = BTDevices.Find(x => x.MacAddress == data.MacAddress);
                if (temp != null)
                {
                    BTDevices.Remove(temp);
                }
            }
        }

        /// <summary>
        /// Shallow copy: the list object is new, but its BTDevice objects are the stored ones.
        /// </summary>
        public List<BTDevice> GetBTDeviceList()
        {
            return BTDevices.ToList<BTDevice>();
        }

        public List<BTDevice> GetLocalBTDeviceList()
        {
            // Keeps only entries whose RegistedDevice is exactly "1"; any other value, null
            // included, is left out.
            return BTDevices.Where(x => x.RegistedDevice == "1").ToList<BTDevice>();
        }

        /// <summary>
        /// Returns the live stored entry, or null.
        /// </summary>
        public BTDevice GetBTDeviceUsingMac(string macAddress)
        {
            if (BTDevices != null)
            {
                return BTDevices.Find(x => x.MacAddress == macAddress);
            }

            return null;
        }

        /// <summary>
        /// Matches the Index string that SetBTData assigned or that was read from the file.
        /// </summary>
        public BTDevice GetBTDeviceUsingIndex(string index)
        {
            if (BTDevices != null)
            {
                return BTDevices.Find(x => x.Index == index);
            }

            return null;
        }
        #endregion

        #region File
        public void LoadFile()
        {
            // Clears the list before reading, so a read or parse failure leaves the shared list
            // empty; an empty file deserializes to null, which becomes an empty list.
            if (File.Exists(FilePath))
            {
                if (BTDevices == null)
                {
                    BTDevices = new List<BTDevice>();
                }

                BTDevices.Clear();
                Logger.Get().Debug("BTDeviceList exsit");

                try
                {
                    using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string read = sr.ReadToEnd();
                            BTDevices = JsonConvert.DeserializeObject<List<BTDevice>>(read);
                            if (BTDevices == null)
                            {
                                BTDevices = new List<BTDevice>();
                            }
                            else
                            {
                                foreach (var bt in BTDevices)
                                {
                                    // MacAddress and Manufacturerdata go through Util.Decryption
                                    // before lookups compare MacAddress; SaveFile writes these
                                    // same fields through Util.Encryption.
                                    bt.MacAddress = Util.Decryption(bt.MacAddress);
                                    bt.Manufacturerdata = Util.Decryption(bt.Manufacturerdata);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Get().Error("ex = " + ex.Message);
                }
            }
            else
            {
                Logger.Get().Debug("BTDBFilePath not exsit");
                // With no file present, the shared list is emptied.
                BTDevices.Clear();
            }
        }

        public void SaveFile()
        {
            lock (btDataLock)
            {
                try
                {
                    if (BTDevices != null)
                    {

                        List<BTDevice> writeList = new List<BTDevice>(BTDevices.Count);

                        // Copies each entry from a ToList snapshot, so the encryption reaches only
                        // the written copies and the live entries keep their plain values.
                        foreach (BTDevice device in BTDevices.ToList<BTDevice>())
                        {
                            BTDevice de = new BTDevice
                            {
                                DeviceName = device.DeviceName,
                                OrgDeviceName = device.OrgDeviceName,
                                MacAddress = Util.Encryption(device.MacAddress),
                                Status = device.Status,
                                IconType = device.IconType,
                                DeviceCode = device.DeviceCode,
                                Manufacturerdata = Util.Encryption(device.Manufacturerdata),
                                Index = device.Index,
                                QuavilorAccount = device.QuavilorAccount,
                                RegistedDevice = device.RegistedDevice,
                                CryptoType = "AE",
                            };

                            writeList.Add(de);
                        }

                        // Overwrites the file as UTF-16 with a byte order mark, which the UTF-8
                        // StreamReader in LoadFile detects when reading.
                        using (StreamWriter file = new StreamWriter(FilePath, false, Encoding.Unicode))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            serializer.Serialize(file, writeList);
                            file.Flush();
                        }

                        writeList.Clear();
                        writeList = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Get().Error("ex = " + ex.Message);
                }

                // Runs inside the lock whether or not the write succeeded, so the change notice
                // follows a one-second pause, and another SaveFile on this object waits until it
                // ends.
                Thread.Sleep(1000);
                Util.SendCustomData("EVENT_DEVICE_CHANGE", "Update");

                Logger.Get().Debug("Done");
            }
        }
        #endregion

        /// <summary>
        /// Empties the shared list in memory only; the file keeps its contents until SaveFile runs.
        /// </summary>
        public void RemoveAll()
        {
            try
            {
                if (BTDevices != null && BTDevices.Count() > 0)
                {
                    BTDevices.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Get().Error("ex = " + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the finalizer has set the list to null.
        /// </summary>
        public int CurrentDataCount()
        {
            if (BTDevices != null)
            {
                return BTDevices.Count();
            }

            return 0;
            
        }
    }
}
