/*
 * Keeps BTDataList in step with two sources: the Bluetooth devices paired with Windows whose names
 * hold "Buds", and an account list read from a JSON file. It reports what changes through
 * BTManagerEvent. GetPairedBudsDeviceList(true) should run first, since only that call finds the
 * radio and hooks its state changes. Start then hooks ConnectionStatusChanged on each local entry,
 * and Stop unhooks and disposes them. Connect holds connectingMac for its whole run, so the status
 * handler leaves out the connected notice for that device. Every merge writes through
 * SetChangedData, which also updates the BLE list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using EasyConnectManager.Data;
using EasyConnectManager.Events;
using EasyConnectManager.Utils;

namespace EasyConnectManager.Manager
{
    /// <summary>
    /// Classic Bluetooth side: the paired and account Buds in BTDataList, their connection
    /// status, the radio, connect and disconnect.
    /// </summary>
    class BTManager
    {
        /// <summary>
        /// Found once by FindRadio and kept, with its StateChanged handler, until Stop(true) drops
        /// it. It stays null when there is no adapter or radio.
        /// </summary>
        private Radio btRadio;
        /// <summary>
        /// Devices whose ConnectionStatusChanged is hooked. Start fills it and Stop empties it,
        /// both under a lock on the list. Each device is disposed when Stop releases it.
        /// </summary>
        private readonly List<BluetoothDevice> watchedDevices = new List<BluetoothDevice>();

        /// <summary>
        /// The device that Connect is bringing up. BudsManager.Connect shows its own notice for it,
        /// so no ShowConnectedToast is raised then.
        /// </summary>
        private string connectingMac = string.Empty;

        /// <summary>
        /// Raised only through OnBTDeviceInfoUpdateHandler. Handlers run on whatever thread raised
        /// the event, such as a WinRT callback thread.
        /// </summary>
        public event EventHandler<BTManagerEventArgs> BTManagerEvent;

        /// <summary>
        /// True while the Bluetooth radio is on; false when there is none.
        /// </summary>
        public bool IsBTRadioState { get; private set; }

        public BTManager()
        {
            // The saved list is loaded first, so the first merge compares against the last stored
            // state and not against an empty list.
            BTDataList.Instance.LoadFile();
        }

        #region Device List
        /// <summary>
        /// Merges the paired Buds into BTDataList, and finds the radio when isInit. Returns true
        /// when an entry was added, changed or removed.
        /// </summary>
        public async Task<bool> GetPairedBudsDeviceList(bool isInit)
        {
            bool isChanged = false;
            try
            {
                // Later calls skip the radio lookup. From then on IsBTRadioState follows the radio
                // through BtRadio_StateChanged.
                if (isInit)
                {
                    await FindRadio();
                }

                var pairedList = await GetPairedBudsDevices();

                foreach (BTDevice device in pairedList)
                {
                    BTDevice stored = BTDataList.Instance.GetBTDeviceUsingMac(device.MacAddress);
                    if (stored != null)
                    {
                        // The listing does not know these, and SetBTData overwrites them.
                        device.DeviceCode = stored.DeviceCode;
                        device.QuavilorAccount = stored.QuavilorAccount;
                        device.IconType = stored.IconType;
                        device.Manufacturerdata = stored.Manufacturerdata;
                    }

                    // The fields copied above always match, so only a change of name, status or
                    // pairing counts here.
                    if (SetChangedData(stored, device))
                    {
                        isChanged = true;
                        // The notice comes only on later refreshes, and only for a device that is
                        // new or was stored as not paired here. One case is an account entry with
                        // RegistedDevice "0" that has just been paired.
                        if (!isInit && (stored == null || stored.RegistedDevice != "1"))
                        {
                            OnBTDeviceInfoUpdateHandler(new BTManagerEventArgs { EventName = BTEventType.ShowEasyConnectToast, Mac = device.MacAddress, DeviceName = device.DeviceName });
                        }
                    }
                }

                // Second pass: local entries whose address no longer shows in the paired list.
                foreach (BTDevice stored in BTDataList.Instance.GetLocalBTDeviceList())
                {
                    if (pairedList.Exists(x => x.MacAddress == stored.MacAddress) == false)
                    {
                        // An account device stays in the list as one that is not paired here.
                        if (stored.QuavilorAccount == "1")
                        {
                            stored.RegistedDevice = "0";
                        }
                        else
                        {
                            BTDataList.Instance.RemoveBTData(stored);
                        }
                        isChanged = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On an exception the result is whatever was found before it, and entries already
                // merged stay merged.
                Logger.Get().Error("ex = " + ex.Message);
            }

            Logger.Get().Debug("isChanged = " + isChanged);
            return isChanged;
        }

        /// <summary>
        /// True when the paired Buds differ, by address, from the local entries of BTDataList.
        /// Nothing is changed.
        /// </summary>
        public async Task<bool> CheckLocalBudsList()
        {
            bool isChanged = false;
            try
            {
                var pairedList = await GetPairedBudsDevices();
                var localList = BTDataList.Instance.GetLocalBTDeviceList();

                // The count test catches removals and the Exists test catches additions. Example:
                // paired {A,B} against local {A,C} gives equal counts, but B is not local, so the
                // result is true.
                isChanged = pairedList.Count != localList.Count || pairedList.Exists(x => localList.Exists(y => y.MacAddress == x.MacAddress) == false);
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return isChanged;
        }

        /// <summary>
        /// Merges the account list that the Bluetooth Sync app writes into BTDataList. A missing or
        /// empty file means signed out. Returns true when anything changed.
        /// </summary>
        public Task<bool> GetSCloudBudsDeviceList(string filePath)
        {
            bool isChanged = false;
            try
            {
                List<SCBTDevice> accountList = null;
                // A missing file leaves accountList null. The loop below then runs over nothing,
                // so the clean-up pass drops every account flag.
                if (File.Exists(filePath))
                {
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            // A file holding JSON null also gives null here and is handled like a
                            // missing file.
                            accountList = JsonConvert.DeserializeObject<List<SCBTDevice>>(sr.ReadToEnd());
                        }
                    }
                }

                var accountMacList = new List<string>();
                foreach (SCBTDevice account in accountList ?? new List<SCBTDevice>())
                {
                    // An address marked "AE" is decrypted first. Decryption returns its input when
                    // it cannot decrypt, so an unreadable value is used as the address as it is.
                    string mac = account.CryptoType == "AE" ? Util.Decryption(account.MacAddress) : account.MacAddress;
                    accountMacList.Add(mac);

                    BTDevice stored = BTDataList.Instance.GetBTDeviceUsingMac(mac);
                    BTDevice device = new BTDevice
                    {
                        DeviceName = account.DeviceName,
                        MacAddress = mac,
                        IconType = account.IconType,
                        DeviceCode = account.DeviceCode ?? string.Empty,
                        Manufacturerdata = account.ManufacturerData,
                        QuavilorAccount = "1",
                    };

                    if (stored != null)
                    {
                        // The account list carries no pairing or status, so both are taken from
                        // the local entry. SetChangedData then sees no difference in them.
                        device.RegistedDevice = stored.RegistedDevice;
                        device.Status = stored.Status;
                        // A device paired here keeps the name that Windows lists, and a code
                        // learned over BLE stays when the list has none.
                        if (stored.RegistedDevice == "1")
                        {
                            device.DeviceName = stored.DeviceName;
                        }
                        if (string.IsNullOrEmpty(device.DeviceCode))
                        {
                            device.DeviceCode = stored.DeviceCode;
                        }
                    }

                    isChanged |= SetChangedData(stored, device);
                }

                // Account entries that have left the list lose the flag. They stay only while the
                // device is paired here.
                foreach (BTDevice stored in BTDataList.Instance.GetBTDeviceList())
                {
                    if (stored.QuavilorAccount == "1" && accountMacList.Contains(stored.MacAddress) == false)
                    {
                        stored.QuavilorAccount = "0";
                        if (stored.RegistedDevice != "1")
                        {
                            BTDataList.Instance.RemoveBTData(stored);
                        }
                        isChanged = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }

            Logger.Get().Debug("isChanged = " + isChanged);
            // All the work above runs synchronously, file read included, and the task is already
            // complete when it is returned.
            return Task.FromResult(isChanged);
        }

        /// <summary>
        /// Stores the device when it is new or differs from the stored entry, and hands the entry,
        /// with its Index, to the BLE list.
        /// </summary>
        private bool SetChangedData(BTDevice stored, BTDevice device)
        {
            // Seven fields are compared; OrgDeviceName is not. A null stored entry always counts
            // as a change.
            if (stored != null && stored.DeviceName == device.DeviceName && stored.Status == device.Status && stored.RegistedDevice == device.RegistedDevice
                && stored.QuavilorAccount == device.QuavilorAccount && stored.IconType == device.IconType && stored.DeviceCode == device.DeviceCode
                && stored.Manufacturerdata == device.Manufacturerdata)
            {
                return false;
            }

            BTDataList.Instance.SetBTData(device);
            // The entry is looked up again after SetBTData, so the BLE list gets the entry that
            // BTDataList holds, not the passed-in object.
            BLEDataList.Instance.SetBLEDataUsingBTData(BTDataList.Instance.GetBTDeviceUsingMac(device.MacAddress));
            return true;
        }

        /// <summary>
        /// The paired Bluetooth devices whose name holds "Buds", as local entries.
        /// </summary>
        private async Task<List<BTDevice>> GetPairedBudsDevices()
        {
            var pairedList = new List<BTDevice>();
            var deviceInfos = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true));

            // Contains is case-sensitive, so a device named "galaxy buds" in lower case is
            // skipped.
            foreach (DeviceInformation deviceInfo in deviceInfos.Where(x => x.Name.Contains("Buds")))
            {
                // FromIdAsync can return null for a device it cannot open. The using disposes the
                // device once its fields are copied.
                using (BluetoothDevice device = await BluetoothDevice.FromIdAsync(deviceInfo.Id))
                {
                    if (device != null)
                    {
                        pairedList.Add(new BTDevice
                        {
                            DeviceName = device.Name,
                            OrgDeviceName = device.Name,
                            MacAddress = Util.ConvertulongtoString(device.BluetoothAddress),
                            DeviceCode = string.Empty,
                            Status = device.ConnectionStatus == BluetoothConnectionStatus.Connected ? Defines.BT_STATUS_CONNECTED : Defines.BT_STATUS_PAIRED,
                            RegistedDevice = "1",
                        });
                    }
                }
            }

            return pairedList;
        }
        #endregion

        #region Radio
        private async Task FindRadio()
        {
            // The handler is attached only once, however often FindRadio runs.
            if (btRadio == null)
            {
                BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync();
                btRadio = adapter == null ? null : await adapter.GetRadioAsync();
                if (btRadio != null)
                {
                    btRadio.StateChanged += BtRadio_StateChanged;
                }
            }

            // With no radio the state reads false.
            IsBTRadioState = btRadio != null && btRadio.State == RadioState.On;
            Logger.Get().Debug("IsBTRadioState = " + IsBTRadioState);
        }

        private void BtRadio_StateChanged(Radio sender, object args)
        {
            // Only a real change raises BTStatus_ONOFF. Its Status carries the RadioState name,
            // for example "Off".
            bool isOn = sender.State == RadioState.On;
            if (IsBTRadioState != isOn)
            {
                IsBTRadioState = isOn;
                OnBTDeviceInfoUpdateHandler(new BTManagerEventArgs { EventName = BTEventType.BTStatus_ONOFF, Status = sender.State.ToString() });
            }
        }
        #endregion

        #region Connection Status
        /// <summary>
        /// Watches the connection status of each stored device that is paired here, afresh.
        /// </summary>
        public async Task Start()
        {
            try
            {
                // Unhooking first means a second Start does not subscribe any device twice. The
                // radio is kept.
                Stop(false);

                foreach (BTDevice stored in BTDataList.Instance.GetLocalBTDeviceList())
                {
                    // "AA:BB:CC:DD:EE:FF" becomes 0xAABBCCDDEEFF. An address that does not parse
                    // throws, which ends the loop in the catch, and later entries are not watched.
                    BluetoothDevice device = await BluetoothDevice.FromBluetoothAddressAsync(stored.MacAddress.ChangeMACStringToULong());
                    if (device != null)
                    {
                        device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                        lock (watchedDevices)
                        {
                            watchedDevices.Add(device);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Stops watching the devices; with isClosed it also lets go of the radio.
        /// </summary>
        public void Stop(bool isClosed)
        {
            try
            {
                lock (watchedDevices)
                {
                    foreach (BluetoothDevice device in watchedDevices)
                    {
                        device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                        device.Dispose();
                    }
                    watchedDevices.Clear();
                }

                // Only closing releases the radio. IsBTRadioState keeps its last value.
                if (isClosed && btRadio != null)
                {
                    btRadio.StateChanged -= BtRadio_StateChanged;
                    btRadio = null;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        private void Device_ConnectionStatusChanged(BluetoothDevice sender, object args)
        {
            try
            {
                string mac = Util.ConvertulongtoString(sender.BluetoothAddress);
                // connectingMac is read once. Connect's finally clears it, so an event arriving
                // after Connect returns counts as not brought up by Connect.
                bool isConnectedByConnect = mac == connectingMac;
                BTDevice stored = BTDataList.Instance.GetBTDeviceUsingMac(mac);
                // Devices missing from BTDataList are ignored.
                if (stored == null)
                {
                    return;
                }

                stored.Status = sender.ConnectionStatus == BluetoothConnectionStatus.Connected ? Defines.BT_STATUS_CONNECTED : Defines.BT_STATUS_PAIRED;
                Logger.Get().Debug(stored.DeviceName + " - " + stored.Status);
                // The file is saved on every status change so the stored status stays current.
                BTDataList.Instance.SaveFile();

                // Events go out in a set order: the status update, then RemoveToast and the
                // connected notice, the last two only on connect.
                OnBTDeviceInfoUpdateHandler(new BTManagerEventArgs { EventName = BTEventType.BleWatcherUpdateStatus, Mac = mac, Status = stored.Status });

                if (stored.Status == Defines.BT_STATUS_CONNECTED)
                {
                    OnBTDeviceInfoUpdateHandler(new BTManagerEventArgs { EventName = BTEventType.RemoveToast, Mac = mac });

                    if (isConnectedByConnect == false)
                    {
                        OnBTDeviceInfoUpdateHandler(new BTManagerEventArgs { EventName = BTEventType.ShowConnectedToast, DeviceName = stored.DeviceName, Mac = mac, ImagePath = GetImagePath(stored) });
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }
        #endregion

        #region Connect
        /// <summary>
        /// Pairs an account device that is not paired here first, then brings up its link and
        /// waits a few seconds for it to connect.
        /// </summary>
        public async Task<BTBattery> Connect(ulong address)
        {
            BTBattery result = new BTBattery(false);
            try
            {
                // Set before the first await, so status events raised during pairing and link-up
                // already see it.
                connectingMac = Util.ConvertulongtoString(address);
                BTDevice stored = BTDataList.Instance.GetBTDeviceUsingMac(connectingMac);

                using (BluetoothDevice device = await BluetoothDevice.FromBluetoothAddressAsync(address))
                {
                    // Without both the device and a stored entry, the result stays
                    // BTBattery(false).
                    if (device != null && stored != null)
                    {
                        if (device.DeviceInformation.Pairing.IsPaired == false)
                        {
                            DeviceInformationCustomPairing customPairing = device.DeviceInformation.Pairing.Custom;
                            customPairing.PairingRequested += CustomPairing_PairingRequested;
                            // The handler accepts ConfirmOnly requests. The pairing status is only
                            // logged, and the steps below run even when pairing fails.
                            DevicePairingResult pairingResult = await customPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
                            customPairing.PairingRequested -= CustomPairing_PairingRequested;
                            Logger.Get().Debug("Pairing = " + pairingResult.Status);
                        }

                        // Uncached makes Windows query the device itself, which needs the link up.
                        // The returned services are not used.
                        await device.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);

                        // At most 50 waits of 100 ms, about 5 seconds, ending early once
                        // connected.
                        for (int i = 0; i < 50 && device.ConnectionStatus != BluetoothConnectionStatus.Connected; i++)
                        {
                            await Task.Delay(100);
                        }

                        // The connected flag is the status when the wait ends, so a link that
                        // comes up later is reported as not connected.
                        result = new BTBattery(stored, device.ConnectionStatus == BluetoothConnectionStatus.Connected);
                        result.ImagePath = GetImagePath(stored);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            finally
            {
                // Cleared on every exit, including exceptions, so later status events raise the
                // connected notice again.
                connectingMac = string.Empty;
            }

            return result;
        }

        private void CustomPairing_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            // Any other pairing kind, such as a PIN, is not accepted here.
            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                args.Accept();
            }
        }

        public async Task<bool> Disconnect(ulong address)
        {
            bool result = false;
            try
            {
                // The native call runs on a pool thread so it does not block the caller. The cast
                // keeps the address bits, and a 48-bit address fits in a long.
                result = await Task.Run(() => NativeAPI.DisconnectBTNative((long)address));
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// The device's picture in the Bluetooth Sync app's folder, as ShowConnectToast finds it,
        /// or empty.
        /// </summary>
        private string GetImagePath(BTDevice device)
        {
            // With code "X" the path is the app folder plus "\X_Connect.png". An empty code builds
            // a path that the next line rejects.
            string imagePath = Util.GetTempFolderPath() + "\\" + device.DeviceCode + "_Connect.png";
            return (!string.IsNullOrEmpty(device.DeviceCode) && File.Exists(imagePath)) ? imagePath : string.Empty;
        }
        #endregion

        protected virtual void OnBTDeviceInfoUpdateHandler(BTManagerEventArgs e)
        {
            try
            {
                // Copying the delegate keeps a handler removed on another thread from making it
                // null between the test and the call.
                var handler = BTManagerEvent;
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
