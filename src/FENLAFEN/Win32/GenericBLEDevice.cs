/*
 * Wraps one device described by BLEDeviceInformation as an open file handle plus its list of GATT
 * services. Open creates the handle from DevicePath. GetGattService then lists the services and
 * builds a GenericBLEService for each, which opens its own handle and reads its characteristics.
 * If no service is read, Open closes the device again and reports failure. Close releases the
 * services before the device handle.
 */
using Microsoft.Win32.SafeHandles;
using FENNEDOR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    public class GenericBLEDevice : IDisposable
    {
        BLEDeviceInformation _deviceInformation;
        List<GenericBLEService> _services;
        internal SafeFileHandle Handle { get; set; }
        /// <summary>
        /// Close sets Handle to null, so this becomes false after Close as well as for a handle
        /// that is invalid or was never opened.
        /// </summary>
        public bool IsOpen { get { return Handle != null && !Handle.IsInvalid && !Handle.IsClosed; } }
        public GenericBLEDevice(BLEDeviceInformation info)
        {
            _deviceInformation = info;
        }

       /// <summary>
       /// Goes through Dispose, which does nothing once the handle is closed.
       /// </summary>
       ~GenericBLEDevice()
        {
            Dispose();
        }
        public List<GenericBLEService> Services { get { return _services; } }
        /// <summary>
        /// Returns the first service whose GUID matches, or null. _services is created in
        /// GetGattService, so Open must have reached that step first.
        /// </summary>
        public GenericBLEService this[Guid guid]
        {
            get
            {
                foreach (var item in _services)
                {
                    if (item.GUID == guid)
                        return item;
                }
                return null;
            }
        }
        /// <summary>
        /// Uses a two-call pattern: the first call passes no buffer and reports the count in
        /// needed; a buffer of needed structures is then filled by the second call, where 0 means
        /// success. The method returns true only when at least one service was read, and _services
        /// is replaced on every call.
        /// </summary>
        protected bool GetGattService(SafeFileHandle hDevice)
        {
            bool success = false;
            ushort needed = 0;
            _services = new List<GenericBLEService>();
            Win32BLE.BluetoothGATTGetServices(hDevice, 0, IntPtr.Zero, out needed, 0);
            if (needed > 0)
            {
                ushort serviceBufferCount = 0;
                Win32BLE.BthLeGattService[] gattServiceBuffer = new Win32BLE.BthLeGattService[needed];
                IntPtr pGattServiceBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattService)) * needed);
                try
                {


                    if (Win32BLE.BluetoothGATTGetServices(hDevice, needed, pGattServiceBuffer, out  serviceBufferCount, 0) == 0)
                    {
                        if (serviceBufferCount > 0)
                        {
                            for (int i = 0; i < serviceBufferCount; i++)
                            {
                                // Each structure is copied out from its own offset: if the
                                // structure size is S, element 2 starts at 2*S bytes.
                                IntPtr pGattService = pGattServiceBuffer + (Marshal.SizeOf(typeof(Win32BLE.BthLeGattService)) * i);
                                gattServiceBuffer[i] = (Win32BLE.BthLeGattService)Marshal.PtrToStructure(pGattService, typeof(Win32BLE.BthLeGattService));
                            }
                        }
                    }
                    else serviceBufferCount = 0;
                    if (serviceBufferCount > 0)
                    {
                        // Only the first serviceBufferCount entries are used, since the second
                        // call may report fewer than needed.
                        foreach (var item in gattServiceBuffer.Take(serviceBufferCount))
                        {
                            // Each service gets the device handle and this device's InstanceId,
                            // which it uses to find and open its own interface; its
                            // characteristics are then read at once.
                            GenericBLEService service = new GenericBLEService(hDevice, _deviceInformation.InstanceId, item);
                            service.getCharacteristics();
                            _services.Add(service);
                        }
                        success = true;
                    }
                }
                finally
                {

                    Marshal.FreeHGlobal(pGattServiceBuffer);
                }
            }
            return success;
        }
        public bool Open()
        {

            IntPtr handle = Win32Device.CreateFile(
                    _deviceInformation.DevicePath,
                    (Win32Device.GENERIC_READ | Win32Device.GENERIC_WRITE),
                    Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE,
                    System.IntPtr.Zero /* normal creation */,
                    Win32Device.OPEN_EXISTING,
                    0 /*Critial configure mode sync,*/,
                    IntPtr.Zero);
            // The SafeFileHandle owns the raw handle (ownsHandle is true), so Close releases it.
            Handle = new SafeFileHandle(handle, true);
            if (!Handle.IsInvalid)
            {
                Debug.LogTrace("Open BLE Device - " + _deviceInformation.DevicePath);
                // On failure, Close sets Handle to null, which makes the return value below false.
                if (!GetGattService(Handle))
                {
                    Close();
                }
            }
            return Handle != null && !Handle.IsInvalid;
        }
        public bool Close()
        {
            Debug.LogTrace("Close BLE Device - " + _deviceInformation.DevicePath);
            // Services is null until Open reaches GetGattService, and Handle is null after a Close.
            foreach (var item in Services ?? new List<GenericBLEService>())
            {
                item.Dispose();
            }
            Services?.Clear();
            Handle?.Close();
            Handle = null;
            return true;
        }

        public void Dispose()
        {
            // Close runs only while the handle is open.
            if (IsOpen)
            {
                Close();
            }
        }
    }
}
