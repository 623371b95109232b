/*
 * Connects a service's incoming data to a message composer. Each data chunk is wrapped as an
 * action on receivingQueue and parsed by the composer, and every payload the composer completes is
 * raised again as OnMessage. initialize attaches all of these handlers, so it must run before data
 * arrives, and the composer given to the constructor replaces the default instance.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENNEDOR
{

    internal class MMXBLEMessageReceiver : IMMXMessageReceiver
    {

        protected IMMXService mService;

        protected MMXBLEMessageComposer mComposer = new MMXBLEMessageComposer();

        private ActionQueue<int> receivingQueue = new ActionQueue<int>();
        private int index = 0;

        public event EventHandler<byte[]> OnMessage;

        public event EventHandler OnCancel;

        public event EventHandler<string> OnError;

        public MMXBLEMessageReceiver(MMXBLEMessageComposer composer)
        {
            mComposer = composer;
        }

        public bool mDiscardExtraData { get; set; }

        public void initialize(IMMXService service)
        {
            // initialize always turns on single-pass parsing; callers can change it afterwards.
            mDiscardExtraData = true;
            this.mService = service;
            service.onData += Service_onData_Queue;
            mComposer.PayloadReceived += MComposer_PayloadReceived;
            mComposer.OnError += MComposer_OnError;
        }

        private void MComposer_OnError(object sender, string e)
        {
            OnError?.Invoke(this, e);
        }

        private void Service_onData_Queue(object sender, byte[] e)
        {
            this.receivingQueue.Queue(() =>
            {
                Service_onData(sender, e);
                return 0;
            });
        }

        private void Service_onData(object sender, byte[] e)
        {
            try
            {
                // In discard mode each chunk is parsed once and any rest is ignored.
                if (this.mDiscardExtraData == true)
                {
                    mComposer.ParseReport(e, out _);
                }
                else
                {
                    var pendingData = new byte[e.Length];
                    e.CopyTo(pendingData, 0);
                    byte[] rest;
                    // Otherwise parsing repeats on the rest until it is null or under 3 bytes, the
                    // smallest input ParseReport acts on.
                    while (pendingData != null)
                    {

                        mComposer.ParseReport(pendingData, out rest);
                        if (rest == null || rest.Count() < 3)
                        {
                            break;
                        }
                        pendingData = rest;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is reported through OnCancel; any other exception is only logged,
                // so a bad chunk does not stop later ones.
                Debug.LogCommunication(ex.Message);
                OnCancel?.Invoke(this, null);
                return;
            }
            catch
            {
                Debug.LogError("Invalid data to parse");
            }

        }

        private void MComposer_PayloadReceived(object sender, byte[] e)
        {
            OnMessage?.Invoke(this, e);
        }

    }
}
