/*
 * Sends and receives messages without any framing. The sender writes the message bytes to the
 * service in one call and then reports progress 1.0, and the receiver raises each incoming data
 * chunk directly as a message.
 */
using TelsaLio;
using TelsaLio.container.MMX;
using FENNEDOR.protocol;
using FENLAFEN.Win32;
using System;
using System.Timers;

namespace FENNEDOR
{
    internal class MMXPassthroughMessageSender : IMMXMessageSender
    {

        protected IMMXService mService;

        public void cancel()
        {

        }

        public void initialize(IMMXService service)
        {
            this.mService = service;
        }

        public void send(MMXMessage message, Action<float> ProgressUpdate = null)
        {
            // mService comes from initialize, which must run before send.
            mService.sendData(message.getData());
            ProgressUpdate?.Invoke(1.0f);
        }

    }

    internal class MMXPassthroughMessageReceiver : IMMXMessageReceiver
    {

        protected IMMXService mService;

        /// <summary>
        /// Stored to satisfy the interface; nothing here reads it.
        /// </summary>
        public bool mDiscardExtraData { get; set; }

        public event EventHandler<byte[]> OnMessage;

        public event EventHandler OnCancel;

        public event EventHandler<string> OnError;

        public void initialize(IMMXService service)
        {
            this.mService = service;
            service.onData += Service_onData;
        }

        private void Service_onData(object sender, byte[] e)
        {
            OnMessage?.Invoke(this, e);
        }

    }
}
