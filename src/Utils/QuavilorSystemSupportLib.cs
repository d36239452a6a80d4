/*
 * Loads a native library from the executable's folder and calls its exports through cdecl
 * delegates. Init must run first: it loads the module, keeps the handle in hModule and immediately
 * switches the engine into IPC mode. SendCustomMessage later resolves ModuleCustom from that same
 * handle, and does nothing while the handle is zero. The finalizer releases the module.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace EasyConnectManager.Utils
{
  class QuavilorSystemSupportLib
  {
    [DllImport("kernel32", SetLastError = true)]
    public static extern IntPtr LoadLibrary(string fileName);
    [DllImport("kernel32")]
    public static extern int GetLastError();

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("kernel32.dll")]
    static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Strings are passed as UTF-16 pointers; the returned pointer is ignored by the caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr FnModuleCustom([MarshalAs(UnmanagedType.LPWStr)] string module, [MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void FnSetEngineIPCMode();
    FnModuleCustom _fnModuleCustom;
    FnSetEngineIPCMode _fnSetEngineIPCMode;

    static QuavilorSystemSupportLib _instance;
    public static QuavilorSystemSupportLib Instance
    {
      get
      {
        // Created lazily on first access; the empty constructor loads nothing until Init is
        // called.
        if (_instance == null)
        {
          _instance = new QuavilorSystemSupportLib();
        }
        return _instance;
      }
    }

    IntPtr hModule = IntPtr.Zero;

    public QuavilorSystemSupportLib()
    {

    }
    ~QuavilorSystemSupportLib()
    {

      if (hModule != IntPtr.Zero)
      {
        FreeLibrary(hModule);
      }
    }

    public void Init()
    {
      string sAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string sPath = Path.Combine(sAssemblyPath, "QuavilorSystemSupportLibrary.dll");

      hModule = LoadLibrary(sPath);
      IntPtr ptrFnSetEngineIPCMode;
      if (hModule != IntPtr.Zero)
      {
        ptrFnSetEngineIPCMode = GetProcAddress(hModule, "SetEngineIPCMode");
        _fnSetEngineIPCMode = Marshal.GetDelegateForFunctionPointer(ptrFnSetEngineIPCMode, typeof(FnSetEngineIPCMode)) as FnSetEngineIPCMode;
        _fnSetEngineIPCMode();
      }
      else
      {

        // The Win32 code is available here because LoadLibrary is declared with SetLastError, so
        // it is captured right after the failed call.
        int nErrorcode = Marshal.GetLastWin32Error();
        Logger.Get().Debug(string.Format("LoadLibrary fail = {0}", nErrorcode));
      }
    }
    /// <summary>
    /// These attributes let the catch below receive corrupted-state exceptions, such as access
    /// violations raised inside the native call, which would otherwise end the process.
    /// </summary>
    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    public void SendCustomMessage(string module, string key, string val)
    {
      try
      {
        if (hModule != IntPtr.Zero)
        {
          // The export is looked up and wrapped anew on every call rather than cached at Init.
          IntPtr ptrModuleCustom = GetProcAddress(hModule, "ModuleCustom");
          _fnModuleCustom = Marshal.GetDelegateForFunctionPointer(ptrModuleCustom, typeof(FnModuleCustom)) as FnModuleCustom;

          _fnModuleCustom(module, key, val);
        }
      }
      catch (Exception e)
      {
        Logger.Get().Error(e.Message);
      }
    }
  }

}
