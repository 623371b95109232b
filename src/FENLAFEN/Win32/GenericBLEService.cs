/*
 * Represents one GATT service of an opened device, holding the device handle, a separately opened
 * service handle and the service's characteristics. The constructor opens the service's own device
 * interface: one whose interface class is the service UUID and whose parent instance ID matches
 * the device's instance ID. getCharacteristics lists characteristics through the device handle but
 * hands each GenericBLECharacteristic the service handle. Dispose therefore releases the
 * characteristics before it closes that handle. The indexer searches the list that
 * getCharacteristics builds, so getCharacteristics must run first.
 */
using Microsoft.Win32.SafeHandles;
using FENNEDOR;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    public class GenericBLEService : IDisposable
    {

        Guid _guid;

        List<GenericBLECharacteristic> _Characteristics;

        /// <summary>
        /// Device-level handle owned by GenericBLEDevice; this class uses it only to list
        /// characteristics and never closes it.
        /// </summary>
        SafeHandle deviceHandle;

        /// <summary>
        /// Passed by ref to the native characteristic query, so it is kept as a field.
        /// </summary>
        Win32BLE.BthLeGattService _service;

        string instanceId;

        /// <summary>
        /// Path of the opened service interface, used in the close trace; it stays null when no
        /// interface matched.
        /// </summary>
        string servicePath;

        SafeFileHandle serviceHandle;

        public Guid GUID { get { return _guid; } }

        public List<GenericBLECharacteristic> Characteristics { get { return _Characteristics; } }
        public GenericBLEService(SafeHandle device, string instanceId, Win32BLE.BthLeGattService service)
        {
            deviceHandle = device;
            _service = service;
            this.instanceId = instanceId;
            _guid = service.ServiceUuid.LongUuid;
            // openServiceHandle returns IntPtr.Zero when nothing matches; SafeFileHandle treats
            // zero as invalid, so Dispose then skips all cleanup.
            serviceHandle = new SafeFileHandle(openServiceHandle(), true);
        }
        ~GenericBLEService()
        {
            Dispose();
        }
        private IntPtr openServiceHandle()
        {
            IntPtr handle = IntPtr.Zero;

            Guid interfaceUUID = _guid;

            int index = 0;
            int deviceIndex = 0;
            // Lists every present device that exposes the service UUID as an interface class; the
            // finally block destroys the list, including after the early return below.
            IntPtr deviceInfoList = Win32Device.SetupDiGetClassDevsW(ref interfaceUUID, null, IntPtr.Zero, Win32Device.DIGCF.PRESENT | Win32Device.DIGCF.DEVICEINTERFACE);

            try
            {
                Win32Device.DevInfoData devInfo = new Win32Device.DevInfoData();
                devInfo.Size = (UInt32)Marshal.SizeOf(devInfo);

                Win32Device.DeviceInterfaceData devInterfaceData = new Win32Device.DeviceInterfaceData();
                devInterfaceData.Size = Marshal.SizeOf(devInterfaceData);


                while (Win32Device.SetupDiEnumDeviceInfo(deviceInfoList, (UInt32)(index), ref devInfo))
                {
                    deviceIndex = 0;
                    Win32Device.DevPropKey key = Win32Device.DEVPKEY_Device_Parent_InstanceId;

                    // The parent's instance ID is compared with this service's, ignoring case.
                    string parentInstanceId = Win32DeviceHelper.GetDeviceProperty(deviceInfoList, ref devInfo, ref key);
                    if (string.Compare(this.instanceId, parentInstanceId, true) != 0)
                    {
                        // index must be advanced here because continue skips the increment at the
                        // bottom of the loop; without it the same element would be read again and
                        // again.
                        index++;
                        continue;
                    }

                    // The first interface with a non-blank path is opened and returned at once,
                    // whether or not CreateFile succeeds; later elements are not searched.
                    while (Win32Device.SetupDiEnumDeviceInterfaces(deviceInfoList, ref devInfo, ref interfaceUUID, (UInt32)deviceIndex, ref devInterfaceData))
                    {
                        string devicePath = Win32DeviceHelper.GetDevicePath(deviceInfoList, ref devInterfaceData);
                        if (!string.IsNullOrWhiteSpace(devicePath))
                        {
                            servicePath = devicePath;
                            Debug.LogTrace("Open BLE Service - " + servicePath);
                            handle = Win32Device.CreateFile(
                            servicePath,
                            (Win32Device.GENERIC_READ | Win32Device.GENERIC_WRITE),
                            Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE,
                            System.IntPtr.Zero /* normal creation */,
                            Win32Device.OPEN_EXISTING,
                            0 /*Critial configure mode sync,*/,
                            IntPtr.Zero);
                            return handle;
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
            // Reached when no element has a matching parent or a non-blank path, so the result is
            // IntPtr.Zero.
            return handle;
        }
        public GenericBLECharacteristic this[Guid guid]
        {
            get
            {
                foreach (var item in _Characteristics)
                {
                    if (item.GUID == guid)
                        return item;
                }
                return null;
            }
        }
        /// <summary>
        /// Uses the same two-call pattern as the service query: the first call reports the count,
        /// and the second fills a buffer of that many structures and is used only when it returns
        /// S_OK. The list is replaced on each call, so a failed second call leaves it empty.
        /// </summary>
        public void getCharacteristics()
        {
            ushort charBufferCount = 0;
            _Characteristics = new List<GenericBLECharacteristic>();

            Win32BLE.BluetoothGATTGetCharacteristics(deviceHandle, ref _service, 0, IntPtr.Zero, out charBufferCount, 0);
            if (charBufferCount > 0)
            {
                Win32BLE.BthLeGattCharacteristic[] gattCharBuffer = new Win32BLE.BthLeGattCharacteristic[charBufferCount];
                ushort actual = 0;
                IntPtr pGattCharBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)) * charBufferCount);
                try
                {
                    if (Win32BLE.BluetoothGATTGetCharacteristics(deviceHandle, ref _service, charBufferCount, pGattCharBuffer, out actual, 0) == Win32BLE.S_OK)
                    {
                        if (actual > 0)
                        {
                            for (int i = 0; i < actual; i++)
                            {
                                IntPtr pGattChar = pGattCharBuffer + (Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)) * i);
                                gattCharBuffer[i] = (Win32BLE.BthLeGattCharacteristic)Marshal.PtrToStructure(pGattChar, typeof(Win32BLE.BthLeGattCharacteristic));
                                // Each characteristic gets the service handle, not the device
                                // handle used for listing.
                                var chr = new GenericBLECharacteristic(serviceHandle, gattCharBuffer[i]);
                                _Characteristics.Add(chr);
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pGattCharBuffer);
                }
            }
        }
        /// <summary>
        /// Does nothing once serviceHandle is invalid or closed. Repeated calls, and services that
        /// never opened an interface, therefore also skip disposing their characteristics.
        /// </summary>
        public void Dispose()
        {
            if (!serviceHandle.IsInvalid && !serviceHandle.IsClosed)
            {
                if (Characteristics != null)
                {
                    foreach (var item in Characteristics)
                    {
                        item.Dispose();
                    }
                    Characteristics.Clear();
                }

                serviceHandle.Close();
                Debug.LogTrace("CLOSE BLE Service - " + servicePath);
            }
        }
    }
}
