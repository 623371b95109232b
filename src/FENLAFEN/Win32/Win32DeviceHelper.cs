using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Reads device paths and properties through SetupAPI's two-call pattern: the first call
    /// reports the size needed, the second fills a buffer of that size.
    /// </summary>
    public class Win32DeviceHelper
    {
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr DeviceInfoSet, ref Win32Device.DeviceInterfaceData DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, UInt32 DeviceInterfaceDetailDataSize, out UInt32 RequiredSize, IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, ref Win32Device.DevInfoData DeviceInfoData, UInt32 Property, out UInt32 PropertyRegDataType, byte[] PropertyBuffer, UInt32 PropertyBufferSize, out UInt32 RequiredSize);

        /// <summary>
        /// The interface's device path, or null when SetupAPI gives none.
        /// </summary>
        public static string GetDevicePath(IntPtr deviceInfoSet, ref Win32Device.DeviceInterfaceData interfaceData)
        {
            UInt32 requiredSize = 0;
            SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
            if (requiredSize == 0)
                return null;
            IntPtr detail = Marshal.AllocHGlobal((int)requiredSize);
            try
            {
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W is the size of its fixed part: 8 on
                // 64-bit, 6 on 32-bit. The path follows the 4-byte cbSize.
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (!SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, detail, requiredSize, out requiredSize, IntPtr.Zero))
                    return null;
                return Marshal.PtrToStringUni(detail + 4);
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
            }
        }

        /// <summary>
        /// A string property such as SPDRP_FRIENDLYNAME, or null when the device has none. For a
        /// list (REG_MULTI_SZ, as SPDRP_HARDWAREID) the first entry.
        /// </summary>
        public static string GetDeviceRegistryProperty(IntPtr deviceInfoSet, ref Win32Device.DevInfoData devInfo, UInt32 property)
        {
            UInt32 regType = 0;
            UInt32 requiredSize = 0;
            SetupDiGetDeviceRegistryPropertyW(deviceInfoSet, ref devInfo, property, out regType, null, 0, out requiredSize);
            if (requiredSize == 0)
                return null;
            byte[] buffer = new byte[requiredSize];
            if (!SetupDiGetDeviceRegistryPropertyW(deviceInfoSet, ref devInfo, property, out regType, buffer, requiredSize, out requiredSize))
                return null;
            return FirstString(buffer);
        }

        /// <summary>
        /// A DEVPROP_TYPE_STRING property such as DEVPKEY_Device_Parent, or null.
        /// </summary>
        public static string GetDeviceProperty(IntPtr deviceInfoSet, ref Win32Device.DevInfoData devInfo, ref Win32Device.DevPropKey key)
        {
            byte[] buffer = GetDevicePropertyBytes(deviceInfoSet, ref devInfo, ref key);
            return buffer == null ? null : FirstString(buffer);
        }

        /// <summary>
        /// A DEVPROP_TYPE_UINT32 property such as DEVPKEY_Device_DevNodeStatus, or 0.
        /// </summary>
        public static UInt32 GetDevicePropertyInt(IntPtr deviceInfoSet, ref Win32Device.DevInfoData devInfo, ref Win32Device.DevPropKey key)
        {
            byte[] buffer = GetDevicePropertyBytes(deviceInfoSet, ref devInfo, ref key);
            return buffer != null && buffer.Length >= 4 ? BitConverter.ToUInt32(buffer, 0) : 0;
        }

        private static byte[] GetDevicePropertyBytes(IntPtr deviceInfoSet, ref Win32Device.DevInfoData devInfo, ref Win32Device.DevPropKey key)
        {
            UInt32 propertyType = 0;
            UInt32 requiredSize = 0;
            Win32Device.SetupDiGetDevicePropertyW(deviceInfoSet, ref devInfo, ref key, ref propertyType, null, 0, ref requiredSize, 0);
            if (requiredSize == 0)
                return null;
            byte[] buffer = new byte[requiredSize];
            if (!Win32Device.SetupDiGetDevicePropertyW(deviceInfoSet, ref devInfo, ref key, ref propertyType, buffer, requiredSize, ref requiredSize, 0))
                return null;
            return buffer;
        }

        /// <summary>
        /// UTF-16 text up to its first null.
        /// </summary>
        private static string FirstString(byte[] buffer)
        {
            string text = Encoding.Unicode.GetString(buffer);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
