/*
 * Tests a composer that splits a payload into numbered packets on send and rebuilds whole payloads
 * on receive. Frame pushes payloads through one sending composer into a RecordingService and
 * returns the packets in order. Parse feeds packets to a fresh composer built without a service
 * and collects every payload its PayloadReceived event raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENNEDOR;
using Xunit;

namespace MMX.Tests
{
    public class MMXBLEMessageComposerTests
    {
        private static byte[] Payload(int length)
        {
            // Adding i / 256 shifts the pattern every 256 bytes, so repeats are not identical: i =
            // 256 gives (byte)1793 = 1, where i = 0 gave 0.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        private static List<byte[]> Frame(params byte[][] payloads)
        {
            var service = new RecordingService();
            var composer = new MMXBLEMessageComposer(service);
            foreach (var payload in payloads)
                composer.SendPayload(payload);
            return service.Sent;
        }

        private static List<byte[]> Parse(IEnumerable<byte[]> packets)
        {
            var received = new List<byte[]>();
            var composer = new MMXBLEMessageComposer();
            composer.PayloadReceived += (s, e) => received.Add(e);
            foreach (var packet in packets)
                composer.ParseReport(packet, out _);
            return received;
        }

        [Fact]
        public void PayloadIsFramedIntoPacketsAndRebuilt()
        {
            var payload = Payload(500);
            var service = new RecordingService();
            var progress = new List<float>();

            new MMXBLEMessageComposer(service).SendPayload(payload, progress.Add);

            Assert.Equal(new[] { 244, 244, 23 }, service.Sent.Select(p => p.Length));
            Assert.All(service.Sent, p => Assert.Equal(service.Sent[0][0], p[0]));
            Assert.Equal(new byte[] { 0, 1, 2 }, service.Sent.Select(p => p[1]));
            // Bytes 3 to 6 of the first packet hold the total length big-endian: 0x000001F4 = 500.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0xF4 }, service.Sent[0].Skip(3).Take(4));
            Assert.Equal(new[] { 0.25f, 0.5f, 0.75f }, progress);
            Assert.Equal(payload, Assert.Single(Parse(service.Sent)));
        }

        [Fact]
        public void PayloadOfMoreThan256PacketsComesBackInOrder()
        {
            var payload = Payload(242 * 300 - 5);
            var packets = Frame(payload);

            Assert.Equal(300, packets.Count);
            // The index in byte 1 wraps from 0xFF to 0x01 and skips 0, yet the rebuilt payload
            // still comes back in order.
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0x01, 0x02 }, packets.Skip(254).Take(4).Select(p => p[1]));
            Assert.Equal(payload, Assert.Single(Parse(packets)));
        }

        [Fact]
        public void MoreBytesThanAnnouncedRaisesNothing()
        {
            var packet = Frame(Payload(10))[0];
            // Byte 6 is the low byte of the announced length, so the packet now announces 5 bytes
            // while carrying 10.
            packet[6] = 5;

            Assert.Empty(Parse(new[] { packet }));
        }

        [Fact]
        public void NewCounterDropsTheStoredParts()
        {
            var first = Payload(500);
            var second = Payload(300).Reverse().ToArray();
            var packets = Frame(first, second);

            // Only the first packet of the first message arrives before the second message.
            var received = Parse(packets.Take(1).Concat(packets.Skip(3)));

            // The single packet of the first message must not be joined to the second message,
            // which the same composer framed next.
            Assert.Equal(second, Assert.Single(received));
        }
    }
}
