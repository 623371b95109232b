namespace TelsaLio.container.MMX
{
    /// <summary>
    /// One whole MMX message, as the senders hand it to the transport.
    /// </summary>
    public class MMXMessage
    {
        private readonly byte[] mData;

        public MMXMessage(byte[] data)
        {
            mData = data;
        }

        public byte[] getData()
        {
            return mData;
        }
    }
}
