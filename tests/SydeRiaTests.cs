/*
 * Tests device discovery through the FENSANIA_DEVICES file, equality of device entries, and the
 * parsing and ordering of firmware and driver versions. The discovery test writes a temporary
 * device file and points the variable at it. It then rewrites and deletes the file between calls
 * to show that each call reads the list anew. The other tests build values directly and compare
 * them.
 */
using System;
using System.IO;
using SydeRia;
using Xunit;

namespace SolveDor.Tests
{
    public class SydeRiaTests
    {
        [Fact]
        public void DiscoveryListsTheServicesOfTheDeviceFileUnderTheirKeys()
        {
            string file = Path.GetTempFileName();
            // The variable is process-wide, so the finally block clears it for later tests.
            Environment.SetEnvironmentVariable("FENSANIA_DEVICES", file);
            try
            {
                File.WriteAllLines(file, new[]
                {
                    "netiohost\tStudio PC\tU1\t127.0.0.5\thttp://127.0.0.5:1280/",
                    "netiodevice\tStage Box\tU1\t127.0.0.6\thttp://127.0.0.6/",
                    "netioswitch\tSwitch\tS9\t127.0.0.7\thttp://127.0.0.7/",
                });
                DeviceListInterfaceWrapper wrapper = new DeviceListInterfaceWrapper();

                var devices = wrapper.GetDeviceList();
                Assert.Equal(3, devices.Count);
                // Keys join uid, service type and name, so the host and the device that share U1
                // still get separate entries.
                FENSANIADeviceInfo device = devices["U1netiodeviceStage Box"];
                Assert.Equal("127.0.0.6", device.fIP);
                Assert.Equal("http://127.0.0.6/", device.fURL);
                Assert.Equal("U1", devices["U1netiohostStudio PC"].fUID);
                Assert.Equal("netioswitch", devices["S9netioswitchSwitch"].fServiceType);
                // Discovery leaves the fields that the program fills in later at their defaults:
                // null, and an empty string for the update version.
                Assert.Null(device.fModel);
                Assert.Null(device.fFirmware);
                Assert.Equal("", device.fFirmwareUpdateVersion);

                // Rewriting the file changes the next result: the old entries go, and the switch
                // shows its new address.
                File.WriteAllLines(file, new[] { "netioswitch\tSwitch\tS9\t127.0.0.8\thttp://127.0.0.8/" });
                devices = wrapper.GetDeviceList();
                Assert.Single(devices);
                Assert.Equal("127.0.0.8", devices["S9netioswitchSwitch"].fIP);

                File.Delete(file);
                // A file that no longer exists gives an empty list, not an error.
                Assert.Empty(wrapper.GetDeviceList());

                // A second Dispose must not throw.
                wrapper.Dispose();
                wrapper.Dispose();
            }
            finally
            {
                Environment.SetEnvironmentVariable("FENSANIA_DEVICES", null);
                File.Delete(file);
            }
        }

        [Fact]
        public void DeviceInfoEqualsComparesWhatDiscoveryReports()
        {
            FENSANIADeviceInfo reported = new FENSANIADeviceInfo();
            reported.fName = "Stage Box";
            reported.fUID = "U1";
            reported.fIP = "127.0.0.6";
            reported.fURL = "http://127.0.0.6/";
            reported.fServiceType = "netiodevice";

            FENSANIADeviceInfo filledIn = new FENSANIADeviceInfo(reported);
            filledIn.fModel = "SB16";
            filledIn.fFirmware = FirmwareVersion.CreateFirmwareVersion("1.0.0");
            // Equals ignores model and firmware, so a copy filled in from the datastore still
            // matches the discovered entry.
            Assert.True(reported.Equals(filledIn));

            FENSANIADeviceInfo moved = new FENSANIADeviceInfo(reported);
            moved.fIP = "127.0.0.9";
            Assert.False(reported.Equals(moved));
        }

        [Fact]
        public void FirmwareVersionParsesAndOrders()
        {
            FirmwareVersion v = FirmwareVersion.CreateFirmwareVersion("2.3.1+45");
            Assert.Equal(new[] { 2, 3, 1, 45 }, new[] { v.fMajor, v.fMinor, v.fBugfix, v.fBuild });
            Assert.Equal(0, FirmwareVersion.CreateFirmwareVersion("2.3.1.0").ComapreTo(FirmwareVersion.CreateFirmwareVersion("2.3.1")));

            Assert.True(v.ComapreTo(FirmwareVersion.CreateFirmwareVersion("2.3.1+46")) < 0);
            Assert.True(v.ComapreTo(FirmwareVersion.CreateFirmwareVersion("2.3.2")) < 0);
            // Parts compare as numbers: minor 10 is newer than minor 3, which text order would not
            // give.
            Assert.True(v.ComapreTo(FirmwareVersion.CreateFirmwareVersion("2.10.0")) < 0);
            Assert.True(v.ComapreTo(FirmwareVersion.CreateFirmwareVersion("1.9.9+99")) > 0);

            Assert.Null(FirmwareVersion.CreateFirmwareVersion("unknown"));
            Assert.Null(FirmwareVersion.CreateFirmwareVersion(""));
        }

        [Fact]
        public void DriverVersionOfThisBuildIsOlderOnlyThanANewerServerVersion()
        {
            DriverVersionInfo build = new DriverVersionInfo();
            // Expects the assembly that holds DriverVersionInfo to carry version 1.0.0.0.
            Assert.Equal("1.0.0.0", build.GetString());
            Assert.Equal(0, build.ComapreTo(new DriverVersionInfo("1.0.0.0")));
            Assert.True(build.ComapreTo(new DriverVersionInfo("1.0.1")) < 0);
            Assert.True(build.ComapreTo(new DriverVersionInfo("0.9")) > 0);
        }
    }
}
