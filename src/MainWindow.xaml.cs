/*
 * A hidden WPF window that serves only as a receiver for window messages and monitor power
 * changes, and passes each one to the BudsManager singleton. Once loaded, it registers its handle
 * for device-change notifications, hooks its message procedure, hides itself and starts the
 * BudsManager watcher if that watcher's init succeeds. HwndHandler then turns device-change events
 * and custom window messages into BudsManager calls. Monitor on/off changes start or stop the
 * watchers. Every handler logs its exceptions and does not rethrow them.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using EasyConnectManager.Data;
using EasyConnectManager.Manager;
using EasyConnectManager.Utils;
using Microsoft.WindowsAPICodePack.ApplicationServices;

namespace EasyConnectManager
{
    /// <summary>
    ///     MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serializes PowerManager_IsMonitorOnChanged, so the start and stop sequences from two
        /// close notifications cannot interleave.
        /// </summary>
        private readonly object monitorLock = new object();

        public MainWindow()
        {
            InitializeComponent();

            Logger.Get().Debug("================= M START ===============");

            // With Hide in MainWindow_Loaded, this keeps the window invisible. The window must
            // still exist, because its handle is what receives the messages.
            ShowInTaskbar = false;

            // Initialized in the constructor, so it is ready before Loaded runs and before any
            // message reaches HwndHandler.
            QuavilorSystemSupportLib.Instance.Init();

            // Hooking is deferred to Loaded because PresentationSource.FromVisual only yields an
            // HwndSource once the window has a handle.
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;

            PowerManager.IsMonitorOnChanged += PowerManager_IsMonitorOnChanged;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            Logger.Get().Debug("================= OnClose ===============");
        }

        /// <summary>
        /// 윈도우 로드 처리
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If no HwndSource is available, neither the registration nor the hook happens,
                // and HwndHandler never runs.
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    // The notification is registered against this handle, so device events arrive
                    // as WM_DEVICECHANGE and reach HwndHandler through the hook added next.
                    BlueToothNotification.RegisterDeviceNotificationProc(source.Handle);
                    source.AddHook(HwndHandler);
                }

                // Hidden only after the handle exists; the hook keeps receiving messages while the
                // window is hidden.
                Hide();

                // The method is async void, so this try block is the only place an exception from
                // the awaited init is caught. WatcherStart runs only when WatcherInit reports
                // true.
                if (await BudsManager.Instance.WatcherInit())
                    BudsManager.Instance.WatcherStart(true);
            }
            catch (Exception ex)
            {
                Logger.Get().Error(ex.Message);
            }
        }

        /// <summary>
        /// IntPtr 핸들러
        /// </summary>
        /// <param name="hwnd">window handle</param>
        /// <param name="msg">메세지</param>
        /// <param name="wparam">파라메터</param>
        /// <param name="lparam">파라메터</param>
        /// <param name="handled">처리 여부</param>
        /// <returns>처리 결과</returns>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            try
            {
                // Device-change messages are ignored unless GetBTStatus returns true.
                if (msg == BlueToothNotification.WM_DEVICE_CHANGED)
                {
                    if (BudsManager.Instance.GetBTStatus())
                    {
                        // wparam carries the device event code. Arrival and remove-complete pass
                        // 3000 to Reload, node changes pass 6000, and any other code does nothing.
                        switch ((int)wparam)
                        {
                            case BlueToothNotification.DBT_DEVICEARRIVAL:
                                BudsManager.Instance.Reload(3000, false);
                                break;

                            case BlueToothNotification.DBT_DEVNODES_CHANGED:
                                BudsManager.Instance.Reload(6000, false);
                                break;

                            case BlueToothNotification.DBT_DEVICEREMOVECOMPLETE:
                                BudsManager.Instance.Reload(3000, false);
                                break;
                            default:
                                break;
                        }
                    }
                }
                else if (msg == Defines.WM_BUDS_CONNECT)
                {
                    // For the custom messages, the integer in wparam is passed straight to Connect
                    // or Disconnect; lparam is not read.
                    BudsManager.Instance.Connect((int)wparam);
                }
                else if (msg == Defines.WM_BUDS_DISCONNECT)
                {
                    BudsManager.Instance.Disconnect((int)wparam);
                }
                else if (msg == Defines.WM_DEVICE_LIST)
                {
                    BudsManager.Instance.SaveData();
                }
                else if (msg == Defines.WM_SYNC_ON)
                {
                    BudsManager.Instance.SetSyncData(true);
                }
                else if (msg == Defines.WM_SYNC_OFF)
                {
                    BudsManager.Instance.SetSyncData(false);
                }
                else if (msg == Defines.WM_FORCE_BLE_WATCHER_START)
                {
                    Logger.Get().Debug("WM_FORCE_BLE_WATCHER_START");
                    BudsManager.Instance.WatcherForceBLEWatcherStart();
                }
            }
            catch (Exception ex)
            {
                Logger.Get().Error($"ex = {ex.Message}");
            }

            // Zero is always returned and handled is never set, so WPF still does its default
            // processing for every message, including those acted on here.
            return IntPtr.Zero;
        }

        // 모니터 통지 처리
        private void PowerManager_IsMonitorOnChanged(object sender, EventArgs e)
        {
            lock (monitorLock)
            {
                try
                {
                    Logger.Get().Debug($"Monitor is {PowerManager.IsMonitorOn}");
                    // Waits 300 ms and then reads IsMonitorOn again, since the event arguments
                    // carry no state.
                    Thread.Sleep(300);
                    // Turning on starts the BLE watcher before the file watcher; turning off stops
                    // them in the reverse order.
                    if (PowerManager.IsMonitorOn)
                    {
                        BudsManager.Instance.WatcherStart(false);
                        BudsManager.Instance.StartFileWatcher();
                    }
                    else
                    {
                        BudsManager.Instance.StopFileWatcher();
                        BudsManager.Instance.WatcherStop(false);
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the whole sequence is retried once, 1 second later, against
                    // a freshly read monitor state. A second failure is logged only at Debug
                    // level.
                    Logger.Get().Error($"ex = {ex.Message}");

                    try
                    {
                        Thread.Sleep(1000);

                        if (PowerManager.IsMonitorOn)
                        {
                            BudsManager.Instance.WatcherStart(false);
                            BudsManager.Instance.StartFileWatcher();
                        }
                        else
                        {
                            BudsManager.Instance.StopFileWatcher();
                            BudsManager.Instance.WatcherStop(false);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Logger.Get().Debug($"ex2 = {ex2.Message}");
                    }
                }
            }
        }
    }
}
