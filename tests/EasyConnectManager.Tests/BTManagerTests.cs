/*
 * Drives BTManager.GetSCloudBudsDeviceList with three successive account lists written to a
 * temporary file, and checks the shared BTDataList and BLEDataList singletons after each read. A
 * locally paired device is seeded first. The test then covers merging, dropping devices the
 * account no longer holds, the return value, and reading from a missing file.
 */
using System.IO;
using System.Threading.Tasks;
using EasyConnectManager.Data;
using EasyConnectManager.Manager;
using EasyConnectManager.Utils;
using Xunit;

namespace EasyConnectManager.Tests
{
    public class BTManagerTests
    {
        [Fact]
        public async Task GetSCloudBudsDeviceList_MergesTheAccountList_AndDropsWhatItNoLongerHolds()
        {
            Util.MakeKey();
            Util.MakeAddEntropy();
            BTManager btManager = new BTManager();
            BTDataList.Instance.RemoveAll();
            // Paired here and on the account: it stays when the account list drops it.
            BTDataList.Instance.SetBTData(new BTDevice { DeviceName = "Local Buds", MacAddress = "11:22:33:44:55:03", RegistedDevice = "1", QuavilorAccount = "1" });
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The first entry carries its address encrypted, with a CryptoType set, and the second
            // carries it in plain text. Both must still be found below by the plain address.
            string encrypted = Util.Encryption("11:22:33:44:55:01");

            File.WriteAllText(filePath, "[{\"DeviceName\":\"Buds Pro\",\"MacAddress\":\"" + encrypted + "\",\"CryptoType\":\"AE\",\"DeviceCode\":\"A1B2\"},"
                + "{\"DeviceName\":\"Buds2\",\"MacAddress\":\"11:22:33:44:55:02\"}]");
            Assert.True(await btManager.GetSCloudBudsDeviceList(filePath));

            BTDevice first = BTDataList.Instance.GetBTDeviceUsingMac("11:22:33:44:55:01");
            BTDevice second = BTDataList.Instance.GetBTDeviceUsingMac("11:22:33:44:55:02");
            Assert.Equal("1", first.QuavilorAccount);
            Assert.Equal("0", first.RegistedDevice);
            Assert.Equal("1", second.QuavilorAccount);
            Assert.NotEqual(first.Index, second.Index);
            // Each merged device also gets a BLE entry under the same address, and that entry's
            // Index matches the BT entry's.
            Assert.Equal(first.Index, BLEDataList.Instance.GetBLEDevice("11:22:33:44:55:01").Index);
            Assert.Equal(second.Index, BLEDataList.Instance.GetBLEDevice("11:22:33:44:55:02").Index);

            File.WriteAllText(filePath, "[{\"DeviceName\":\"Buds2\",\"MacAddress\":\"11:22:33:44:55:02\"}]");
            Assert.True(await btManager.GetSCloudBudsDeviceList(filePath));
            Assert.Null(BTDataList.Instance.GetBTDeviceUsingMac("11:22:33:44:55:01"));
            // Reading the same list again yields false. The result therefore reports whether the
            // list changed, not whether the read worked.
            Assert.False(await btManager.GetSCloudBudsDeviceList(filePath));

            File.Delete(filePath);
            // With the file gone, the list counts as empty. The account-only device is dropped,
            // while the locally registered one stays with its account flag set back to "0".
            Assert.True(await btManager.GetSCloudBudsDeviceList(filePath));
            Assert.Null(BTDataList.Instance.GetBTDeviceUsingMac("11:22:33:44:55:02"));
            Assert.Equal("0", BTDataList.Instance.GetBTDeviceUsingMac("11:22:33:44:55:03").QuavilorAccount);
        }
    }
}
