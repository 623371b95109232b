using System;
using FENNEDOR.protocol;
using TelsaLio.container.MMX;

namespace FENNEDOR
{
    /// <summary>
    /// Exchanges whole messages with one device through a service. Over an MMXBLEService, messages
    /// are framed into packets and rebuilt by one composer shared by the sender and the receiver;
    /// any other service is handed each message as it is.
    /// </summary>
    public class MMXDevice
    {
        private readonly IMMXService mService;
        private readonly IMMXMessageSender mSender;
        private readonly IMMXMessageReceiver mReceiver;

        /// <summary>
        /// Raised with the bytes of each whole message received.
        /// </summary>
        public event EventHandler<byte[]> OnMessage;

        public MMXDevice(IMMXService service)
        {
            mService = service;
            if (service is MMXBLEService)
            {
                var composer = new MMXBLEMessageComposer(service);
                mSender = new MMXBLEMessageSender(composer);
                mReceiver = new MMXBLEMessageReceiver(composer);
            }
            else
            {
                mSender = new MMXPassthroughMessageSender();
                mReceiver = new MMXPassthroughMessageReceiver();
            }
            mSender.initialize(service);
            mReceiver.initialize(service);
            mReceiver.OnMessage += (sender, message) => OnMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Picks the device by ID, as the service matches it, and connects.
        /// </summary>
        public void open(string ID)
        {
            mService.setDeviceID(ID);
            mService.connect();
        }

        public void close()
        {
            mService.disconnect();
        }

        public void send(MMXMessage message, Action<float> ProgressUpdate = null)
        {
            mSender.send(message, ProgressUpdate);
        }
    }
}
