using System;

namespace FENNEDOR
{
    /// <summary>
    /// A transport to one MMX device: raw bytes out through sendData, raw bytes in through onData.
    /// </summary>
    public interface IMMXService
    {
        event EventHandler<byte[]> onData;

        void sendData(byte[] data);

        void setDeviceID(string ID);

        void connect();

        void disconnect();
    }
}
