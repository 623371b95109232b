/*
 * Tests a device that sends whole messages through an IMMXService and raises OnMessage with whole
 * messages. Over BLE a 600-byte message is sent, reports three progress steps, and must come back
 * unchanged. With a RecordingService the bytes pass through in one sendData call and one OnMessage
 * event, and progress reports 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FENNEDOR;
using TelsaLio.container.MMX;
using Xunit;

namespace MMX.Tests
{
    /// <summary>
    /// xUnit runs tests that share this collection name one after another, never in parallel.
    /// </summary>
    [Collection("BLE stand-in")]
    public class MMXDeviceTests
    {
        [Fact]
        public void MessageOfSeveralPacketsComesBackWholeOverBLE()
        {
            var message = Enumerable.Range(0, 600).Select(i => (byte)(i % 251)).ToArray();
            var received = new BlockingCollection<byte[]>();
            var progress = new List<float>();
            var device = new MMXDevice(new MMXBLEService());
            device.OnMessage += (s, data) => received.Add(data);
            device.open("Reader A");
            try
            {
                device.send(new MMXMessage(message), progress.Add);

                // The BlockingCollection lets the test wait up to five seconds for the echoed
                // message.
                Assert.True(received.TryTake(out var echoed, TimeSpan.FromSeconds(5)));
                Assert.Equal(message, echoed);
                Assert.Equal(new[] { 0.25f, 0.5f, 0.75f }, progress);
            }
            finally
            {
                // Closing in finally releases the device even when an assertion fails.
                device.close();
            }
        }

        [Fact]
        public void OtherServiceGetsAndGivesWholeMessages()
        {
            var service = new RecordingService();
            var device = new MMXDevice(service);
            var received = new List<byte[]>();
            var progress = new List<float>();
            device.OnMessage += (s, data) => received.Add(data);

            device.send(new MMXMessage(new byte[] { 1, 2, 3 }), progress.Add);
            service.Raise(new byte[] { 4, 5 });

            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(service.Sent));
            Assert.Equal(new[] { 1f }, progress);
            Assert.Equal(new byte[] { 4, 5 }, Assert.Single(received));
        }
    }
}
