/*
 * Splits an outgoing payload into BLE-sized packets and rebuilds incoming packets into whole
 * payloads. SendPayload frames the data with _buildPackages and writes each packet through the
 * service given to the constructor. ParseReport takes one packet per call and keeps the partial
 * message in packs and pack_total_size between calls. It raises PayloadReceived once the collected
 * byte count equals the announced size. Each packet starts with a message counter byte and a PDU
 * byte, and the PDU 0 packet also carries a 32-bit big-endian payload length.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FENNEDOR
{
    public class MMXBLEMessageComposer
    {
        public event EventHandler<byte[]> PayloadReceived;
        public event EventHandler<string> OnError;

        /// <summary>
        /// Bytes of framed data per packet; the counter and PDU bytes are added on top, so a full
        /// packet is 244 bytes.
        /// </summary>
        private const int PacketSize = 242;

        private int _MessageCounter = 0;
        protected IMMXService mService;

        private SemaphoreSlim sendingLock = new SemaphoreSlim(0, 1);

        private byte[] BytesLeft;
        /// <summary>
        /// Received packet bodies keyed by unwrapped PDU number, so sorting the keys restores the
        /// order they were sent in.
        /// </summary>
        private Dictionary<uint, byte[]> packs = new Dictionary<uint, byte[]>();
        private bool cancelIssued;
        /// <summary>
        /// Payload length announced by the PDU 0 packet; zero means no header has been seen, and
        /// later packets are ignored until one arrives.
        /// </summary>
        private ulong pack_total_size;
        private byte received_message_counter;

        private byte nextMessageCounter
        {
            get
            {
                // Post-increment cast to byte, so counters run 0..255 and wrap; each SendPayload
                // call takes the next one.
                return (byte)_MessageCounter++;

            }
        }

        public MMXBLEMessageComposer(IMMXService Service)
        {
            this.mService = Service;
        }

        public MMXBLEMessageComposer()
        {
        }

        ~MMXBLEMessageComposer()
        {
        }

        protected void SendReceived(byte[] Data)
        {
            Debug.LogCommunication(" <- " + BitConverter.ToString(Data));
            PayloadReceived?.Invoke(this, Data);
        }

        public void SendPayload(byte[] Data, Action<float> ProgressUpdate = null)
        {
            Debug.LogCommunication(" -> " + BitConverter.ToString(Data));
            var packets = _buildPackages(Data);
            for (int i = 0; i < packets.Count; i++)
            {
                // With no service (parameterless constructor) packets are built but nothing is
                // written.
                if (mService != null)
                {
                    mService.sendData(packets[i]);
                    try
                    {
                        // Progress is (i+1)/(count+1), so it never reaches 1: two packets report
                        // 1/3 and then 2/3. Exceptions thrown by the callback are swallowed so
                        // they cannot stop the send.
                        if (ProgressUpdate != null)
                            ProgressUpdate((i + 1f) / (packets.Count + 1f));
                    }
                    catch { }
                }
            }
        }

        private uint getIntPdu(byte pdu)
        {
            uint intputPDU = pdu;

            // PDU bytes repeat after 255, so a byte already stored is raised by 256 until its slot
            // is free: a second PDU 1 becomes 257, which keeps later packets after earlier ones in
            // key order.
            while (packs.ContainsKey(intputPDU))
            {
                intputPDU += 256;
            }

            return intputPDU;
        }

        public void ParseReport(byte[] Data, out byte[] Rest)
        {
            Rest = new byte[0];
            Debug.LogProtocol($"Parsing - {BitConverter.ToString(Data)}");
            if (Data.Length > 2)
            {
                byte currentCounter = Data[0];
                byte inputPDU = Data[1];

                // A different counter byte while a message is pending means a new message has
                // begun, so the partial data is dropped.
                if (packs.Count > 0 && currentCounter != received_message_counter)
                {
                    // new comm
                    packs.Clear();
                }

                uint currentPDU = getIntPdu(inputPDU);

                // Only a PDU 0 byte with no stored key 0 lands here, because the sender never
                // reuses 0; this restarts assembly.
                if (currentPDU == 0)
                {
                    packs = new Dictionary<uint, byte[]>();
                    pack_total_size = 0;
                    if (Data.Length > 7)
                    {
                        // Bytes 3..6 hold the big-endian length written by _buildPackages (byte 2,
                        // the message ID, is not checked), and the body starts at byte 7. A header
                        // packet of 8 bytes or fewer leaves the size at 0, so nothing is
                        // assembled.
                        pack_total_size = (ulong)Data[3] * 0x1000000 + (ulong)Data[4] * 0x10000 + (ulong)Data[5] * 0x100 + (ulong)Data[6];
                        packs[currentPDU] = new ArraySegment<byte>(Data, 7, Data.Length - 7).ToArray();
                        received_message_counter = currentCounter;
                    }
                }
                else if (pack_total_size > 0)
                {
                    //We have a valid header
                    packs[currentPDU] = new ArraySegment<byte>(Data, 2, Data.Length - 2).ToArray();
                }
                //Should we have a complete message (with 1 or more packets
                if (packs.Count > 0 && pack_total_size > 0)
                {
                    var current_size = (uint)packs.Sum(x => x.Value.Length);
                    // More bytes than announced means mixed or duplicate packets; the whole
                    // message is dropped without an event.
                    if (current_size > pack_total_size)
                    {
                        packs.Clear();
                        pack_total_size = 0;
                        return;
                    }
                    // Example: a 300-byte payload arrives as 237 bytes in the header packet and 63
                    // in the next, and 237+63 = 300 fires the event. The finally block clears the
                    // state even if a handler throws.
                    if (current_size == pack_total_size)
                    {
                        try
                        {
                            byte[] processing = new byte[0];
                            foreach (var pdu in packs.Keys.OrderBy(x => x))
                            {
                                processing = processing.Concat(packs[pdu]).ToArray();
                            }
                            SendReceived(processing);
                        }
                        finally
                        {
                            packs.Clear();
                            pack_total_size = 0;
                        }
                    }
                }
            }
        }

        private byte nextPDU(ref int PDU)
        {
            // Returns the low byte of PDU and advances it, skipping any value whose low byte would
            // be 0. After 255 comes 257, so the bytes run 0..255, then 1..255 and onward, and 0
            // marks only the header packet that ParseReport restarts on.
            var result = (byte)(PDU & 0xff);

            if ((PDU & 0xff) == 0xff)
            {
                PDU += 2;

                return result;
            }
            else
            {
                PDU++;
            }

            return result;
        }

        private List<byte[]> _buildPackages(byte[] payload)
        {
            byte mainMessageID = 0x0;
            // The length is formatted as eight hex digits and converted by the helper, giving the
            // four size bytes that ParseReport reads back at offsets 3..6.
            var size = TelsaLio.utils.HexStringToByteArray(payload.Length.ToString("X8"));
            var aggregated = new byte[] { mainMessageID }.Concat(size).Concat(payload).ToArray();
            var pdu = 0;
            var packs = new List<byte[]>();
            var messageCounter = nextMessageCounter;
            for (var i = 0; i < aggregated.Length; i += PacketSize)
            {

                // Example: a 300-byte payload gives 1+4+300 = 305 aggregated bytes, split into
                // packets of 242 and 63.
                var packSize = aggregated.Length - i > PacketSize ? PacketSize : aggregated.Length - i;
                var pack = new byte[] { messageCounter, nextPDU(ref pdu) }.Concat((new ArraySegment<byte>(aggregated, i, packSize)).ToArray());
                packs.Add(pack.ToArray());
            }
            return packs;
        }
    }
}
