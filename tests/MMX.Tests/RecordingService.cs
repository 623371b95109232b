using System;
using System.Collections.Generic;
using FENNEDOR;

namespace MMX.Tests
{
    /// <summary>
    /// A transport that keeps what it is sent and raises onData when a test calls Raise.
    /// </summary>
    public class RecordingService : IMMXService
    {
        public readonly List<byte[]> Sent = new List<byte[]>();

        public event EventHandler<byte[]> onData;

        public void sendData(byte[] data) { Sent.Add(data); }

        public void setDeviceID(string ID) { }

        public void connect() { }

        public void disconnect() { }

        public void Raise(byte[] data) { onData?.Invoke(this, data); }
    }
}
