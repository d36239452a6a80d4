/*
 * Coordinates Bluetooth earbud handling on Windows by pairing a Bluetooth manager with a BLE
 * manager and keeping their device lists in step with status files and data files in a temp folder
 * and a publisher folder. WatcherInit must run first, because it sets every folder path, creates
 * both managers, copies the sign-in and sync flags from text files into the data file, loads the
 * paired and cloud device lists, and then starts two FileSystemWatchers. File events feed back
 * into Reload, which re-reads the device lists under a named mutex and restarts the watchers only
 * when a list changed. Connect and Disconnect find a stored device by index, call the Bluetooth
 * manager, update the stored status and report the outcome as a toast request through
 * Util.SendCustomData. Profile refresh requests and sync toggles go to a packaged app through
 * AppServiceConnection.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.System.Power;
using Windows.UI.Notifications;
using EasyConnectManager.Data;
using EasyConnectManager.Events;
using EasyConnectManager.Utils;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using Windows.System.Profile;
using Windows.ApplicationModel;


namespace EasyConnectManager.Manager
{
    /// <summary>
    /// Held through Instance. The public constructor does nothing, so every field stays null or
    /// empty until WatcherInit runs.
    /// </summary>
    class BudsManager
    {
        /// <summary>
        /// Watches DBFileFolderPath for *.txt name and write changes. It is null until
        /// RegisterFileWatcher finds that folder, and DeRegisterFileWatcher sets it back to null.
        /// </summary>
        private FileSystemWatcher fileWatcher = null;
        /// <summary>
        /// Watches DBFilePublisherFolderPath, including subfolders. It is null until
        /// RegisterPublisherFolderWatcher finds that folder.
        /// </summary>
        private FileSystemWatcher folderWatcher = null;
        /// <summary>
        /// Set to true when the file watcher is created or the sync subfolder appears, and to false
        /// when that subfolder is deleted. StartFileWatcher and StopFileWatcher touch fileWatcher
        /// only while this is true.
        /// </summary>
        private bool IsInstallUWPApp = false;
        #region DeviceManager
        /// <summary>
        /// Created in WatcherInit. Connect, Disconnect, WatcherStart, Reload and CheckList
        /// dereference it without a null check, so they depend on WatcherInit having run.
        /// </summary>
        private BTManager btDeviceManager = null;
        private BLEManager bleDeviceManager = null;
        #endregion memo 2019.12.26

        private static BudsManager _instance = null;
        /// <summary>
        /// Creates the instance on the first read and returns that same object on every later read.
        /// </summary>
        public static BudsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BudsManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// These paths stay empty until WatcherInit runs.
        /// </summary>
        private string DBFileFolderPath = string.Empty;

        /// <summary>
        /// File that GetSCloudBudsDeviceList reads as the source of the cloud device list, both in
        /// WatcherInit and in Reload.
        /// </summary>
        private string DBFileTempFilePath = string.Empty;
        private string DBFilePublisherFolderPath = string.Empty;
        /// <summary>
        /// WatcherInit fills these three paths with Sign.txt, Sync.txt and Boarding.txt inside
        /// DBFileFolderPath. FileWatcher_Changed reads them later.
        /// </summary>
        private string DBFileSignStatusFilePath = string.Empty;
        private string DBFileSyncStatusFilePath = string.Empty;
        private string DBFileOnBoardingStatusFilePath = string.Empty;

        public BudsManager()
        {
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the instance. It stops both managers with
        /// isClosed true, so the Bluetooth manager is stopped as well. It then disposes both
        /// watchers and detaches the energy saver handler.
        /// </summary>
        ~BudsManager()
        {
            WatcherStop(true);
            DeRegisterFileWatcher();
            DeRegisterPublisherFolderWatcher();
            Windows.System.Power.PowerManager.EnergySaverStatusChanged -= PowerManager_EnergySaverStatusChanged;
        }

        /// <summary>
        /// The steps run in this order: crypto material, paths, managers with their handlers
        /// attached, status flags, device lists, then watchers. Returns true once it has run
        /// through, whether or not a device list changed; an exception gives false.
        /// </summary>
        public async Task<bool> WatcherInit()
        {
            // Stays false if any step throws. A partial start, for example managers created but no
            // watchers registered, therefore reports false.
            bool ret = false;
            try
            {
                #region Make Crytpo Key
                // The key and entropy are made before any status file is read or any data file is
                // written.
                Util.MakeKey();
                Util.MakeAddEntropy();
                #endregion Make Crypto key only once

                // Every later path in this class is built from these three values.
                DBFileFolderPath = Util.GetTempFolderPath();
                DBFileTempFilePath = Util.GetTempFilePath();
                DBFilePublisherFolderPath = Util.GetPublisherTempFolderPath();

                #region DeviceManager Initialize
                btDeviceManager = new BTManager();
                // The handler is attached before any list is loaded, so events raised while the
                // lists load reach BtDeviceManager_BTManagerEvent.
                btDeviceManager.BTManagerEvent += BtDeviceManager_BTManagerEvent;
                #endregion

                #region BLEDeviceManager
                bleDeviceManager = new BLEManager();
                bleDeviceManager.BLEManagerEvent += BleDeviceManager_BLEManagerEvent;
                #endregion memo 2019.12.26

                #region Check SCloud Signed Status
                // The Boarding path is set here but read only in FileWatcher_Changed.
                DBFileSignStatusFilePath = DBFileFolderPath + "\\Sign.txt";
                DBFileOnBoardingStatusFilePath = DBFileFolderPath + "\\Boarding.txt";
                // When Sign.txt is absent, "0" is written, so the data file never keeps an SCloud
                // value from an earlier run.
                if (File.Exists(DBFileSignStatusFilePath))
                {
                    var status = Util.GetStatus(DBFileSignStatusFilePath);
                    Util.Write("ModuleEasyConnect", "SCloud", status, Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
                else
                {
                    Util.Write("ModuleEasyConnect", "SCloud", "0", Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
                #endregion memo 2019.12.26

                #region Check Sync Status
                // Same pattern as the sign-in flag: the file value is copied into the data file,
                // or "0" is written when the file is missing.
                DBFileSyncStatusFilePath = DBFileFolderPath + "\\Sync.txt";
                if (File.Exists(DBFileSyncStatusFilePath))
                {
                    var status = Util.GetStatus(DBFileSyncStatusFilePath);
                    Util.Write("ModuleEasyConnect", "Sync", status, Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
                else
                {
                    Util.Write("ModuleEasyConnect", "Sync", "0", Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
                #endregion memo 2019.12.26

                // Passes true on this first load. Reload passes false for the same call.
                bool bPairedRet = await btDeviceManager.GetPairedBudsDeviceList(true);

                bool bScloudRet = await btDeviceManager.GetSCloudBudsDeviceList(DBFileTempFilePath);

                // Either change alone is enough to refresh the BLE manager and save both lists.
                // For example, a paired result of false and a cloud result of true still saves.
                if (bPairedRet || bScloudRet)
                {
                    bleDeviceManager.Update();
                    BTDataList.Instance.SaveFile();
                    BLEDataList.Instance.SaveFile();
                }

                // If the temp folder or publisher folder does not exist yet, these calls only log
                // and leave the watcher null. FolderWatcher_Created or StartFileWatcher can
                // register it later.
                RegisterFileWatcher();

                RegisterPublisherFolderWatcher();

                // The current state is recorded before the handler is attached, so the first
                // change event has a value to compare against.
                IsEnergySaverOnOffStatus = Windows.System.Power.PowerManager.EnergySaverStatus == EnergySaverStatus.On;
                Windows.System.Power.PowerManager.EnergySaverStatusChanged += PowerManager_EnergySaverStatusChanged;

                // Runs last because it builds its path from DBFilePublisherFolderPath, which is
                // set above.
                CheckSALogin();
                ret = true;
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Compares the new energy saver state with the stored one, so a repeated event with an
        /// unchanged state does nothing. On a real change it stops and restarts only the BLE
        /// manager, because both calls pass false and the Bluetooth manager is left running.
        /// </summary>
        private void PowerManager_EnergySaverStatusChanged(object sender, object e)
        {
            var bIsEnergySaverOnOffStatus = Windows.System.Power.PowerManager.EnergySaverStatus == Windows.System.Power.EnergySaverStatus.On;
            if (IsEnergySaverOnOffStatus != bIsEnergySaverOnOffStatus)
            {
                IsEnergySaverOnOffStatus = bIsEnergySaverOnOffStatus;
                WatcherStop(false);
                WatcherStart(false);
            }
        }

        private bool IsEnergySaverOnOffStatus = false;

        /// <summary>
        /// Second guard beside the named mutex in Reload. It is set only by a call that got past
        /// the mutex check, and cleared when that call finishes.
        /// </summary>
        private bool IsReloadRun = false;

        /// <summary>
        /// An async void method, so callers cannot await it; errors are logged here. Nothing starts
        /// when the stored BT list is empty or the radio is off. With isReload true the Bluetooth
        /// manager restarts before the BLE manager does.
        /// </summary>
        public async void WatcherStart(bool isReload = false)
        {
            try
            {
                if (BTDataList.Instance.CurrentDataCount() == 0)
                    return;

                if (btDeviceManager.IsBTRadioState)
                {
                    if (isReload)
                        await btDeviceManager.Start();

                    bleDeviceManager.Start(false);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the BLE manager and starts it again with true. It is skipped when no BT device is
        /// stored.
        /// </summary>
        public void WatcherForceBLEWatcherStart()
        {
            try
            {
                if (BTDataList.Instance.CurrentDataCount() == 0)
                    return;

                Logger.Get().Debug("WatcherForceBLEWatcherStart");
                bleDeviceManager.Stop();
                bleDeviceManager.Start(true);
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// The Bluetooth manager is stopped only when isClosed is true, while the BLE manager is
        /// always stopped if it exists. Reload calls this with the default false and then
        /// WatcherStart(true), which restarts the Bluetooth manager separately.
        /// </summary>
        public void WatcherStop(bool isClosed = false)
        {
            try
            {
                if (isClosed && btDeviceManager != null)
                {
                    btDeviceManager.Stop(isClosed);
                }

                if (bleDeviceManager != null)
                    bleDeviceManager.Stop();
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget, because the work runs on a thread pool task. sleepTime delays the list
        /// check so that a burst of file events can settle first. isNotLocalChange true forces a
        /// reload even when CheckList reports no local change.
        /// </summary>
        public async void Reload(int sleepTime, bool isNotLocalChange = true)
        {
            await Task.Run(async () =>
            {
                bool mutexStart = false;
                // With initiallyOwned false, mutexStart is true only when this call created the
                // named mutex. While one Reload holds its handle inside the using block, an
                // overlapping Reload gets false and skips all work. The mutex is never waited on;
                // it is used only as an existence check.
                using (Mutex mutex = new Mutex(false, "EasyConnectManager_CHANGE", out mutexStart))
                {
                    if (mutexStart)
                    {
                        if (IsReloadRun)
                        {
                            return;
                        }

                        IsReloadRun = true;
                        try
                        {
                            // Blocks the pool thread for the whole delay, for example 1000 ms when
                            // called from FileWatcher_Changed.
                            Thread.Sleep(sleepTime);

                            var isChangedList = await CheckList();
                            // A changed local list or a forced reload is not enough on its own;
                            // the Bluetooth radio must also be on.
                            if ((isChangedList || isNotLocalChange) && btDeviceManager.IsBTRadioState)
                            {
                                Logger.Get().Debug("Reload");

                                bool changedPairedDevice = await btDeviceManager.GetPairedBudsDeviceList(false);

                                bool changedSCloud = await btDeviceManager.GetSCloudBudsDeviceList(DBFileTempFilePath);

                                // The BLE manager is stopped before Update and restarted after the
                                // lists are saved, so it never runs against a half-updated list.
                                if (changedPairedDevice || changedSCloud)
                                {
                                    WatcherStop();
                                    bleDeviceManager.Update();
                                    BTDataList.Instance.SaveFile();
                                    BLEDataList.Instance.SaveFile();
                                    WatcherStart(true);
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Get().Error("ex = " + ex.Message);
                        }
                        // Cleared after the catch, so a failed reload does not block later ones.
                        IsReloadRun = false;
                    }
                }
            });
        }

        /// <summary>
        /// The int index is compared as a string with each stored Index; for example, 3 matches
        /// "3". When the radio is off, a failure toast and an update event are sent without trying
        /// to connect.
        /// </summary>
        public async void Connect(int index)
        {
            try
            {
                var devices = BTDataList.Instance.GetBTDeviceList();
                var selectedData = devices.Find(x => x.Index == index.ToString());

                if (selectedData != null)
                {
                    if (btDeviceManager.IsBTRadioState == false)
                    {
                        ShowBalloon(selectedData.DeviceName, true, false, selectedData.MacAddress, string.Empty);
                        Util.SendCustomData("EVENT_DEVICE_CHANGE", "Update");
                    }
                    else
                    {
                        // The stored MAC string is converted to a ulong address for the manager.
                        var connectRet = await btDeviceManager.Connect(selectedData.MacAddress.ChangeMACStringToULong());

                        if (connectRet.bResult)
                        {
                            Logger.Get().Debug("Connect Proc OK");
                        }
                        else
                        {
                            Logger.Get().Debug("Connect Proc FAILED");
                        }

                        // The stored entry is fetched again by index, and its status is set there.
                        // A failed connect keeps the status read from the list above.
                        var data = BTDataList.Instance.GetBTDeviceUsingIndex(selectedData.Index);
                        if (data != null)
                        {
                            // For example, a success sets BT_STATUS_CONNECTED, and a failure with
                            // a stored status of paired stays paired.
                            data.Status = (connectRet.bResult ? Defines.BT_STATUS_CONNECTED : selectedData.Status);
                            ShowBalloon(selectedData.DeviceName, true, connectRet.bResult, selectedData.MacAddress, connectRet.ImagePath);

                            // Only failures send the update event here. A success leaves the
                            // status change to be reported by the connected toast.
                            if (connectRet.bResult == false)
                            {
                                Util.SendCustomData("EVENT_DEVICE_CHANGE", "Update");
                            }
                        }
                        else
                        {
                            Logger.Get().Debug("budsData Null");
                        }
                    }
                }

                if (devices != null)
                    devices.Clear();
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Same index lookup as Connect, but the entry to update is fetched by MAC. A successful
        /// disconnect sets BT_STATUS_PAIRED.
        /// </summary>
        public async void Disconnect(int index)
        {
            try
            {
                var devices = BTDataList.Instance.GetBTDeviceList();
                var selectedData = devices.Find(x => x.Index == index.ToString());

                if (selectedData != null)
                {
                    var ret = await btDeviceManager.Disconnect(selectedData.MacAddress.ChangeMACStringToULong());

                    var data = BTDataList.Instance.GetBTDeviceUsingMac(selectedData.MacAddress);
                    if (data != null)
                    {
                        data.Status = (ret ? Defines.BT_STATUS_PAIRED : selectedData.Status);
                        ShowBalloon(selectedData.DeviceName, false, ret, selectedData.MacAddress, string.Empty);
                    }
                }

                if (devices != null)
                    devices.Clear();
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Polls for the image file up to 10 times, 100 ms apart, blocking the caller for about 1 s
        /// at most. If the file is still missing, the toast goes out without an image. The message
        /// is a resource key chosen from bConnect and result, and the payload is "TOAST_BUDS_" +
        /// key + "$" + name, with "$" + imagePath added when an image exists.
        /// </summary>
        public void ShowBalloon(string name, bool bConnect, bool result, string MAC, string imagePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(imagePath))
                {
                    for (int i = 0; i < 10; i++)
                    {
                        if (File.Exists(imagePath))
                        {
                            break;
                        }
                        Logger.Get().Debug("Wait PNG File Writing..." + imagePath);
                        Thread.Sleep(100);
                    }

                    if(!File.Exists(imagePath))
                    {
                        imagePath = string.Empty;
                    }
                }

                Logger.Get().Debug("ShowToast name = " + name + ", bConnect = " + bConnect + ", result = " + result + ", MAC = " + MAC);

                string message = string.Empty;
                if (bConnect == true)
                {
                    message = result
                    ? "PC_QUAVILORSETTINGS_TOAST_EASYPAIR_CONNECTED"
                    : "PC_QUAVILORSETTINGS_TOAST_EASYPAIR_FAIL_CONNECT";
                }
                else
                {
                    message = result
                    ? "PC_QUAVILORSETTINGS_TOAST_EASYPAIR_DISCONNECTED"
                    : "PC_QUAVILORSETTINGS_TOAST_EASYPAIR_FAIL_DISCONNECT";
                }

                if(string.IsNullOrEmpty(imagePath))
                {
                    Util.SendCustomData("TOAST_BUDS_" + message + "$" + name, string.Empty);
                }
                else
                {
                    Util.SendCustomData("TOAST_BUDS_" + message + "$" + name + "$" + imagePath, string.Empty);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Handles only the connect-request toast event type; every other BLE event is ignored.
        /// </summary>
        private void BleDeviceManager_BLEManagerEvent(object sender, BLEManagerEventArgs e)
        {
            try
            {
                if(e.EventName == BLEEventType.ShowConnnetRequestToast)
                {
                    ShowConnectToast(e.DeviceName, e.DeviceCode, e.Index);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Routes each BT manager event type to its action. A null event is only logged.
        /// </summary>
        private void BtDeviceManager_BTManagerEvent(object sender, BTManagerEventArgs e)
        {
            try
            {
                if (e != null)
                {
                    #region Update BLE Connect Watcher
                    if (e.EventName == BTEventType.BleWatcherUpdateStatus)
                    {
                        if(bleDeviceManager != null)
                        {
                            bleDeviceManager.UpdateState(e.Mac, e.Status);
                        }
                    }
                    #endregion memo 2019.12.26
                    else if (e.EventName == BTEventType.ShowConnectedToast)
                    {
                        // The connected toast is suppressed while the Util check on this line
                        // returns true.
                        if (!Util.IsRunningGalaxyBuds())
                        {
                            ShowBalloon(e.DeviceName, true, true, e.Mac, e.ImagePath);
                        }
                    }
                    #region Remove before Toast
                    else if (e.EventName == BTEventType.RemoveToast)
                    {
                        try
                        {
                            // Toasts are grouped by MAC, so only toasts for this device are
                            // removed, and RemoveGroup is called only when such a toast exists.
                            // Errors from the history are logged at debug level and do not reach
                            // the outer catch.
                            var toasts = ToastNotificationManager.History.GetHistory("Quavilor EasyConnectManager");
                            var firstToast = toasts.FirstOrDefault(x => x.Group == e.Mac);
                            if (firstToast != null)
                            {
                                ToastNotificationManager.History.RemoveGroup(e.Mac, "Quavilor EasyConnectManager");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Get().Debug("history ex = " + ex.Message);
                        }
                    }
                    #endregion memo 2019.12.26
                    #region Enable/Disable BLE/BT state and Monitor State Check
                    else if (e.EventName == BTEventType.BTStatus_ONOFF)
                    {
                        // When the radio is on, BLE watching starts only if the monitor is on.
                        // When the radio is off, BLE watching stops and the BT list is saved.
                        if (btDeviceManager.IsBTRadioState)
                        {
                            if (Microsoft.WindowsAPICodePack.ApplicationServices.PowerManager.IsMonitorOn)
                            {
                                bleDeviceManager.Start(false);
                            }
                            else
                            {
                                Logger.Get().Debug("IsMonitorOn = false, BLEWatcher is NOT started");
                            }
                        }
                        else
                        {
                            Logger.Get().Debug("BT OFF");
                            bleDeviceManager.Stop();
                            BTDataList.Instance.SaveFile();
                        }
                    }
                    #endregion memo 2019.12.26
                    else if(e.EventName == BTEventType.ShowEasyConnectToast)
                    {
                        Util.SendCustomData("ShowEasyPairStartToast", string.Empty);
                    }
                }
                else
                {
                    Logger.Get().Debug("event null");
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Stops only the BLE manager, because WatcherStop is called without isClosed.
        /// </summary>
        public void Remove()
        {
            try
            {
                WatcherStop();
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Re-enables an existing watcher. Otherwise it creates one only when DBFileFolderPath
        /// exists, marks the sync app as installed and subscribes to Changed and Deleted only;
        /// Created and Renamed are not handled.
        /// </summary>
        public void RegisterFileWatcher()
        {
            Logger.Get().Debug("Start RegisterFileWatcher");
            if (fileWatcher != null)
            {
                if (!fileWatcher.EnableRaisingEvents)
                {
                    fileWatcher.EnableRaisingEvents = true;
                }
                Logger.Get().Debug("watcher is not null");
            }
            else
            {
                if (!Directory.Exists(DBFileFolderPath))
                {
                    Logger.Get().Debug("path NOT exist");
                }
                else
                {
                    IsInstallUWPApp = true;
                    fileWatcher = new FileSystemWatcher();
                    fileWatcher.Path = DBFileFolderPath;

                    fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    fileWatcher.Filter = "*.txt";

                    #region File Change Event
                    fileWatcher.Changed += FileWatcher_Changed;
                    fileWatcher.Deleted += FileWatcher_Deleted;
                    #endregion

                    fileWatcher.EnableRaisingEvents = true;

                    Logger.Get().Debug("finished - Filter = " + fileWatcher.Filter);
                }
            }
        }

        /// <summary>
        /// Detaches both handlers before disposing. The field is set to null even when it was
        /// already null, so RegisterFileWatcher will create a new watcher next time.
        /// </summary>
        public void DeRegisterFileWatcher()
        {
            if (fileWatcher != null)
            {
                fileWatcher.Changed -= FileWatcher_Changed;
                fileWatcher.Deleted -= FileWatcher_Deleted;
                fileWatcher.Dispose();
            }

            fileWatcher = null;
        }

        /// <summary>
        /// Deleting Sign or Sync resets its flag to "0" unless the file has already reappeared.
        /// Deleting the BTDeviceList file forces a Reload after 200 ms.
        /// </summary>
        private void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.Name.Contains("Sign"))
            {
                if (!File.Exists(Util.GetTempFolderPath() + "\\Sign.txt"))
                {
                    Util.Write("ModuleEasyConnect", "SCloud", "0", Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
            }

            if (e.Name.Contains("Sync"))
            {
                if (!File.Exists(Util.GetTempFolderPath() + "\\Sync.txt"))
                {
                    Util.Write("ModuleEasyConnect", "Sync", "0", Util.GetDataPath() + Defines.DATA_FILE_NAME);
                }
            }
            else if (e.Name.Contains("BTDeviceList"))
            {
                if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    Reload(200, true);
                }
            }
        }

        /// <summary>
        /// For the BTDeviceList file, the handler is detached and events are disabled before Reload
        /// is scheduled, and the finally block turns them back on. Reload returns as soon as its
        /// task is queued, so this pause covers only this handler's own run; the 1000 ms delay
        /// inside Reload is what absorbs a burst of writes.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (e.Name.Contains("BTDeviceList"))
                {
                    if (fileWatcher != null)
                    {
                        fileWatcher.Changed -= FileWatcher_Changed;
                        fileWatcher.EnableRaisingEvents = false;
                    }

                    Logger.Get().Debug("ChangeType = " + e.ChangeType);

                    Reload(1000);
                }
                else if (e.Name.Contains("Sign"))
                {
                    if (File.Exists(DBFileSignStatusFilePath))
                    {
                        var status = Util.GetStatus(DBFileSignStatusFilePath);
                        Util.Write("ModuleEasyConnect", "SCloud", status, Util.GetDataPath() + Defines.DATA_FILE_NAME);
                    }
                }
                else if (e.Name.Contains("Sync"))
                {
                    if (File.Exists(DBFileSyncStatusFilePath))
                    {
                        var SyncCurrentStatus = Util.GetStatus(DBFileSyncStatusFilePath);
                        // The data file is written and the update event sent only when the value
                        // differs, so repeated write events with the same content send nothing.
                        if (!Util.Read("ModuleEasyConnect", "Sync", Util.GetDataPath() + Defines.DATA_FILE_NAME).Equals(SyncCurrentStatus))
                        {
                            Util.Write("ModuleEasyConnect", "Sync", SyncCurrentStatus, Util.GetDataPath() + Defines.DATA_FILE_NAME);
                            Util.SendCustomData("EVENT_DEVICE_CHANGE", "Update");
                        }
                    }
                }
                else if (e.Name.Contains("Boarding"))
                {
                    if (File.Exists(DBFileOnBoardingStatusFilePath))
                    {
                        // The Boarding status is forwarded as read, with no comparison to an
                        // earlier value.
                        var OnBoardingStatus = Util.GetStatus(DBFileOnBoardingStatusFilePath);
                        Util.SendCustomData("EVENT_ONBOARDING", OnBoardingStatus);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Debug("ex = " + ex.Message);
            }
            finally
            {
                // Matches the detach above, so exactly one Changed subscription remains after each
                // BTDeviceList event, even when the work in between throws.
                if (e.Name.Contains("BTDeviceList"))
                {
                    if (fileWatcher != null)
                    {
                        fileWatcher.Changed += FileWatcher_Changed;
                        fileWatcher.EnableRaisingEvents = true;
                    }
                }

                Logger.Get().Debug("ChangeType = " + e.ChangeType.ToString() + " - Done");
            }
        }

        /// <summary>
        /// Re-enables an existing watcher, or creates one when the publisher folder exists.
        /// Directory names and subfolders are included, so creating or deleting the sync subfolder,
        /// and files inside the settings subfolder, raise events.
        /// </summary>
        public void RegisterPublisherFolderWatcher()
        {
            Logger.Get().Debug("Start RegisterFolderWatcher");
            if (folderWatcher != null)
            {
                Logger.Get().Debug("RegisterFolderWatcher is not null");
                if (!folderWatcher.EnableRaisingEvents)
                {
                    folderWatcher.EnableRaisingEvents = true;
                }
            }
            else
            {
                if (!Directory.Exists(DBFilePublisherFolderPath))
                {
                    Logger.Get().Debug("DBFilePublisherFolderPath NOT exist");
                }
                else
                {
                    folderWatcher = new FileSystemWatcher();

                    folderWatcher.Path = DBFilePublisherFolderPath;
                    folderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

                    folderWatcher.Created += FolderWatcher_Created;
                    folderWatcher.Deleted += FolderWatcher_Deleted;
                    folderWatcher.Changed += FolderWatcher_Changed;

                    folderWatcher.EnableRaisingEvents = true;
                    folderWatcher.IncludeSubdirectories = true;
                }
            }
        }

        public void DeRegisterPublisherFolderWatcher()
        {
            if (folderWatcher != null)
            {
                folderWatcher.Created -= FolderWatcher_Created;
                folderWatcher.Deleted -= FolderWatcher_Deleted;
                folderWatcher.Changed -= FolderWatcher_Changed;
                folderWatcher.Dispose();
            }

            folderWatcher = null;
        }

        /// <summary>
        /// Deleting the sync subfolder is treated as the sync app being gone. The file watcher is
        /// disposed, SCloud is reset to "0", and a Reload follows after 500 ms.
        /// </summary>
        private void FolderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.Name.Contains("QuavilorBluetoothSync"))
            {
                IsInstallUWPApp = false;
                DeRegisterFileWatcher();
                Util.Write("ModuleEasyConnect", "SCloud", "0", Util.GetDataPath() + Defines.DATA_FILE_NAME);
                Reload(500);
            }
        }

        /// <summary>
        /// When the sync subfolder appears, the file watcher is re-enabled if it exists, or created
        /// if it does not. Files in the settings subfolder are routed by name below.
        /// </summary>
        private async void FolderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (e.Name.Contains("QuavilorBluetoothSync"))
            {
                IsInstallUWPApp = true;
                if (fileWatcher != null)
                {
                    fileWatcher.EnableRaisingEvents = true;
                }
                else
                {
                    RegisterFileWatcher();
                }
            }
            #region SettingsInit BLE Data
            else if (e.Name.Contains("QuavilorSettings"))
            {
                // FullPath is matched for the BLE data file, and Name for the account file. Name
                // is relative to the watched folder, so it includes the settings subfolder.
                if (e.FullPath.Contains("BLEDevice.BLE"))
                {
                    GetActiveBLEDataOfBackgroundTask(e.FullPath);
                }
                else if(e.Name.Contains("Account.info"))
                {
                    RequestProfileInfoRetry(e.FullPath);
                }
                else
                {
                    // Any other new file in the settings subfolder triggers a Reload after 3000
                    // ms. Reload is async void, so the empty catch sees only errors thrown before
                    // its first await.
                    await Task.Run(() =>
                    {
                        try
                        {
                            Logger.Get().Debug("StopAndStart");
                            Reload(3000);
                        }
                        catch
                        {
                        }
                    });
                }
            }
            #endregion memo 2019.12.26
        }

        /// <summary>
        /// Handles the same BLE data and account files as FolderWatcher_Created, but other changed
        /// files do not trigger a Reload.
        /// </summary>
        private void FolderWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.Name.Contains("QuavilorSettings"))
            {
                if (e.FullPath.Contains("BLEDevice.BLE"))
                {
                    GetActiveBLEDataOfBackgroundTask(e.FullPath);
                }
                else if (e.Name.Contains("Account.info"))
                {
                    RequestProfileInfoRetry(e.FullPath);
                }
            }
        }

        /// <summary>
        /// Saves both lists without reloading them or touching the watchers.
        /// </summary>
        public void SaveData()
        {
            BTDataList.Instance.SaveFile();
            BLEDataList.Instance.SaveFile();
        }

        /// <summary>
        /// The file watcher is re-registered only while the sync app is marked installed. The
        /// publisher folder watcher is always re-registered.
        /// </summary>
        public void StartFileWatcher()
        {
            try
            {
                if (IsInstallUWPApp)
                {
                    RegisterFileWatcher();
                }

                RegisterPublisherFolderWatcher();
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Only disables event raising; both watchers stay alive, so StartFileWatcher can re-enable
        /// them.
        /// </summary>
        public void StopFileWatcher()
        {
            try
            {
                if (fileWatcher != null)
                {
                    if(IsInstallUWPApp)
                    fileWatcher.EnableRaisingEvents = false;
                }

                if (folderWatcher != null)
                {
                    folderWatcher.EnableRaisingEvents = false;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a value set with the key "SyncOnOff" set to the given flag. The reply is ignored,
        /// and a failed open returns with nothing logged.
        /// </summary>
        public async void SetSyncData(bool IsSyncOnOff)
        {
            try
            {
                using (AppServiceConnection connection = new AppServiceConnection())
                // Here, we use the app service name defined in the app service
                // provider's Package.appxmanifest file in the <Extension> section.
                {
                    connection.AppServiceName = "quavilor.BluetoothSync";

                    // Use Windows.ApplicationModel.Package.Current.Id.FamilyName
                    // within the app service provider to get this value.
                    connection.PackageFamilyName = "QUAVILORELECTRONICSCO.LTD.QuavilorCloudBluetoothSync_3c1yjt4zspk6g";

                    AppServiceConnectionStatus status = await connection.OpenAsync();

                    if (status == AppServiceConnectionStatus.Success)
                    {
                        // Send a message now; this call will return control only
                        // when the app service sends a response back.
                        ValueSet command = new ValueSet();
                        command.Add("SyncOnOff", IsSyncOnOff);

                        await connection.SendMessageAsync(command);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false before WatcherInit has created the manager, instead of throwing.
        /// </summary>
        public bool GetBTStatus()
        {
            if (btDeviceManager == null)
                return false;
            return btDeviceManager.IsBTRadioState;
        }

        /// <summary>
        /// btDeviceManager must first be created by WatcherInit.
        /// </summary>
        public Task<bool> CheckList()
        {
            return btDeviceManager.CheckLocalBudsList();
        }

        /// <summary>
        /// Reads a BLE record from the given file and matches it to a stored BLE entry by index. A
        /// connect toast is shown when the file's sequence number is non-empty, differs from the
        /// stored one, and the device is not connected. For example, stored "5", file "6" and
        /// paired status gives a toast, followed by an update and a save.
        /// </summary>
        public void GetActiveBLEDataOfBackgroundTask(string filePath)
        {
            try
            {
                Logger.Get().Debug("Start GetActiveBLEDataOfBackgroundTask");
                var bleData = BLEDataList.Instance.LoadTempBLEDataForBackground(filePath);
                if (bleData != null)
                {
                    var localData = BLEDataList.Instance.GetBLEDeviceUsingIndex(bleData.Index);

                    if (localData != null)
                    {
                        if (!string.IsNullOrEmpty(bleData.SequenceNumber) && !localData.SequenceNumber.Equals(bleData.SequenceNumber) && localData.Status != Defines.BT_STATUS_CONNECTED)
                        {
                            ShowConnectToast(localData.DeviceName, bleData.DeviceCode, bleData.Index);
                        }

                        // Stores the new code and sequence number when either differs. The device
                        // code is copied to the BT list only if that list has none for this MAC
                        // yet.
                        if (!localData.SequenceNumber.Equals(bleData.SequenceNumber) || !localData.DeviceCode.Equals(bleData.DeviceCode))
                        {
                            BLEDataList.Instance.UpdateBLEDataForBackgroundTask(bleData.Index, bleData.DeviceCode, bleData.SequenceNumber);
                            BLEDataList.Instance.SaveFile();

                            if (string.IsNullOrEmpty(BTDataList.Instance.GetBTDeviceCode(localData.MacAddress)))
                            {
                                BTDataList.Instance.SetDeviceCode(localData.MacAddress, bleData.DeviceCode);
                                BTDataList.Instance.SaveFile();
                            }
                        }
                    }
                }
                Logger.Get().Debug("END GetActiveBLEDataOfBackgroundTask");
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error(ex.Message);
            }
        }

        /// <summary>
        /// Shown only when the Util check returns false and the monitor is on. The image is chosen
        /// in order: a non-empty "&lt;code&gt;_Connect.png" in the temp folder, then an embedded
        /// resource named after the code, then one picked from name keywords.
        /// </summary>
        private void ShowConnectToast(string deviceName, string deviceCode, string index)
        {
            try
            {
                if (Util.IsRunningGalaxyBuds() == false && Microsoft.WindowsAPICodePack.ApplicationServices.PowerManager.IsMonitorOn)
                {
                    string connectedMessage = "PC_QUAVILORSETTINGS_TOAST_EASYPAIR_CONNECT";

                    if (connectedMessage.Contains("{}"))
                    {
                        connectedMessage = connectedMessage.Replace("{}", deviceName);
                    }

                    var imagePath = string.Empty;
                    if (!string.IsNullOrEmpty(deviceCode))
                    {
                        var SCloudDir = Util.GetTempFolderPath();
                        if (Directory.Exists(SCloudDir))
                        {
                            imagePath = SCloudDir + "\\" + deviceCode + "_Connect.png";
                            var fi = new FileInfo(imagePath);
                            if (!fi.Exists)
                            {
                                imagePath = string.Empty;
                            }
                            else if (fi.Length == 0)
                            {
                                imagePath = string.Empty;
                            }
                        }
                    }

                    //not exist scloud image
                    //get image from resource
                    if (string.IsNullOrEmpty(imagePath))
                    {
                        // A null deviceCode gives the resource name "_Connect.png", which then
                        // falls through to the name-keyword choice.
                        imagePath = "pack://application:,,,/Assets/Buds/" + deviceCode?.ToUpper() + "_Connect.png";
                        if (Util.IsExistResourceImageFile(imagePath) == false)
                        {
                            // Spaces are removed and the name is upper-cased before matching. The
                            // order of checks matters: "Buds2 Pro" becomes "BUDS2PRO", which also
                            // contains "BUDS2" and "BUDS", so the longer keywords are tested
                            // first.
                            string buds = deviceName.Replace(" ", "").ToUpper();

                            if (buds.Contains("LIVE"))
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/BudsLive_IMG_Connect.png";
                            }
                            else if (buds.Contains("BUDS2PRO"))
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/Buds2Pro_IMG_Connect.png";
                            }
                            else if (buds.Contains("BUDSPRO"))
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/BudsPro_IMG_Connect.png";
                            }
                            else if (buds.Contains("BUDS2"))
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/Buds2_IMG_Connect.png";
                            }
                            else if (buds.Contains("BUDS"))
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/Buds_IMG_Connect.png";
                            }
                            else
                            {
                                imagePath = "pack://application:,,,/Assets/Buds/BudsPro_IMG_Connect.png";
                            }
                        }

                        if (!string.IsNullOrEmpty(imagePath))
                        {
                            // The pack URI prefix is swapped for Util.GetDataPath(), so the
                            // resource file name is appended the same way the data file path is
                            // built. The toast payload then carries a file path, not a pack URI.
                            var imageTempPath = imagePath.Replace("pack://application:,,,/Assets/Buds/", Util.GetDataPath());
                            // An existing copy is reused, so each resource image is encoded to PNG
                            // only once.
                            if (!File.Exists(imageTempPath))
                            {
                                BitmapImage originalImage = new BitmapImage(new System.Uri(imagePath));
                                PngBitmapEncoder enc = new PngBitmapEncoder();

                                enc.Frames.Add(BitmapFrame.Create(originalImage));
                                Logger.Get().Debug("BudsImage path = " + imageTempPath);
                                using (var fileStream = File.Create(imageTempPath))
                                {
                                    enc.Save(fileStream);
                                    fileStream.Flush();
                                    fileStream.Dispose();
                                }
                            }
                            imagePath = imageTempPath;
                        }
                    }

                    if (string.IsNullOrEmpty(imagePath))
                    {
                        // The payload format is "TOAST_BUDS_CONN_" + index + "$" + key + "$" +
                        // name, with "$" + image path appended when an image exists.
                        Util.SendCustomData("TOAST_BUDS_CONN_" + index + "$" + connectedMessage + "$" + deviceName, string.Empty);
                    }
                    else
                    {
                        Util.SendCustomData("TOAST_BUDS_CONN_" + index + "$" + connectedMessage + "$" + deviceName + "$" + imagePath, string.Empty);
                    }

                    Logger.Get().Debug("Show Connect Toast - " + deviceName);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite, so it can read while another process has the
        /// file open for writing. Returns null when the file is missing or the JSON fails to parse.
        /// </summary>
        public static QuavilorAccountInfo GetAccountInfo(string filePath)
        {
            QuavilorAccountInfo accountInfo = null;
            try
            {
                if (File.Exists(filePath))
                {
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var sr = new StreamReader(fs))
                        {
                            accountInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<QuavilorAccountInfo>(sr.ReadToEnd());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Debug(ex);
            }

            return accountInfo;
        }

        /// <summary>
        /// Acts only when the account status is a login request and no top-level window with the
        /// title given below exists. The request then runs on a pool thread and is fire-and-forget
        /// for the caller.
        /// </summary>
        public async void RequestProfileInfoRetry(string filePath)
        {
            Logger.Get().Debug("START RequestProfileInfoRetry");

            var accountInfo = GetAccountInfo(filePath);

            if(accountInfo != null)
            {
                if(accountInfo.GetStatusType() == QuavilorAccountInfo.StatusType.LoginRequest)
                {
                    Logger.Get().Debug("START LoginRequest");

                    var ret = Util.FindWindow(null, "Quavilor Settings");
                    if (ret == IntPtr.Zero)
                    {
                        await Task.Run(() =>
                        {
                            string EventName = "SAFileWatcherReceieved";

                            Mutex mutex;
                            bool mutexStart;

                            // With initiallyOwned true, only the call that creates the named mutex
                            // gets mutexStart true and owns it. An overlapping call skips the
                            // request.
                            mutex = new Mutex(true, EventName, out mutexStart);

                            try
                            {
                                if (mutexStart)
                                {
                                    // Waits 4 s, then requests the profile update. If the reply is
                                    // not OK, it retries exactly once after another 3 s, blocking
                                    // this pool thread on each result.
                                    Thread.Sleep(4000);
                                    var t = RequestProfileInfo().Result;
                                    if (!t)
                                    {
                                        Logger.Get().Debug("Retry Profile Update");
                                        Thread.Sleep(3000);
                                        RequestProfileInfo().Wait();
                                    }

                                    // Released only by the owner. If the request throws, this line
                                    // is skipped, and Close in the finally block still runs.
                                    mutex.ReleaseMutex();
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Get().Error(ex);
                            }
                            finally
                            {
                                mutex.Close();
                            }
                        });
                    }
                }
            }

            Logger.Get().Debug("END RequestProfileInfoRetry");
        }

        /// <summary>
        /// Returns true only when the service replies with Success and its "Status" entry is the
        /// string "OK". A failed open, any other reply or an exception gives false.
        /// </summary>
        private async Task<bool> RequestProfileInfo()
        {
            bool bRet = false;

            Logger.Get().Debug("START RequestProfileInfo");

            try
            {
                using (AppServiceConnection connection = new AppServiceConnection())
                {
                    connection.AppServiceName = "quavilor.updateprofile";
                    connection.PackageFamilyName = "QUAVILORELECTRONICSCO.LTD.QuavilorCloudBluetoothSync_3c1yjt4zspk6g";

                    AppServiceConnectionStatus status = await connection.OpenAsync();

                    if (status == AppServiceConnectionStatus.Success)
                    {
                        ValueSet command = new ValueSet();
                        command.Add("Profile", "Update");
                        AppServiceResponse response = await connection.SendMessageAsync(command);
                        if (response.Status == AppServiceResponseStatus.Success && "OK".Equals(response.Message["Status"] as string))
                        {
                            Logger.Get().Debug("Service OK");
                            bRet = true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Get().Error(ex);
            }

            Logger.Get().Debug("END RequestProfileInfo");

            return bRet;
        }

        private void CheckSALogin()
        {

            // Points at the account file in the settings subfolder of the publisher folder, the
            // same file the folder watcher reacts to. Startup therefore handles a pending login
            // request the same way a file event does.
            string filePath = DBFilePublisherFolderPath + "\\QuavilorSettings\\Account.info";
            RequestProfileInfoRetry(filePath);
        }
    }
}
