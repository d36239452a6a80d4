/*
 * Enforces a single running instance through a named mutex at startup and saves device data when
 * the Windows session ends.
 */
using EasyConnectManager.Utils;
using System.Diagnostics;
using System.Windows;
using EasyConnectManager.Manager;
using System.Threading;

namespace EasyConnectManager
{
  public partial class App : Application
  {
    bool createdNew = true;
    readonly object monitorLock = new object();
    static Mutex _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {

      Logger.Init();

      // Requests initial ownership; createdNew is false when another process already created the
      // same named mutex, so this instance shuts down.
      _mutex = new Mutex(true, "EasyConnectManager.exe", out createdNew);
      if (!createdNew)
      {

        Logger.Get().Debug("================= Shutdown ===============");
        Shutdown();
      }
      else
      {

        Logger.Get().Debug("================= OnStartup =============== " + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion);
      }
    }

    private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
    {

      // Persists data before logoff or system shutdown ends the process.
      BudsManager.Instance.SaveData();

      Logger.Get().Debug("================= Application_SessionEnding ===============");
    }
  }
}
