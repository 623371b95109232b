using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FENLAFEN.WindowsHID
{
    public class HIDDeviceException : Exception
    {
        public HIDDeviceException(string message) : base(message)
        {
        }

        /// <summary>
        /// Adds the calling thread's last Win32 error, code and text, to the message.
        /// </summary>
        public static HIDDeviceException GenerateWithWinError(string message)
        {
            int errorCode = Marshal.GetLastWin32Error();
            return new HIDDeviceException(message + ", Win32 Error 0x" + errorCode.ToString("X8") + ", " + new Win32Exception(errorCode).Message);
        }
    }
}
