/*
 * Tests LoginInfo.FromFile on XML written to temp files. In the current format, a list of
 * DeviceLoginInfo entries is picked from by DeviceId. A version 1 file with flat fields becomes
 * one device that is also the current one. A missing file gives an empty login, and an empty
 * DeviceId is refused. The assembly attribute in this file turns off parallel runs for all test
 * classes, which matters because ServerTests overwrites static state (App.aSession,
 * Config.Vars.QueueUrl, General.DataPath) for every test.
 */
using System;
using System.IO;
using RMSLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RMSLib.Tests
{
    public class LoginInfoTests
    {
        private static string WriteLogin(string xml)
        {
            // GetTempFileName creates an empty file with a unique name, which is then overwritten.
            // The tests never delete these files.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            return file;
        }

        [Fact]
        public void CurrentFormatGivesTheDeviceNamedByDeviceId()
        {
            string file = WriteLogin("<LoginInfo><DeviceInfo>" +
                "<DeviceLoginInfo id=\"MDT1\"><DriverId>D1</DriverId></DeviceLoginInfo>" +
                "<DeviceLoginInfo id=\"MDT2\"><DriverId>D2</DriverId><PinNumber>2222</PinNumber></DeviceLoginInfo>" +
                "</DeviceInfo><DeviceId>MDT2</DeviceId></LoginInfo>");

            LoginInfo info = LoginInfo.FromFile(file);

            Assert.Equal(2, info.DeviceInfo.Count);
            Assert.Equal("D2", info.CurrentDeviceInfo.DriverId);
            Assert.Equal("2222", info.CurrentDeviceInfo.PinNumber);
            // An id that no DeviceLoginInfo carries gives null rather than throwing.
            Assert.Null(info.FindByDeviceId("MDT3"));
        }

        [Fact]
        public void Version1FileFallsBackIntoOneDevice()
        {
            string file = WriteLogin("<LoginInfo><DriverId>D7</DriverId><TruckNo>T7</TruckNo>" +
                "<PinNumber>7777</PinNumber><AutoRebootCount>3</AutoRebootCount></LoginInfo>");

            LoginInfo info = LoginInfo.FromFile(file);

            DeviceLoginInfo device = Assert.Single(info.DeviceInfo);
            // Assert.Same checks that the fallback device is the same object as CurrentDeviceInfo,
            // not a copy.
            Assert.Same(device, info.CurrentDeviceInfo);
            Assert.Equal("D7", device.DriverId);
            Assert.Equal("T7", device.TruckNo);
            Assert.Equal("7777", device.PinNumber);
            Assert.Equal(3, info.AutoRebootCount);
        }

        [Fact]
        public void MissingFileGivesAnEmptyLogin()
        {
            LoginInfo info = LoginInfo.FromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));

            // Even with no file, CurrentDeviceInfo is not null: only its fields are empty, and
            // AutoRebootCount is 0.
            Assert.Null(info.CurrentDeviceInfo.DriverId);
            Assert.Null(info.CurrentDeviceInfo.PinNumber);
            Assert.Equal(0, info.AutoRebootCount);
        }

        [Fact]
        public void EmptyDeviceIdIsRefused()
        {
            // An empty string, not only null, raises ArgumentNullException from the setter.
            Assert.Throws<ArgumentNullException>(() => new LoginInfo().DeviceId = "");
        }
    }
}
