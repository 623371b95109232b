/*
 * Finds present devices through the SetupDi device-information APIs and records, for each
 * interface path, the path, friendly name, hardware ID, instance ID and parent instance ID.
 * FindDevices walks the device elements of one interface class and, within each element, that
 * class's interfaces. FindDeviceWithService runs that search for the BLE_DEVICE_GUID class and
 * keeps only the entries whose GenericBLEDevice opens and exposes the requested GATT service.
 * isDeviceConnected reuses the stored InstanceId and ServiceGuid, so it only gives a meaningful
 * answer on objects built by FindDevices.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    public class BLEDeviceInformation
    {
        /// <summary>
        /// Interface class GUID that FindDeviceWithService passes to FindDevices; each result of
        /// that search is a candidate device.
        /// </summary>
        public const string BLE_DEVICE_GUID = "781aee18-7733-4ce4-add0-91f41c67b592";
        public string DevicePath { get; set; }
        public string FriendlyName { get; set; }
        public string HardwareId { get; set; }
        public string InstanceId { get; set; }
        public string ParentInstanceId { get; set; }

        /// <summary>
        /// Private and set only by FindDevices, to the interface class it searched;
        /// isDeviceConnected uses it to rebuild the same filtered list, and it stays Guid.Empty on
        /// objects created any other way.
        /// </summary>
        Guid ServiceGuid { get; set; }

        /// <summary>
        /// Each candidate is opened only long enough to read its GATT services.
        /// wrapper[serviceUUID] is read only after Open returned true, because Open returns true
        /// only when service listing succeeded and the list exists. Devices that fail to open are
        /// skipped, and the result is empty when none match.
        /// </summary>
        public static List<BLEDeviceInformation> FindDeviceWithService(Guid serviceUUID)
        {
            List<BLEDeviceInformation> deviceInfomations = new List<BLEDeviceInformation>();
            List<BLEDeviceInformation> devices = FindDevices(new Guid(BLE_DEVICE_GUID));
            foreach (BLEDeviceInformation device in devices)
            {
                GenericBLEDevice wrapper = new GenericBLEDevice(device);
                if (wrapper.Open())
                {
                    var service = wrapper[serviceUUID];
                    if (service != null)
                    {
                        deviceInfomations.Add(device);
                    }
                    wrapper.Close();
                }
            }
            return deviceInfomations;
        }

        public static List<BLEDeviceInformation> FindDevices(Guid interfaceUUID)
        {
            List<BLEDeviceInformation> deviceInfomations = new List<BLEDeviceInformation>();

            int index = 0;
            int deviceIndex = 0;
            // With a null enumerator, the list covers every present device exposing interfaceUUID;
            // the finally block destroys it even if an exception occurs.
            IntPtr deviceInfoList = Win32Device.SetupDiGetClassDevsW(ref interfaceUUID, null, IntPtr.Zero, Win32Device.DIGCF.PRESENT | Win32Device.DIGCF.DEVICEINTERFACE);

            try
            {
                Win32Device.DevInfoData devInfo = new Win32Device.DevInfoData();
                devInfo.Size = (UInt32)Marshal.SizeOf(devInfo);

                Win32Device.DeviceInterfaceData devInterfaceData = new Win32Device.DeviceInterfaceData();
                devInterfaceData.Size = Marshal.SizeOf(devInterfaceData);
                // Reset for each device, so when the instance ID query fails, the entry gets the
                // empty string rather than the ID read for the previous device.
                string instanceIds = "";

                // The outer loop walks device elements by index until SetupDiEnumDeviceInfo
                // returns false because no items are left.
                while (Win32Device.SetupDiEnumDeviceInfo(deviceInfoList, (UInt32)(index), ref devInfo))
                {
                    instanceIds = "";
                    UInt32 requiredSize = 0;

                    int requestSize = 2048;
                    IntPtr instanceIdPtr = Marshal.AllocHGlobal(requestSize);
                    // requiredSize counts the terminating null, which the length passed below
                    // drops: an ID reported with requiredSize 21 yields 20 characters. If the call
                    // fails, instanceIds stays empty.
                    if (Win32Device.SetupDiGetDeviceInstanceId(deviceInfoList, ref devInfo, instanceIdPtr, (UInt32)requestSize, out requiredSize) && requiredSize > 0)
                    {
                        instanceIds = Marshal.PtrToStringAnsi(instanceIdPtr, (int)requiredSize - 1);
                    }
                    Marshal.FreeHGlobal(instanceIdPtr);

                    deviceIndex = 0;
                    // deviceIndex restarts at zero for each element, and one entry is produced per
                    // interface with a non-blank path, so an element with two such interfaces
                    // yields two entries that share one instance ID.
                    while (Win32Device.SetupDiEnumDeviceInterfaces(deviceInfoList, ref devInfo, ref interfaceUUID, (UInt32)deviceIndex, ref devInterfaceData))
                    {
                        string devicePath = Win32DeviceHelper.GetDevicePath(deviceInfoList, ref devInterfaceData);
                        if (!string.IsNullOrWhiteSpace(devicePath))
                        {
                            var device = new BLEDeviceInformation();
                            device.DevicePath = devicePath;
                            device.ServiceGuid = interfaceUUID;
                            device.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(deviceInfoList, ref devInfo, Win32Device.SPDRP_FRIENDLYNAME);
                            device.HardwareId = Win32DeviceHelper.GetDeviceRegistryProperty(deviceInfoList, ref devInfo, Win32Device.SPDRP_HARDWAREID);
                            device.InstanceId = instanceIds;

                            Win32Device.DevPropKey key = Win32Device.DEVPKEY_Device_Parent_InstanceId;
                            device.ParentInstanceId = Win32DeviceHelper.GetDeviceProperty(deviceInfoList, ref devInfo, ref key);
                            // When the element has no friendly name, a second list filtered by the
                            // parent instance ID is built, and the friendly name of its first
                            // element is used; if that list is empty, FriendlyName keeps the value
                            // read above.
                            if(string.IsNullOrWhiteSpace(device.FriendlyName))
                            {
                                IntPtr parentInfoList = Win32Device.SetupDiGetClassDevsW(
                                    ref interfaceUUID,
                                    device.ParentInstanceId,
                                    IntPtr.Zero,
                                    (Win32Device.DIGCF.PRESENT | Win32Device.DIGCF.DEVICEINTERFACE));
                                Win32Device.DevInfoData parentInfo = new Win32Device.DevInfoData();
                                parentInfo.Size = (UInt32)Marshal.SizeOf(parentInfo);
                                if(Win32Device.SetupDiEnumDeviceInfo(parentInfoList, 0, ref parentInfo))
                                {
                                    device.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(parentInfoList, ref parentInfo, Win32Device.SPDRP_FRIENDLYNAME);
                                }
                                Win32Device.SetupDiDestroyDeviceInfoList(parentInfoList);
                            }
                            deviceInfomations.Add(device);
                        }
                        deviceIndex++;
                    }
                    index++;
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(deviceInfoList);
            }
            return deviceInfomations;
        }
        /// <summary>
        /// Returns false without any query when InstanceId is blank. Otherwise it builds a list
        /// filtered to this instance ID and the stored ServiceGuid and checks only its first
        /// element, returning false when there is no element.
        /// </summary>
        public bool isDeviceConnected()
        {
            bool ret = false;
            if (string.IsNullOrWhiteSpace(InstanceId) == true)
                return false;

            int memberIndex = 0;
            Guid interfaceUUID = ServiceGuid;
            IntPtr deviceInfoList = Win32Device.SetupDiGetClassDevsW(
                        ref interfaceUUID,
                        InstanceId,
                        IntPtr.Zero,
                        (Win32Device.DIGCF.PRESENT | Win32Device.DIGCF.DEVICEINTERFACE));
            try
            {
                Win32Device.DevInfoData devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (UInt32)Marshal.SizeOf(devInfoData);
                if (Win32Device.SetupDiEnumDeviceInfo(deviceInfoList, (UInt32)(memberIndex), ref devInfoData))
                {
                    Win32Device.DevPropKey key = Win32Device.DEVPKEY_Device_Node_Status;
                    UInt32 data = Win32DeviceHelper.GetDevicePropertyInt(deviceInfoList, ref devInfoData, ref key);
                    // The device counts as having a problem only when the masked status equals
                    // DN_HAS_PROBLEM; any other status returns true.
                    if ((data & Win32Device.DN_HAS_PROBLEM) != Win32Device.DN_HAS_PROBLEM)
                    {
                        ret = true;
                    }
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(deviceInfoList);
            }
            return ret;
        }
    }
}
