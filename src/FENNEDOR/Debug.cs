namespace FENNEDOR
{
    /// <summary>
    /// The library's log: each line goes to System.Diagnostics.Trace, tagged with its category.
    /// </summary>
    public static class Debug
    {
        public static void LogCommunication(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Communication");
        }

        public static void LogProtocol(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Protocol");
        }

        public static void LogError(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Error");
        }

        public static void LogTrace(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Trace");
        }

        public static void LogDevice(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Device");
        }
    }
}
