using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// hid.dll declarations and the CreateFile values that HID devices are opened with. Layouts and
    /// values are those of the Windows SDK headers.
    /// </summary>
    public abstract class Win32HID
    {
        #region Constants
        public const UInt32 MAXIMUM_ALLOWED = 0x02000000;
        /// <summary>
        /// HID_BUFFER_CTL_CODE(104): CTL_CODE(FILE_DEVICE_KEYBOARD, 104, METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        public const UInt32 IOCTL_SET_NUM_DEVICE_INPUT_BUFFERS = 0x000B01A0;

        public enum CreationDisposition : uint
        {
            OpenExisting = 3
        }

        [Flags]
        public enum EAttributes : uint
        {
            Overlapped = 0x40000000
        }

        [Flags]
        public enum DesiredAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        [Flags]
        public enum ShareMode : uint
        {
            None = 0
        }
        #endregion

        /// <summary>
        /// HIDP_CAPS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HidCaps
        {
            public UInt16 Usage;
            public UInt16 UsagePage;
            public UInt16 InputReportByteLength;
            public UInt16 OutputReportByteLength;
            public UInt16 FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public UInt16[] Reserved;
            public UInt16 NumberLinkCollectionNodes;
            public UInt16 NumberInputButtonCaps;
            public UInt16 NumberInputValueCaps;
            public UInt16 NumberInputDataIndices;
            public UInt16 NumberOutputButtonCaps;
            public UInt16 NumberOutputValueCaps;
            public UInt16 NumberOutputDataIndices;
            public UInt16 NumberFeatureButtonCaps;
            public UInt16 NumberFeatureValueCaps;
            public UInt16 NumberFeatureDataIndices;
        }

        #region hid.dll
        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        public static extern void HidD_GetHidGuid(out Guid HidGuid);

        [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData", SetLastError = true)]
        public static extern bool HidD_GetPreparsedData(IntPtr HidDeviceObject, out IntPtr PreparsedData);

        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData", SetLastError = true)]
        public static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);

        /// <summary>
        /// Returns an NTSTATUS, HIDP_STATUS_SUCCESS (0x00110000) on success.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidP_GetCaps", SetLastError = true)]
        public static extern Int32 HidP_GetCaps(IntPtr PreparsedData, out HidCaps Capabilities);

        [DllImport("hid.dll", EntryPoint = "HidD_SetFeature", SetLastError = true)]
        public static extern bool HidD_SetFeature(IntPtr HidDeviceObject, byte[] ReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetFeature", SetLastError = true)]
        public static extern bool HidD_GetFeature(IntPtr HidDeviceObject, byte[] ReportBuffer, Int32 ReportBufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_SetOutputReport", SetLastError = true)]
        public static extern bool HidD_SetOutputReport(IntPtr HidDeviceObject, byte[] ReportBuffer, Int32 ReportBufferLength);

        /// <summary>
        /// BufferLength counts bytes, not characters.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_GetProductString", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool HidD_GetProductString(IntPtr HidDeviceObject, StringBuilder Buffer, Int32 BufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetSerialNumberString", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool HidD_GetSerialNumberString(IntPtr HidDeviceObject, StringBuilder Buffer, Int32 BufferLength);
        #endregion
    }
}
