/*
 * Wraps one Windows Bluetooth LE GATT characteristic for reading, writing and value-change
 * notification, through the bluetoothapis calls declared in Win32BLE. The characteristic struct
 * given to the constructor is kept and passed by reference to each native call, and its flag bytes
 * drive Readable, Writable and Notifiable. Notify first registers a value-changed callback and
 * then writes the Client Characteristic Configuration descriptor to subscribe. Changed values come
 * in through GattEventCallback and go to the stored handler. Dispose, when a registration exists,
 * unregisters it and then writes the descriptor back to unsubscribed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Linq;
using TelsaLio;

namespace FENLAFEN.Win32
{
    public class GenericBLECharacteristic : IDisposable
    {
        #region Event Handler
        public event EventHandler<byte[]> NotifyHandler;
        /// <summary>
        /// Handle returned by BluetoothGATTRegisterEvent; zero means no registration is active, and
        /// each unregister path checks it and resets it to zero.
        /// </summary>
        private IntPtr NotifyEvent = IntPtr.Zero;
        #endregion
        public bool Readable { get { return _characteristic.IsReadable != 0; } }
        /// <summary>
        /// True for either write mode, so Write also accepts a characteristic that only supports
        /// write without response.
        /// </summary>
        public bool Writable { get { return _characteristic.IsWritable != 0 || _characteristic.IsWritableWithoutResponse != 0; } }
        /// <summary>
        /// True for notification or indication; RegisterGattDescriptorEvent chooses which one is
        /// subscribed.
        /// </summary>
        public bool Notifiable { get { return _characteristic.IsNotifiable != 0 || _characteristic.IsIndicatable != 0; } }
        public Guid GUID { get { return _guid; } }
        #region Private Member variables
        private Guid _guid;
        private Win32BLE.BthLeGattCharacteristic _characteristic;
        private SafeHandle serviceHandle;
        /// <summary>
        /// Keeps the delegate referenced, since the function pointer taken from it does not keep it
        /// alive and native code calls it after registration.
        /// </summary>
        private Win32BLE.BthLeGattEventCallback NotifyCallback;
        #endregion

        public GenericBLECharacteristic(SafeHandle handle, Win32BLE.BthLeGattCharacteristic characteristic)
        {
            serviceHandle = handle;
            _characteristic = characteristic;
            // The UUID is read as the 128-bit form whatever IsShortUuid says.
            _guid = characteristic.CharacteristicUuid.LongUuid;
        }

        /// <summary>
        /// Events other than value-changed are ignored. The event's CharacteristicValue pointer is
        /// copied into a new buffer by the IntPtr constructor, and Data then copies out DataSize
        /// bytes: a 3-byte value gives a 3-element array.
        /// </summary>
        internal void GattEventCallback(Win32BLE.BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext)
        {
            if (nEventType == Win32BLE.BthLeGattEventType.CharacteristicValueChangedEvent)
            {
                Win32BLE.BthLeGattCharacteristicValue characteristicValue =
                new Win32BLE.BthLeGattCharacteristicValue(
                    ((Win32BLE.BluetoothGattValueChangedEvent)Marshal.PtrToStructure(lpEventOutParameter, typeof(Win32BLE.BluetoothGattValueChangedEvent))).CharacteristicValue);
                NotifyHandler?.Invoke(this, characteristicValue.Data);
            }
        }
        protected bool RegisterGattCallback()
        {
            // The registration names exactly one characteristic, the one this object wraps.
            Win32BLE.BluetoothGattValueChangedEventRegistration EventRegistration = new Win32BLE.BluetoothGattValueChangedEventRegistration()
            {
                NumCharacteristics = 1,
                Characteristics = _characteristic,
            };
            IntPtr hEvent = new IntPtr(0);
            UInt32 dwFlags = 0;
            // An earlier registration is released first, so that its callback, whose delegate is
            // replaced below, is never called again.
            if (NotifyEvent != IntPtr.Zero) Win32BLE.BluetoothGATTUnregisterEvent(NotifyEvent, 0);
            NotifyEvent = IntPtr.Zero;
            NotifyCallback = new Win32BLE.BthLeGattEventCallback(GattEventCallback);
            IntPtr function = Marshal.GetFunctionPointerForDelegate<Win32BLE.BthLeGattEventCallback>(NotifyCallback);

            // A zero result means success; only then is the returned handle stored, so on failure
            // NotifyEvent stays zero.
            UInt32 result = Win32BLE.BluetoothGATTRegisterEvent(serviceHandle, Win32BLE.BthLeGattEventType.CharacteristicValueChangedEvent, ref EventRegistration,function, IntPtr.Zero, ref hEvent, dwFlags);
            if (result == 0)
            {
                NotifyEvent = hEvent;
                return true;
            }

            return false;
        }
        /// <summary>
        /// RegisterEvent true subscribes and false unsubscribes. The characteristic is copied to
        /// unmanaged memory, the descriptors are fetched in two calls, and only the first
        /// descriptor returned is written with a client configuration value.
        /// </summary>
        protected bool RegisterGattDescriptorEvent(bool RegisterEvent = true)
        {
            bool ret = false;
            UInt16 descCount = 0;
            UInt32 dwFlags = 0;
            IntPtr CharPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattCharacteristic)));

            Marshal.StructureToPtr(_characteristic, CharPtr, false);

            // This call passes a zero-length buffer only to learn the descriptor count, returned
            // in descCount.
            UInt32 result = Win32BLE.BluetoothGATTGetDescriptors(serviceHandle, CharPtr, 0, IntPtr.Zero, ref descCount, dwFlags);
            if (descCount > 0)
            {
                Win32BLE.BthLeGattDescriptor[] Descriptors = new Win32BLE.BthLeGattDescriptor[descCount];
                // One struct per descriptor; at 32 bytes each, a count of 2 gives a 64-byte
                // buffer.
                IntPtr DescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32BLE.BthLeGattDescriptor)) * descCount);
                UInt16 descactual = 0;
                result = Win32BLE.BluetoothGATTGetDescriptors(serviceHandle, CharPtr, descCount, DescPtr, ref descactual, dwFlags);
                if (descactual > 0)
                {
                    Descriptors[0] = (Win32BLE.BthLeGattDescriptor)Marshal.PtrToStructure(DescPtr, typeof(Win32BLE.BthLeGattDescriptor));
                    Win32BLE.BthLeGattDescriptorValue DescValue = new Win32BLE.BthLeGattDescriptorValue();
                    DescValue.DescriptorType = Win32BLE.BthLeGattDescriptorType.ClientCharacteristicConfiguration;
                    // When a characteristic is both notifiable and indicatable, only notification
                    // is subscribed, because this branch is tested first.
                    if (_characteristic.IsNotifiable != 0)
                    {
                        DescValue.ClientCharacteristicConfiguration.IsSubscribeToNotification = (byte)(RegisterEvent?1:0);
                        DescValue.ClientCharacteristicConfiguration.IsSubscribeToIndication = 0;
                    }
                    else if (_characteristic.IsIndicatable != 0)
                    {
                        DescValue.ClientCharacteristicConfiguration.IsSubscribeToNotification = 0;
                        DescValue.ClientCharacteristicConfiguration.IsSubscribeToIndication = (byte)(RegisterEvent ? 1 : 0);
                    }
                    else return false;

                    // The ref overload lets the marshaller lay out DescValue by its explicit
                    // offsets, with the two subscription bytes at offset 24.
                    result = Win32BLE.BluetoothGATTSetDescriptorValue(serviceHandle, ref Descriptors[0], ref DescValue, dwFlags);

                    if (result != 0)
                    {
                        // The retry adds BluetoothGattFlagConnectionAuthenticated.
                        result = Win32BLE.BluetoothGATTSetDescriptorValue(serviceHandle, ref Descriptors[0], ref DescValue, dwFlags | Win32BLE.BluetoothGattFlagConnectionAuthenticated);
                    }
                    if (result == 0)
                    {
                        ret = true;
                    }
                }
                Marshal.FreeHGlobal(DescPtr);
            }
            Marshal.FreeHGlobal(CharPtr);
            return ret;
        }
        public bool Notify(EventHandler<byte[]> handler)
        {
            bool ret = false;

            // With an unusable handle or a characteristic that can neither notify nor indicate,
            // nothing changes and false is returned.
            if (serviceHandle != null && !serviceHandle.IsInvalid && !serviceHandle.IsClosed && Notifiable)
            {
                if (handler != null)
                {
                    // The && skips the descriptor write if callback registration fails. The
                    // callback is registered first, so that values the device sends once it is
                    // subscribed already have a callback to reach.
                    ret = RegisterGattCallback() && RegisterGattDescriptorEvent();
                    // The handler is stored even when registration failed. A value that arrives
                    // before this line finds a null handler and is dropped by the ?. in
                    // GattEventCallback.
                    NotifyHandler = handler;
                }
                else
                {
                    // A null handler unregisters the callback but leaves the descriptor
                    // subscribed, and NotifyEvent becomes zero, so a later Dispose writes nothing
                    // to the descriptor.
                    if (NotifyEvent != IntPtr.Zero)
                    {
                        Win32BLE.BluetoothGATTUnregisterEvent(NotifyEvent, 0);
                        NotifyEvent = IntPtr.Zero;
                    }
                    NotifyHandler = handler;
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Read Generic Characteristic value
        /// </summary>
        public byte[] Read()
        {
            // Unlike Write, an unusable handle or unreadable characteristic throws instead of
            // returning a value.
            if (serviceHandle.IsInvalid || serviceHandle.IsClosed || !Readable)
                throw new InvalidOperationException(string.Format("cannot read from {0} now!", GUID));

            ushort size = 0;

            // The zero-length buffer only asks for the required size, which comes back in size;
            // ForceReadFromDevice reads from the device rather than the cache.
            UInt32 result = Win32BLE.BluetoothGATTGetCharacteristicValue(serviceHandle, ref _characteristic, 0, IntPtr.Zero, ref size, Win32BLE.BluetoothGattFlagForceReadFromDevice);

            if (size > 0)
            {
                // The buffer always holds 512 data bytes, whatever size was reported. The Take
                // trims the result to the DataSize filled in by the read, so a 6-byte value yields
                // 6 bytes.
                Win32BLE.BthLeGattCharacteristicValue values = new Win32BLE.BthLeGattCharacteristicValue(512u);

                result = Win32BLE.BluetoothGATTGetCharacteristicValue(serviceHandle,
                                                                      ref _characteristic,
                                                                      size,
                                                                      values,
                                                                      ref size,
                                                                      Win32BLE.BluetoothGattFlagForceReadFromDevice);
                if (result != Win32BLE.S_OK)
                    return null;
                return values.Data.Take((int)values.DataSize).ToArray(); 
            }


            // Returns null, not an empty array, when the reported size is zero or the read fails.
            return null;
        }
        public bool Write(byte[] data)
        {
            UInt32 flags = Win32BLE.BluetoothGattFlagNone;
            // Adding to a zero flag word is the same as OR-ing the bit. A characteristic that
            // supports both write modes is written without response.
            if (_characteristic.IsWritableWithoutResponse != 0) flags += Win32BLE.BluetoothGattFlagWriteWithoutResponse;
            if (Writable)
            {
                Win32BLE.BthLeGattCharacteristicValue value = new Win32BLE.BthLeGattCharacteristicValue(data);
                UInt32 status = Win32BLE.BluetoothGATTSetCharacteristicValue(serviceHandle, ref _characteristic, value, 0, flags);
                if (status != 0)
                {
                    FENNEDOR.Debug.LogError(String.Format("GATT Write Failed - {0:X8}", status));
                }
                // Only one retry is made, after 50 ms; its status decides the result and is not
                // logged again.
                if (status == 0x80650009)
                {
                    // BLUETOOTH_GATT_STATUS_ERROR_GATT_QUEUE_FULL
                    // Wait some ms and send again
                    FENNEDOR.Debug.LogTrace("Queue is full, wait for 50 ms");
                    Thread.Sleep(50);
                    status = Win32BLE.BluetoothGATTSetCharacteristicValue(serviceHandle, ref _characteristic, value, 0, flags);
                }
                return (status == 0);
            }
            return false;
        }
        public bool Write(string hexString)
        {
            return Write(TelsaLio.utils.HexStringToByteArray(hexString));
        }
        /// <summary>
        /// The service handle is not closed here. The event is unregistered before the descriptor
        /// write that unsubscribes, so no callback fires while unsubscribing.
        /// </summary>
        public void Dispose()
        {
            if (NotifyEvent != IntPtr.Zero)
            {
                Win32BLE.BluetoothGATTUnregisterEvent(NotifyEvent, 0);
                NotifyEvent = IntPtr.Zero;
                RegisterGattDescriptorEvent(false);
            }
        }
    }
}
