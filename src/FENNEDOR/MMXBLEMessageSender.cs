/*
 * Adapts the message sender interface to a composer: send passes the message bytes and the
 * progress callback to SendPayload. The composer writes through the service it was built with, and
 * the service given to initialize is only stored.
 */
using TelsaLio.container.MMX;
using FENNEDOR.protocol;
using FENLAFEN.Win32;
using System;
namespace FENNEDOR
{

    internal class MMXBLEMessageSender : IMMXMessageSender
    {

        protected IMMXService mService;
        protected MMXBLEMessageComposer mComposer = new MMXBLEMessageComposer();

        public MMXBLEMessageSender(MMXBLEMessageComposer composer)
        {
            mComposer = composer;
        }

        public void initialize(IMMXService service)
        {
            this.mService = service;
        }

        public void send(MMXMessage message, Action<float> ProgressUpdate = null)
        {
            mComposer.SendPayload(message.getData(), ProgressUpdate);
        }

        public void cancel()
        {

        }

    }
}
