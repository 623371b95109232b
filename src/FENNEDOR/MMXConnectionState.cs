namespace FENNEDOR
{
    public enum MMXConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
