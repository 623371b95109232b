using System;

namespace FENNEDOR
{
    /// <summary>
    /// Common part of the services: keeps the chosen device ID, raises onData for the transport and
    /// onConnectionChanged when the connection state really changes.
    /// </summary>
    public abstract class MMXBaseService : IMMXService
    {
        private MMXConnectionState mConnectionState = MMXConnectionState.Disconnected;

        public event EventHandler<byte[]> onData;

        public event EventHandler<MMXConnectionState> onConnectionChanged;

        protected string DeviceID { get; private set; }

        public abstract string[] getDeviceList();

        public virtual void setDeviceID(string ID)
        {
            DeviceID = ID;
        }

        public abstract Boolean isConneted();

        public abstract void connect();

        public abstract void disconnect();

        public abstract void sendData(byte[] data);

        protected void FireOnData(byte[] data)
        {
            onData?.Invoke(this, data);
        }

        protected void SetConnectionState(MMXConnectionState state)
        {
            if (mConnectionState != state)
            {
                mConnectionState = state;
                onConnectionChanged?.Invoke(this, state);
            }
        }
    }
}
