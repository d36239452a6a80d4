using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Management.Deployment;

namespace EasyConnectManager.Utils
{
    /// <summary>
    /// Helpers shared by every part: folders and files, the AES encryption of the stored
    /// addresses, address conversion, and the calls to the programs beside this one.
    /// </summary>
    static class Util
    {
        /// <summary>
        /// The name this program goes by in SettingsUWA.ini and towards the settings program.
        /// </summary>
        private static readonly string MODULE_NAME = "ModuleEasyConnect";
        private static readonly string PACKAGE_FAMILY_NAME = "QUAVILORELECTRONICSCO.LTD.QuavilorCloudBluetoothSync_3c1yjt4zspk6g";
        private static readonly string PUBLISHER_ID = "3c1yjt4zspk6g";
        private static readonly string KEY_FILE_NAME = "EasyConnect.key";
        private static readonly string ENTROPY_FILE_NAME = "EasyConnect.entropy";

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        #region Folder
        /// <summary>
        /// C:\ProgramData\Quavilor\QuavilorSettings\ on Windows. It ends with a separator, since
        /// callers append file names directly.
        /// </summary>
        public static string GetDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavilor", "QuavilorSettings") + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The publisher's shared folder of the Bluetooth Sync app, without a separator at the end.
        /// </summary>
        public static string GetPublisherTempFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Publishers", PUBLISHER_ID);
        }

        /// <summary>
        /// The Bluetooth Sync app's own folder, without a separator at the end.
        /// </summary>
        public static string GetTempFolderPath()
        {
            return Path.Combine(GetPublisherTempFolderPath(), "QuavilorBluetoothSync");
        }

        /// <summary>
        /// The account device list that the Bluetooth Sync app writes.
        /// </summary>
        public static string GetTempFilePath()
        {
            return Path.Combine(GetTempFolderPath(), "BTDeviceList.txt");
        }

        public static void CreateFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (File.Create(path))
            {
            }
        }

        /// <summary>
        /// The trimmed text of a status file, or string.Empty when it cannot be read.
        /// </summary>
        public static string GetStatus(string path)
        {
            string status = string.Empty;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        status = sr.ReadToEnd().Trim();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return status;
        }

        /// <summary>
        /// Lets the Bluetooth Sync app's background task scan for the current BLE list.
        /// </summary>
        public static void CopyBleDataToBluetoothSyncAppFolder()
        {
            try
            {
                if (Directory.Exists(GetTempFolderPath()))
                {
                    File.Copy(GetDataPath() + "GalaxyBLESettings.BLE", Path.Combine(GetTempFolderPath(), "GalaxyBLESettings.BLE"), true);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }
        #endregion

        #region INI
        /// <summary>
        /// string.Empty, never null, when the key or the file is missing.
        /// </summary>
        public static string Read(string section, string key, string path)
        {
            StringBuilder value = new StringBuilder(255);
            try
            {
                GetPrivateProfileString(section, key, string.Empty, value, value.Capacity, path);
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return value.ToString();
        }

        public static void Write(string section, string key, string value, string path)
        {
            try
            {
                WritePrivateProfileString(section, key, value, path);
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }
        #endregion

        #region Crypto
        /// <summary>
        /// Makes the AES key the first time and keeps it in the data folder.
        /// </summary>
        public static void MakeKey()
        {
            MakeCryptoFile(KEY_FILE_NAME, 32);
        }

        /// <summary>
        /// Makes the added entropy, used as the AES IV, the first time and keeps it in the data
        /// folder.
        /// </summary>
        public static void MakeAddEntropy()
        {
            MakeCryptoFile(ENTROPY_FILE_NAME, 16);
        }

        private static void MakeCryptoFile(string fileName, int size)
        {
            try
            {
                string path = GetDataPath() + fileName;
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(GetDataPath());
                    File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = File.ReadAllBytes(GetDataPath() + KEY_FILE_NAME);
            aes.IV = File.ReadAllBytes(GetDataPath() + ENTROPY_FILE_NAME);
            return aes;
        }

        /// <summary>
        /// Base64 of the AES encryption. Null or empty comes back as it is.
        /// </summary>
        public static string Encryption(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            try
            {
                using (Aes aes = CreateAes())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return plainText;
        }

        /// <summary>
        /// The plain text of Encryption's result. Null, empty or a value that it cannot read
        /// comes back unchanged.
        /// </summary>
        public static string Decryption(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            try
            {
                using (Aes aes = CreateAes())
                {
                    byte[] cipher = Convert.FromBase64String(cipherText);
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Debug("ex = " + ex.Message);
            }
            return cipherText;
        }
        #endregion

        #region Address
        /// <summary>
        /// 0xAABBCCDDEEFF gives "AA:BB:CC:DD:EE:FF".
        /// </summary>
        public static string ConvertulongtoString(ulong address)
        {
            string hex = address.ToString("X12");
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }

        public static ulong ChangeMACStringToULong(this string macAddress)
        {
            return Convert.ToUInt64(macAddress.Replace(":", ""), 16);
        }
        #endregion

        #region Programs beside this one
        public static void SendCustomData(string key, string value)
        {
            QuavilorSystemSupportLib.Instance.SendCustomMessage(MODULE_NAME, key, value);
        }

        /// <summary>
        /// True only when the Bluetooth Sync app's service opens, answers Success and its reply
        /// holds Status "OK".
        /// </summary>
        public static async Task<bool> SendMessageUsingAppServiceAsync(string message)
        {
            bool bRet = false;
            try
            {
                using (AppServiceConnection connection = new AppServiceConnection())
                {
                    connection.AppServiceName = "quavilor.BluetoothSync";
                    connection.PackageFamilyName = PACKAGE_FAMILY_NAME;

                    AppServiceConnectionStatus status = await connection.OpenAsync();
                    if (status == AppServiceConnectionStatus.Success)
                    {
                        ValueSet command = new ValueSet();
                        command.Add("Command", message);
                        AppServiceResponse response = await connection.SendMessageAsync(command);
                        if (response.Status == AppServiceResponseStatus.Success && "OK".Equals(response.Message["Status"] as string))
                        {
                            bRet = true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            Logger.Get().Debug(message + " = " + bRet);
            return bRet;
        }

        /// <summary>
        /// The installed version of the Bluetooth Sync app for this user, or null.
        /// </summary>
        public static Version GetPackageVersion()
        {
            try
            {
                var package = new PackageManager().FindPackagesForUser(string.Empty, PACKAGE_FAMILY_NAME).FirstOrDefault();
                if (package != null)
                {
                    var version = package.Id.Version;
                    return new Version(version.Major, version.Minor, version.Build, version.Revision);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Error("ex = " + ex.Message);
            }
            return null;
        }

        public static bool IsRunningGalaxyBuds()
        {
            return FindWindow(null, "Galaxy Buds") != IntPtr.Zero;
        }

        public static bool IsExistResourceImageFile(string packUri)
        {
            try
            {
                using (Application.GetResourceStream(new Uri(packUri)).Stream)
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Get().Debug("ex = " + ex.Message);
            }
            return false;
        }
        #endregion
    }
}
