/*
 * Watches Bluetooth LE advertisements filtered to one manufacturer data section and uses them to
 * keep a persisted list of known devices current and to raise a connect-request event. Start
 * either hands scanning to a background task through an app service or runs the in-process passive
 * watcher. It also adds an active watcher while any stored device still lacks a BLE address. Both
 * watchers feed Watcher_Received, which learns BLE addresses and names from scan responses and,
 * once an address is known, reads device codes and sequence numbers from advertisements. Update
 * and UpdateState keep the BLE list aligned with the classic device list and with connection
 * state.
 */
using System;
using System.Linq;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using EasyConnectManager.Data;
using EasyConnectManager.Events;
using EasyConnectManager.Utils;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using EasyConnectManager.Manager;
using System.Globalization;
using Windows.System.Power;

namespace EasyConnectManager.Manager
{
    partial class BLEManager
    {
        /// <summary>
        /// Passive watcher matched against the longer byte pattern. StartFindDevice creates it
        /// once, and only Stop sets it back to null.
        /// </summary>
        private BluetoothLEAdvertisementWatcher wearableWatcher;
        /// <summary>
        /// Active watcher that exists only while some stored device has no BLE address.
        /// StopScanResponseWatcher releases it, and Watcher_Received calls that once every address
        /// is filled.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcherForScanResponse;

        /// <summary>
        /// Raised through OnBLEDeviceInfoUpdateHandler, whose only caller in this class sends the
        /// connect-request toast event type.
        /// </summary>
        public event EventHandler<BLEManagerEventArgs> BLEManagerEvent;

        /// <summary>
        /// Set in Start and read again in Watcher_Received. It stays null until Start runs, and
        /// while it is null the copy step in Watcher_Received is skipped.
        /// </summary>
        private Version appVersion;

        public BLEManager()
        {
            // Loads stored BLE device data so the lookups in Start and in the event handlers see
            // the saved addresses and sequence numbers.
            BLEDataList.Instance.LoadFile();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. Every exception, including one from the
        /// awaited app-service call, is caught and logged here.
        /// </summary>
        public async void Start(bool isForceStart)
        {
            try
            {
                appVersion = Util.GetPackageVersion();
                // The background-task route is taken only when the package version is at least the
                // shown threshold, energy saver is not on, and the caller did not force a start.
                // Otherwise scanning runs in this process.
                if (appVersion != null && appVersion.CompareTo(Version.Parse("1.5.15.0")) >= 0 && Windows.System.Power.PowerManager.EnergySaverStatus != EnergySaverStatus.On && !isForceStart)
                {
                    Logger.Get().Debug("Start BackgroundTask");

                    // The BLE data is copied to the sync app folder before the app service is
                    // asked to register the task.
                    Util.CopyBleDataToBluetoothSyncAppFolder();

                    bool signal = await Util.SendMessageUsingAppServiceAsync("RegisterBackgroundTask");
                    // A false reply leads to starting the in-process watcher as a fallback.
                    if (!signal)
                    {
                        StartFindDevice();
                    }

                    Logger.Get().Debug("End BackgroundTask");

                }
                else
                {
                    Logger.Get().Debug("Start Watcher");
                    StartFindDevice();
                }

                // Runs on both routes. While any stored device lacks a BLE address, the active
                // watcher is needed to collect scan responses.
                if (IsExistAllBLEMacAddress() == false)
                {
                    StartScanResponseWatcher();
                }

            }
            catch (Exception e)
            {
                Logger.Get().Error("ex = " + e.Message);
            }
        }


        /// <summary>
        /// Repeat calls reuse the same watcher and only start it when its status is not Started,
        /// including after a system stop.
        /// </summary>
        public void StartFindDevice()
        {
            if (wearableWatcher == null)
            {
                wearableWatcher = new BluetoothLEAdvertisementWatcher();
                // Passive scanning sends no scan requests, so this watcher sees only
                // advertisements. The scan-response branch of Watcher_Received depends on the
                // active watcher instead.
                wearableWatcher.ScanningMode = BluetoothLEScanningMode.Passive;

                BluetoothLEManufacturerData manuData = new BluetoothLEManufacturerData() { CompanyId = 117 };
                wearableWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(manuData);

                var bytePattern = new BluetoothLEAdvertisementBytePattern();
                bytePattern.DataType = 0xFF; // Manufacturer specific data
                bytePattern.Offset = 0;
                using (var writer = new DataWriter())
                {
                    writer.WriteBytes(new byte[] { 0x75, 0x00, 0x42, 0x09, 0x81, 0x02 });
                    bytePattern.Data = writer.DetachBuffer();
                }
                // An advertisement must match both the manufacturer data filter and this byte
                // pattern to reach Watcher_Received.
                wearableWatcher.AdvertisementFilter.BytePatterns.Add(bytePattern);

                // Handlers are attached once per watcher, so a watcher the system stopped and
                // that is started again does not deliver each advertisement twice.
                wearableWatcher.Received += Watcher_Received;
                wearableWatcher.Stopped += Watcher_Stopped;
            }

            // The watcher is started only when it is not already running.
            if (wearableWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                wearableWatcher.Start();
            }
        }

        /// <summary>
        /// Follows the same create-once, start-if-not-started pattern as StartFindDevice.
        /// Watcher_Received calls it again after each change, and on a running watcher that call
        /// does nothing.
        /// </summary>
        public void StartScanResponseWatcher()
        {
            if (watcherForScanResponse == null)
            {
                watcherForScanResponse = new BluetoothLEAdvertisementWatcher();

                // Active mode makes the radio request scan responses, which carry the local name
                // and the data that the address-recovery branch of Watcher_Received reads.
                watcherForScanResponse.ScanningMode = BluetoothLEScanningMode.Active;

                BluetoothLEManufacturerData manuData = new BluetoothLEManufacturerData() { CompanyId = 117 };
                watcherForScanResponse.AdvertisementFilter.Advertisement.ManufacturerData.Add(manuData);

                var bytePattern = new BluetoothLEAdvertisementBytePattern();
                bytePattern.DataType = 0xFF; // Manufacturer specific data
                // The section begins with the company ID (0x75, 0x00), so byte 1 is its high byte
                // and the payload after it must begin with 0x42.
                bytePattern.Offset = 1;
                using (var writer = new DataWriter())
                {
                    writer.WriteBytes(new byte[] { 0x00, 0x42 });
                    bytePattern.Data = writer.DetachBuffer();
                    watcherForScanResponse.AdvertisementFilter.BytePatterns.Add(bytePattern);
                }

                watcherForScanResponse.Received += Watcher_Received;
                watcherForScanResponse.Stopped += Watcher_Stopped;
            }

            if (watcherForScanResponse.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                watcherForScanResponse.Start();
            }
        }

        /// <summary>
        /// Only a running watcher is stopped, unhooked and set to null, so the next
        /// StartScanResponseWatcher builds a new one.
        /// </summary>
        public void StopScanResponseWatcher()
        {
            if (watcherForScanResponse != null && watcherForScanResponse.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                watcherForScanResponse.Stop();

                watcherForScanResponse.Received -= Watcher_Received;
                watcherForScanResponse.Stopped -= Watcher_Stopped;

                watcherForScanResponse = null;
            }
        }

        /// <summary>
        /// Also async void. The passive watcher is stopped only when the unregister call returns
        /// false; a true reply leaves it as it is.
        /// </summary>
        public async void Stop()
        {
            if (await Util.SendMessageUsingAppServiceAsync("UnregisterBackgroundTask") == false)
            {
                if (wearableWatcher != null && wearableWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    wearableWatcher.Stop();

                    wearableWatcher.Received -= Watcher_Received;
                    wearableWatcher.Stopped -= Watcher_Stopped;

                    wearableWatcher = null;
                }
            }
 
            // The active watcher is stopped whichever way the unregister call went.
            StopScanResponseWatcher();
        }

        /// <summary>
        /// Handles both watchers. Payload bytes become an uppercase hex string with two characters
        /// per byte, so string offset 2n is byte n. An advertisement whose byte 0 is 0x42 and byte
        /// 12 is 0x01 updates a device found by BLE address. A scan response with a matching local
        /// name recovers the classic address instead.
        /// </summary>
        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                // Advertisements are ignored entirely while the monitor is off, so no toast or
                // state change happens then.
                if (Microsoft.WindowsAPICodePack.ApplicationServices.PowerManager.IsMonitorOn == false)
                {
                    Logger.Get().Debug("Monitor is off");
                    return;
                }

                if (args.Advertisement.ManufacturerData.Any())
                {
                    // Only the first manufacturer data section is examined.
                    var manufacturerData = args.Advertisement.ManufacturerData[0];

                    byte[] data = new byte[manufacturerData.Data.Length];

                    using (var reader = DataReader.FromBuffer(manufacturerData.Data))
                    {
                        reader.ReadBytes(data);
                    }

                    string manufacturerDataString = BitConverter.ToString(data).Replace("-", "");

                    if (string.IsNullOrEmpty(manufacturerDataString))
                    {
                        return;
                    }

                    // A length above 26 characters means at least 14 bytes, so byte 12 (characters
                    // 24–25) exists before it is compared with 01.
                    if (manufacturerDataString.StartsWith("42") && manufacturerDataString.Length > 26 && manufacturerDataString.Substring(24, 2) == "01")
                    {
                        var btList = BLEDataList.Instance.GetBLEDeviceList();
                        // Colons are removed because the scan-response branch below stores
                        // BLEMacAddress without them.
                        var bleMAC = Util.ConvertulongtoString(args.BluetoothAddress).Replace(":", "");
                        // Byte 10 serves as the sequence number, and a change in it is what leads
                        // to a new toast below.
                        string SequenceNumber = manufacturerDataString.Substring(20, 2);
                        // A device matches here only after its BLE address has been learned from a
                        // scan response.
                        BLEDevice bleDevice = btList.Find(x => x.BLEMacAddress == bleMAC);
                        Logger.Get().Debug($"Start 42 : 0x{manufacturerData.CompanyId.ToString("X")}: {bleMAC} {manufacturerDataString} {args.AdvertisementType} {args.Advertisement.LocalName}");

                        if (bleDevice != null)
                        {
                            // Character 7 is the low nibble of byte 3. Values 0 and 2 select two
                            // layouts: the marker 15 sits at byte 6 or byte 5, and the
                            // four-character device code at bytes 28–29 or 12–13. If the payload
                            // is too short for the chosen offset, Substring throws and the outer
                            // catch logs it, skipping the rest of this advertisement.
                            if (manufacturerDataString[7].Equals('0'))
                            {
                                if (manufacturerDataString.Substring(12, 2).Equals("15"))
                                {
                                    bleDevice.DeviceCode = manufacturerDataString.Substring(56, 4);
                                    // The code is written to the classic list and saved only when
                                    // that list has none yet, so an existing code there is kept.
                                    // The in-memory BLE copy is updated each time.
                                    if (string.IsNullOrEmpty(BTDataList.Instance.GetBTDeviceCode(bleDevice.MacAddress)))
                                    {
                                        BTDataList.Instance.SetDeviceCode(bleDevice.MacAddress, bleDevice.DeviceCode);
                                        BTDataList.Instance.SaveFile();
                                    }
                                }
                            }
                            else if (manufacturerDataString[7].Equals('2'))
                            {
                                if (manufacturerDataString.Substring(10, 2).Equals("15"))
                                {
                                    bleDevice.DeviceCode = manufacturerDataString.Substring(24, 4);
                                    if (string.IsNullOrEmpty(BTDataList.Instance.GetBTDeviceCode(bleDevice.MacAddress)))
                                    {
                                        BTDataList.Instance.SetDeviceCode(bleDevice.MacAddress, bleDevice.DeviceCode);
                                        BTDataList.Instance.SaveFile();
                                    }
                                }
                            }
                        }

                        // For a device that is not connected, a new sequence number leads to a
                        // toast unless byte 9 has both top bits set.
                        if (bleDevice != null && bleDevice.Status != Defines.BT_STATUS_CONNECTED)
                        {
                            Logger.Get().Debug("BT is disconnected");
                            if (bleDevice.SequenceNumber.Equals(SequenceNumber) == false)
                            {
                                bleDevice.SequenceNumber = SequenceNumber;
                                Logger.Get().Debug($"Set SequnceNumber {SequenceNumber}");
                                // Example: byte 9 = 0xC3 gives 0xC3 & 0xC0 = 0xC0, so no toast is
                                // raised. The new sequence number is already set on the in-memory
                                // object, but this return skips SetBLEData and SaveFile.
                                if ((data[9] & 0xC0) == 0xC0)
                                {
                                    Logger.Get().Debug("Fully Connected");
                                    return;
                                }

                                Logger.Get().Debug("Create Connect Toast - " + bleDevice.DeviceName);


                                // Handlers run synchronously inside this callback. Any exception
                                // they throw is logged by OnBLEDeviceInfoUpdateHandler, so the
                                // save below still runs.
                                OnBLEDeviceInfoUpdateHandler(new BLEManagerEventArgs
                                {
                                    EventName = BLEEventType.ShowConnnetRequestToast,
                                    DeviceName = bleDevice.DeviceName,
                                    Mac = bleDevice.MacAddress,
                                    Status = bleDevice.Status,
                                    Index = bleDevice.Index,
                                    DeviceCode = bleDevice.DeviceCode
                                });

                                // Saving the new sequence number means a repeat of the same
                                // advertisement does not raise the toast again.
                                BLEDataList.Instance.SetBLEData(bleDevice, false);
                                BLEDataList.Instance.SaveFile();
                            }
                            else
                            {
                                Logger.Get().Debug($"SequnceNumber - same {bleDevice.SequenceNumber}");
                            }
                        }
                        else if(bleDevice != null && bleDevice.Status == Defines.BT_STATUS_CONNECTED)
                        {
                            // While connected, the sequence number is tracked without a toast and
                            // without SaveFile, so a later disconnect compares against the latest
                            // value.
                            if (string.IsNullOrEmpty(bleDevice.SequenceNumber) || !bleDevice.SequenceNumber.Equals(SequenceNumber)) 
                            {
                                Logger.Get().Debug("SequnceNumber - Not same");
                                bleDevice.SequenceNumber = SequenceNumber;
                                BLEDataList.Instance.SetBLEData(bleDevice, false);
                            }
                       
                        }

                        if (btList != null)
                        {
                            btList.Clear();
                        }


                    }
                    else if (args.AdvertisementType == BluetoothLEAdvertisementType.ScanResponse && args.Advertisement.LocalName.Contains("Buds"))
                    {
                        // Scan responses whose local name contains the shown substring carry bytes
                        // that, combined with the BLE address, give the classic address used as
                        // the key for stored devices.
                        var btList = BLEDataList.Instance.GetBLEDeviceList();
                        var bleMAC = Util.ConvertulongtoString(args.BluetoothAddress);

                        bleMAC = bleMAC.Replace(":", "");
                        string ClassicMAC = string.Empty;

                        // Bytes 6 down to 1 of the payload are XORed in turn with BLE address
                        // bytes 0 to 5, and the result is colon-separated uppercase hex. Example:
                        // payload byte 6 = 0x12 and BLE byte 0 = 0x34 give 0x26, the first classic
                        // byte.
                        for (int i = 0; i < 6; i++)
                        {
                            int classicByte = int.Parse(manufacturerDataString.Substring(12 - (i * 2), 2), NumberStyles.HexNumber) ^
                                           int.Parse(bleMAC.Substring(i * 2, 2), NumberStyles.HexNumber);

                            ClassicMAC += classicByte.ToString("X2") + (i < 5 ? ":" : "");
                        }

                        Logger.Get().Debug($"ScanResponse : 0x{manufacturerData.CompanyId.ToString("X")}: ,BLE MAC : {bleMAC} ,manufacturerDataString : {manufacturerDataString} ,DeviceName : {((data[11] == 0x01) ? "Galaxy " + args.Advertisement.LocalName : args.Advertisement.LocalName)} ,BT MAC : {ClassicMAC}");
                        // Matching here uses the colon-separated classic address, unlike the
                        // BLE-address match in the first branch.
                        BLEDevice bleDevice = btList.Find(x => x.MacAddress == ClassicMAC);

                        if (bleDevice != null)
                        {
                            bool isChanged = false;

                            // Only real changes lead to a save, so repeated scan responses cause
                            // no file writes.
                            if (bleDevice.BLEMacAddress != bleMAC)
                            {
                                bleDevice.BLEMacAddress = bleMAC;
                                isChanged = true;
                            }


                            // The scan-response name is recorded only once. When byte 11 equals
                            // 0x01, a fixed prefix is added to the local name.
                            if (string.IsNullOrEmpty(bleDevice.DeviceNameScanResponse))
                            {
                                bleDevice.DeviceNameScanResponse = (data[11] == 0x01) ? "Galaxy " + args.Advertisement.LocalName : args.Advertisement.LocalName;
                                isChanged = true;
                            }

                            if (isChanged)
                            {
                                BLEDataList.Instance.SetBLEData(bleDevice, false);
                                BLEDataList.Instance.SaveFile();

                                // Uses the same version threshold as Start and refreshes the
                                // copied data, as Start does before registering the background
                                // task.
                                if (appVersion != null && appVersion.CompareTo(Version.Parse("1.5.15.0")) >= 0)
                                {
                                    Util.CopyBleDataToBluetoothSyncAppFolder();
                                }

                                // Once every device has a BLE address, the active watcher is no
                                // longer needed and is stopped from within its own callback.
                                if (IsExistAllBLEMacAddress() == false)
                                {
                                    StartScanResponseWatcher();
                                }
                                else
                                {
                                    StopScanResponseWatcher();
                                }
                            }
                        }

                        if (btList != null)
                        {
                            btList.Clear();
                        }

                    }

                }


            }
            catch (Exception e)
            {
                Logger.Get().Error("ex = " + e.Message);
            }
        }


        /// <summary>
        /// Only logs. Neither watcher is cleared here, so after a system stop StartFindDevice
        /// starts the existing watcher again.
        /// </summary>
        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            Logger.Get().Debug("Watcher Stopped");
        }

        /// <summary>
        /// Returns true for an empty list, and false as soon as any device has a null or empty BLE
        /// address.
        /// </summary>
        private bool IsExistAllBLEMacAddress()
        {
            bool result = true;
            var btList = BLEDataList.Instance.GetBLEDeviceList();

            if (btList.Find(x => string.IsNullOrEmpty(x.BLEMacAddress)) != null)
            {
                result = false;
            }

            if (btList != null)
            {
                btList.Clear();
            }

            return result;
        }

        /// <summary>
        /// Looks the device up by classic address, and an unknown address changes nothing. The
        /// status goes through SetBLEData but is not saved to file here.
        /// </summary>
        public void UpdateState(string macAddress, string status)
        {
            try
            {
                var bleDeviceList = BLEDataList.Instance.GetBLEDeviceList();
                BLEDevice bleDevice = bleDeviceList.Find(x => x.MacAddress == macAddress);

                if (bleDevice != null)
                {
                    bleDevice.Status = status;
                    BLEDataList.Instance.SetBLEData(bleDevice);
                }

                if (bleDeviceList != null)
                {
                    bleDeviceList.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Get().Error("ex = " + e.Message);
            }
        }

        /// <summary>
        /// Recreate BLE Information After connect new device
        /// </summary>
        public void Update()
        {
            try
            {
                // First removes BLE entries whose classic address is no longer in the BT list,
                // then refreshes matching entries and creates entries for new BT devices. Example:
                // with BT list {A, B} and BLE list {B, C}, C is removed, B is updated and A is
                // added.
                var btDeviceList = BTDataList.Instance.GetBTDeviceList();
                var bleDeviceList = BLEDataList.Instance.GetBLEDeviceList();

                foreach (BLEDevice ble in bleDeviceList)
                {
                    if (btDeviceList.Exists(x => x.MacAddress == ble.MacAddress) == false)
                    {
                        BLEDataList.Instance.RemoveBLEData(ble);
                    }
                }

                foreach (BTDevice device in btDeviceList)
                {
                    BLEDevice bleDevice = bleDeviceList.Find(x => x.MacAddress == device.MacAddress);

                    if (bleDevice != null)
                    {
                        // An existing entry is updated in place rather than replaced by a new
                        // BLEDevice.
                        bleDevice.Update(device);
                    }
                    else
                    {
                        BLEDataList.Instance.SetBLEData(new BLEDevice(device));
                    }
                }

                if (btDeviceList != null)
                {
                    btDeviceList.Clear();
                }

                if (bleDeviceList != null)
                {
                    bleDeviceList.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Get().Error("ex = " + e.Message);
            }
        }
        protected virtual void OnBLEDeviceInfoUpdateHandler(BLEManagerEventArgs e)
        {
            try
            {
                // The handler is read into a local once, so the null check and the call use the
                // same delegate even if a subscriber detaches in between.
                var handler = BLEManagerEvent;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
            catch (Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

    }
}
