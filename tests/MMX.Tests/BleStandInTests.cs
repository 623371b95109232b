using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENLAFEN.Win32;
using FENNEDOR;
using Xunit;

namespace MMX.Tests
{
    /// <summary>
    /// The BLE jobs, run through the stand-in of stubs/ with its default device list: "Reader A",
    /// "Reader B", a blank-named MMX device and "Thermometer". Its devices are shared, so these
    /// tests run one at a time.
    /// </summary>
    [Collection("BLE stand-in")]
    public class BleStandInTests
    {
        private static readonly Guid MMXService = new Guid("0cba14b7-ff24-47b0-be09-26440538530c");
        private static readonly Guid WriteChar = new Guid("47f05ffa-5909-4969-bc57-250d47e874e5");
        private static readonly Guid NotifyChar = new Guid("fed49118-c7e2-4a61-9ed5-e6dd65c3071b");

        [DllImport("bluetoothapis.dll")]
        private static extern bool StandInSetLinkLost(int device, bool lost);

        private static MMXBLEService Connect(string id, List<MMXConnectionState> states)
        {
            var service = new MMXBLEService();
            service.onConnectionChanged += (s, state) => { lock (states) states.Add(state); };
            service.setDeviceID(id);
            service.connect();
            return service;
        }

        private static GenericBLEDevice OpenGeneric(string name)
        {
            var device = new GenericBLEDevice(BLEDeviceInformation.FindDeviceWithService(MMXService).First(d => d.FriendlyName == name));
            Assert.True(device.Open());
            return device;
        }

        [Fact]
        public void FindsOnlyMMXDevicesAndNamesBlankOnesByPath()
        {
            var list = MMXBLEService.GetDeviceList();

            Assert.Equal(3, list.Length);
            Assert.Equal(new[] { "Reader A", "Reader B" }, list.Take(2));
            Assert.StartsWith(@"\\?\bthle#", list[2]);
        }

        [Fact]
        public void ConnectsToTheDeviceNamedAndDisconnects()
        {
            var states = new List<MMXConnectionState>();
            var service = Connect("reader b", states);

            Assert.Equal(new[] { MMXConnectionState.Connecting, MMXConnectionState.Connected }, states);
            Assert.True(service.isConneted());

            service.disconnect();

            Assert.Equal(new[] { MMXConnectionState.Disconnecting, MMXConnectionState.Disconnected }, states.Skip(2));
            Assert.False(service.isConneted());
        }

        [Fact]
        public void UnknownDeviceEndsDisconnected()
        {
            var states = new List<MMXConnectionState>();
            var service = Connect("Reader Z", states);

            Assert.Equal(new[] { MMXConnectionState.Connecting, MMXConnectionState.Disconnected }, states);
            Assert.False(service.isConneted());
        }

        [Fact]
        public void SentDataComesBackThroughOnData()
        {
            var service = Connect("Reader A", new List<MMXConnectionState>());
            var received = new List<byte[]>();
            service.onData += (s, data) => received.Add(data);
            try
            {
                service.sendData(new byte[] { 1, 2, 3, 0xFE });

                Assert.Equal(new byte[] { 1, 2, 3, 0xFE }, Assert.Single(received));
            }
            finally
            {
                service.disconnect();
            }
        }

        [Fact]
        public void LostLinkIsReportedAsDisconnected()
        {
            var states = new BlockingCollection<MMXConnectionState>();
            var service = new MMXBLEService();
            service.setDeviceID("Reader A");
            service.connect();
            service.onConnectionChanged += (s, state) => states.Add(state);
            try
            {
                StandInSetLinkLost(0, true);

                Assert.True(states.TryTake(out var state, TimeSpan.FromSeconds(8)));
                Assert.Equal(MMXConnectionState.Disconnected, state);
                Assert.False(service.isConneted());
            }
            finally
            {
                StandInSetLinkLost(0, false);
                service.disconnect();
            }
        }

        [Fact]
        public void GenericCharacteristicsWriteReadAndStopNotifying()
        {
            var device = OpenGeneric("Reader B");
            try
            {
                var write = device[MMXService][WriteChar];
                var notify = device[MMXService][NotifyChar];
                var notified = new List<byte[]>();
                Assert.True(notify.Notify((s, data) => notified.Add(data)));

                Assert.True(write.Write("0102A0"));
                Assert.Equal(new byte[] { 0x01, 0x02, 0xA0 }, notify.Read());
                Assert.Equal(new byte[] { 0x01, 0x02, 0xA0 }, Assert.Single(notified));

                Assert.True(notify.Notify(null));
                Assert.True(write.Write("FF"));
                Assert.Single(notified);
                Assert.Equal(new byte[] { 0xFF }, notify.Read());
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void SubscribingAgainDeliversEachValueOnce()
        {
            var device = OpenGeneric("Reader A");
            try
            {
                var notified = new List<byte[]>();
                var notify = device[MMXService][NotifyChar];
                Assert.True(notify.Notify((s, data) => notified.Add(data)));
                Assert.True(notify.Notify((s, data) => notified.Add(data)));

                Assert.True(device[MMXService][WriteChar].Write("0304"));

                Assert.Equal(new byte[] { 0x03, 0x04 }, Assert.Single(notified));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void ClosingTwiceOrAfterAFailedOpenDoesNotThrow()
        {
            var info = BLEDeviceInformation.FindDeviceWithService(MMXService).First();
            var device = new GenericBLEDevice(info);
            Assert.True(device.Open());
            Assert.True(device.Close());
            Assert.True(device.Close());

            var gone = new GenericBLEDevice(new BLEDeviceInformation { DevicePath = info.DevicePath + "-gone" });
            Assert.False(gone.Open());
            Assert.True(gone.Close());
        }
    }
}
