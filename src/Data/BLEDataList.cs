/*
 * Keeps an in-memory list of BLEDevice records, reached through the lazily created Instance, and
 * saves it as a JSON file under Util.GetDataPath(). Callers add or merge records by MacAddress
 * with SetBLEData or SetBLEDataUsingBTData, change single fields by Index or MacAddress, and read
 * back either live entries or copies of the list. LoadFile replaces the list with the file's
 * contents, passing both address fields through Util.Decryption. SaveFile writes copies whose
 * address fields go through Util.Encryption, so the live entries keep their plain values.
 */
using EasyConnectManager.Utils;
using Newtonsoft.Json;
using Quavilor.ProductDiscovery.DeviceDB.Device.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EasyConnectManager.Data
{
    class BLEDataList
    {
        /// <summary>
        /// Created on the first read of Instance; the constructor is public, so code can also build
        /// separate instances, each with its own list and the same file path.
        /// </summary>
        private static BLEDataList _instance;

        public static BLEDataList Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BLEDataList();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Live list of stored records; most lookups match entries by MacAddress. The null checks
        /// in the methods below guard against the finalizer having set it to null.
        /// </summary>
        List<BLEDevice> BLEDevices = new List<BLEDevice>();
        /// <summary>
        /// The constructor replaces this with the file name appended directly to
        /// Util.GetDataPath(), with no separator added, so the result depends on that path ending
        /// with one.
        /// </summary>
        string FilePath = @"C:\ProgramData\Quavilor\QuavilorSettings\GalaxyBLESettings.BLE";
        /// <summary>
        /// Only SaveFile takes this lock, so two saves through this object never write the file at
        /// the same time.
        /// </summary>
        private readonly object bleDataLock = new object();

        public BLEDataList()
        {
            FilePath = Util.GetDataPath() + @"GalaxyBLESettings.BLE";

            // Creates a missing file so LoadFile can find it; a failure is swallowed, and LoadFile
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

        ~BLEDataList()
        {
            // Drops the entries when the object is collected; the null assigned next is why the
            // other methods test the list before use.
            BLEDevices.Clear();
            BLEDevices = null;
        }

        #region BLE Data 
        /// <summary>
        /// Merges by MacAddress: an unknown address stores the caller's object itself, not a copy,
        /// so later changes the caller makes to it show in the list. A known address updates the
        /// stored entry in place, keeps its Index, and copies Status only when isStatus is true.
        /// </summary>
        public void SetBLEData(BLEDevice data, bool isStatus = true)
        {
            if (BLEDevices != null)
            {
                BLEDevice temp = BLEDevices.Find(x => x.MacAddress == data.MacAddress);
                if (temp == null)
                {
                    BLEDevices.Add(data);
                }
                else
                {
                    // Connection status update only for changed BLE device ater connected  
                    if (isStatus)
                    {
                        temp.Status = data.Status;
                    }

                    temp.DeviceName = data.DeviceName;
                    temp.DeviceNameScanResponse = data.DeviceNameScanResponse;
                    // Writes back the same value the entry was just matched on.
                    temp.MacAddress = data.MacAddress;
                    temp.SequenceNumber = data.SequenceNumber;
                    temp.DeviceCode = data.DeviceCode;
                    temp.bOpenSocket = data.bOpenSocket;
                    temp.BLEMacAddress = data.BLEMacAddress;
                }
            }
        }

        /// <summary>
        /// Adds or refreshes an entry from a BTDevice with the same MacAddress, copying Status,
        /// DeviceName, MacAddress, DeviceCode and Index. Fields a BTDevice does not supply, such as
        /// SequenceNumber and BLEMacAddress, stay unset on a new entry and untouched on an existing
        /// one. The copied Index is what the Index-based methods below match on.
        /// </summary>
        public void SetBLEDataUsingBTData(BTDevice data)
        {
            if (BLEDevices != null)
            {
                BLEDevice temp = BLEDevices.Find(x => x.MacAddress == data.MacAddress);
                if (temp == null)
                {
                    BLEDevices.Add(new BLEDevice
                    {
                        Status = data.Status,
                        DeviceName = data.DeviceName,
                        MacAddress = data.MacAddress,
                        DeviceCode = data.DeviceCode,
                        Index = data.Index
                    });
                }
                else
                {
                    temp.Status = data.Status;
                    temp.DeviceName = data.DeviceName;
                    temp.MacAddress = data.MacAddress;
                    temp.DeviceCode = data.DeviceCode;
                    temp.Index = data.Index;
                }
            }
        }

        // 백그라운드에서 데이터 업데이트 
        public void UpdateBLEDataForBackgroundTask(string index, string deviceCode, string deviceSeq)
        {
            // Looks the entry up by Index rather than MacAddress; an unknown index changes
            // nothing.
            if (BLEDevices != null)
            {
                BLEDevice temp = BLEDevices.Find(x => x.Index == index);
                if (temp != null)
                {
                    // A null or empty deviceSeq keeps the stored SequenceNumber, while deviceCode
                    // is written every time, even when it is null.
                    if (!string.IsNullOrEmpty(deviceSeq))
                    {
                        temp.SequenceNumber = deviceSeq;
                    }
                    temp.DeviceCode = deviceCode;
                }
            }
        }

        /// <summary>
        /// Removes the first entry whose MacAddress equals data's; an unknown address is ignored,
        /// and the file changes only on a later SaveFile.
        /// </summary>
        public void RemoveBLEData(BLEDevice data)
        {
            if (BLEDevices != null)
            {
                BLEDevice temp = BLEDevices.Find(x => x.MacAddress == data.MacAddress);

                if (temp != null)
                {
                    BLEDevices.Remove(temp);
                }
            }
        }

        /// <summary>
        /// Returns a shallow copy: callers may add to or remove from it without touching the store,
        /// but the BLEDevice objects are the stored ones, so editing one edits the stored entry.
        /// </summary>
        public List<BLEDevice> GetBLEDeviceList()
        {
            return BLEDevices.ToList<BLEDevice>();
        }

        /// <summary>
        /// Returns the live stored entry, or null when no MacAddress matches.
        /// </summary>
        public BLEDevice GetBLEDevice(string macAddress)
        {
            if (BLEDevices != null)
            {
                return BLEDevices.Find(x => x.MacAddress == macAddress);
            }

            return null;
        }

        /// <summary>
        /// Returns the first live entry whose Index matches, or null.
        /// </summary>
        public BLEDevice GetBLEDeviceUsingIndex(string index)
        {
            if (BLEDevices != null)
            {
                return BLEDevices.Find(x => x.Index == index);
            }

            return null;
        }
        /// <summary>
        /// Changes only Status of the entry with this address; an unknown address is ignored.
        /// </summary>
        public void UpdateState(string macAddress, string status)
        {
            if (BLEDevices != null)
            {
                BLEDevice temp = BLEDevices.Find(x => x.MacAddress == macAddress);
                if (temp != null)
                {
                    temp.Status = status;
                }
            }
        }
        #endregion

        #region File
        // load from file(db)
        public void LoadFile()
        {
            // Replaces rather than merges: the list is cleared first, so a read or parse error
            // leaves it empty. An empty file makes DeserializeObject return null, and the else
            // branch then restores an empty list.
            if (File.Exists(FilePath))
            {
                if (BLEDevices == null)
                {
                    BLEDevices = new List<BLEDevice>();
                }

                BLEDevices.Clear();
                Logger.Get().Debug("BLEDeviceList exsit");

                try
                {
                    // FileShare.ReadWrite lets the read go ahead while another handle has the file
                    // open for writing.
                    using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string read = sr.ReadToEnd();
                            // Assigns a new list object in place of the cleared one.
                            BLEDevices = JsonConvert.DeserializeObject<List<BLEDevice>>(read);
                            if (BLEDevices != null)
                            {
                                foreach (var ble in BLEDevices)
                                {
                                    // Both address fields go through Util.Decryption before any
                                    // lookup compares MacAddress against them; SaveFile writes
                                    // these same two fields through Util.Encryption.
                                    ble.BLEMacAddress = Util.Decryption(ble.BLEMacAddress);
                                    ble.MacAddress = Util.Decryption(ble.MacAddress);
                                }
                            }
                            else
                            {
                                if (BLEDevices == null)
                                {
                                    BLEDevices = new List<BLEDevice>();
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
                Logger.Get().Debug("BLEDBFilePath not exsit");
                // With no file present, the current list is emptied.
                BLEDevices.Clear();
            }
        }

        // write to file
        public void SaveFile()
        {
            lock (bleDataLock)
            {
                try
                {
                    if (BLEDevices != null)
                    {
                        List<BLEDevice> writeList = new List<BLEDevice>(BLEDevices.Count);
                        // Iterates over a ToList snapshot and builds a fresh copy of each entry,
                        // so the encryption applies only to the written copies and the live
                        // entries keep their plain values.
                        foreach (BLEDevice device in BLEDevices.ToList<BLEDevice>())
                        {
                            // Unlike the merge methods, the written copy carries Index and a fixed
                            // CryptoType value as well.
                            BLEDevice de = new BLEDevice
                            {
                                Status = device.Status,
                                DeviceName = device.DeviceName,
                                DeviceNameScanResponse = device.DeviceNameScanResponse,
                                MacAddress = Util.Encryption(device.MacAddress),
                                SequenceNumber = device.SequenceNumber,
                                DeviceCode = device.DeviceCode,
                                bOpenSocket = device.bOpenSocket,
                                BLEMacAddress = Util.Encryption(device.BLEMacAddress),
                                Index = device.Index,
                                CryptoType = "AE",
                            };

                            writeList.Add(de);
                        }

                        // Passing false truncates and overwrites the file. Encoding.Unicode writes
                        // UTF-16 with a byte order mark, and the StreamReader in LoadFile detects
                        // that mark when reading.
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

                // Logged whether the write succeeded, failed, or was skipped because the list was
                // null.
                Logger.Get().Debug("Done");
            }
        }
        #endregion

        #region BLEBackground 
        /// <summary>
        /// Reads a single BLEDevice object, not a list, from the given path and returns it without
        /// touching the stored list or decrypting any field. It returns null when the file is
        /// missing or empty, or when reading or parsing fails; those errors are logged.
        /// </summary>
        public BLEDevice LoadTempBLEDataForBackground(string filePath)
        {
            BLEDevice bleData = null;
            if (File.Exists(filePath))
            {
                Logger.Get().Debug("TempBLEData exsit");

                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string read = sr.ReadToEnd();
                            bleData = JsonConvert.DeserializeObject<BLEDevice>(read);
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
                Logger.Get().Debug("BLEDBFilePath not exsit");
            }

            return bleData;
        }
        #endregion
    }
}
