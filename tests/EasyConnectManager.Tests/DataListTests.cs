/*
 * Exercises the BTDataList and BLEDataList singletons and Util's address conversion. Each test
 * works on the shared Instance, so it checks only the entries it seeds itself. The save tests
 * write the real data files under Util.GetDataPath() and read them back as text. They check that
 * addresses and manufacturer data do not appear in plain form, then load the files and expect the
 * original values again.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using EasyConnectManager.Data;
using EasyConnectManager.Utils;
using Xunit;

namespace EasyConnectManager.Tests
{
    public class DataListTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this key and entropy setup runs before
        /// every test, ahead of any save, load or encryption.
        /// </summary>
        public DataListTests()
        {
            Util.MakeKey();
            Util.MakeAddEntropy();
        }

        [Fact]
        public void BTDataList_SavesAddressesEncrypted_AndLoadsThemBack()
        {
            BTDataList.Instance.RemoveAll();
            BTDataList.Instance.SetBTData(new BTDevice { DeviceName = "Buds", MacAddress = "A1:B2:C3:D4:E5:F6", Manufacturerdata = "4200C0FFEE" });

            BTDataList.Instance.SaveFile();
            string saved = File.ReadAllText(Util.GetDataPath() + "GalaxyBTSettings.BT");
            BTDataList.Instance.LoadFile();

            Assert.DoesNotContain("A1:B2:C3:D4:E5:F6", saved);
            Assert.DoesNotContain("4200C0FFEE", saved);
            Assert.Equal("4200C0FFEE", BTDataList.Instance.GetBTDeviceUsingMac("A1:B2:C3:D4:E5:F6").Manufacturerdata);
        }

        [Fact]
        public void BLEDataList_SavesAddressesEncrypted_AndKeepsEmptyBLEAddress()
        {
            BLEDataList.Instance.SetBLEData(new BLEDevice { MacAddress = "A1:B2:C3:D4:E5:F7", BLEMacAddress = "0A1B2C3D4E5F" });
            BLEDataList.Instance.SetBLEData(new BLEDevice { MacAddress = "A1:B2:C3:D4:E5:F8" });

            BLEDataList.Instance.SaveFile();
            string saved = File.ReadAllText(Util.GetDataPath() + "GalaxyBLESettings.BLE");
            BLEDataList.Instance.LoadFile();

            Assert.DoesNotContain("A1:B2:C3:D4:E5:F7", saved);
            Assert.DoesNotContain("0A1B2C3D4E5F", saved);
            Assert.Equal("0A1B2C3D4E5F", BLEDataList.Instance.GetBLEDevice("A1:B2:C3:D4:E5:F7").BLEMacAddress);
            // A device saved without a BLE address comes back with an empty string rather than
            // null.
            Assert.Equal(string.Empty, BLEDataList.Instance.GetBLEDevice("A1:B2:C3:D4:E5:F8").BLEMacAddress);
        }

        [Fact]
        public void BTDataList_GivesNewEntryAnIndexOfItsOwn_AfterARemoval()
        {
            BTDataList.Instance.RemoveAll();
            for (int i = 0; i < 3; i++)
            {
                BTDataList.Instance.SetBTData(new BTDevice { MacAddress = "00:00:00:00:00:0" + i });
            }
            // Removing the middle entry leaves a gap. The entry added next must end up with an
            // index that finds that very object, not another device already holding the same
            // index.
            BTDataList.Instance.RemoveBTData(BTDataList.Instance.GetBTDeviceUsingIndex("1"));

            BTDevice added = new BTDevice { MacAddress = "00:00:00:00:00:09" };
            BTDataList.Instance.SetBTData(added);

            Assert.Same(added, BTDataList.Instance.GetBTDeviceUsingIndex(added.Index));
        }

        [Fact]
        public void BTDataList_KeepsTheSharedList_WhenASecondInstanceIsCollected()
        {
            BTDataList.Instance.RemoveAll();
            BTDataList.Instance.SetBTData(new BTDevice { MacAddress = "00:00:00:00:00:0A" });

            // NoInlining keeps the second list's construction out of this frame, so nothing here
            // holds a reference to it. After collection and any finalizers, the shared list must
            // still hold its one device.
            CreateAndDropASecondBTDataList();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.Single(BTDataList.Instance.GetBTDeviceList());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateAndDropASecondBTDataList()
        {
            new BTDataList();
        }

        [Fact]
        public void AddressConversion_GivesEachOtherBack()
        {
            // 0x0A1B2C3D4E5F splits into six bytes from high to low, 0A 1B 2C 3D 4E 5F. These are
            // written as two-digit uppercase hex joined by colons, and parsing that string gives
            // the same number back.
            Assert.Equal("0A:1B:2C:3D:4E:5F", Util.ConvertulongtoString(0x0A1B2C3D4E5FUL));
            Assert.Equal(0x0A1B2C3D4E5FUL, "0A:1B:2C:3D:4E:5F".ChangeMACStringToULong());
        }
    }
}
