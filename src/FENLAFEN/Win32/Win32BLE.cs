using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

using TelsaLio;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Platform Invoke declarations and struct layouts for the Windows Bluetooth GATT API. Several
    /// overloads share one entry point and differ only in how a parameter is marshaled; the layouts
    /// must match the native structures byte for byte.
    /// </summary>
    public class Win32BLE
    {
        #region Win32 API
        
        /// <summary>
        /// SetLastError lets callers read Marshal.GetLastWin32Error after the call, in addition to
        /// the status code returned.
        /// </summary>
        [DllImport("bluetoothapis.dll" , EntryPoint = "BluetoothGATTGetServices", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetServices(SafeHandle lpDevice, UInt16 nServicesBufferCount, IntPtr lpServicesBuffer, out UInt16 nServicesBufferActual, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetServices", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetServices(SafeHandle lpDevice, UInt16 nServicesBufferCount, [In, Out] BthLeGattService[] lpServicesBuffer, ref UInt16 nServicesBufferActual, UInt32 nFlags);

        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetCharacteristics", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetCharacteristics(SafeHandle lpDevice, IntPtr oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetCharacteristics", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetCharacteristics(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattService oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, out UInt16 nCharacteristicsBufferActual, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetCharacteristics", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetCharacteristics(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattService oService, UInt16 nCharacteristicsBufferCount, [MarshalAs(UnmanagedType.Struct)] ref BthLeGattCharacteristic lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetDescriptors", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetDescriptors(SafeHandle lpDevice, IntPtr oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetDescriptors", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetDescriptors(SafeHandle lpDevice,[MarshalAs(UnmanagedType.Struct)] ref BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetDescriptors", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetDescriptors(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattDescriptor lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);
                        
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetCharacteristicValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetCharacteristicValue(SafeHandle lpDevice, IntPtr oCharacteristic, UInt32 nCharacteristicValueDataSize, IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTGetCharacteristicValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTGetCharacteristicValue(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattCharacteristic oCharacteristic, UInt32 nCharacteristicValueDataSize, IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTSetCharacteristicValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTSetCharacteristicValue(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)]ref BthLeGattCharacteristic oCharacteristic, IntPtr oCharacteristicValue, UInt64 nReliableWriteContext, UInt32 nFlags);
        
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTSetDescriptorValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTSetDescriptorValue(SafeHandle lpDevice, IntPtr oDescriptor, IntPtr oDescriptorValue, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTSetDescriptorValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTSetDescriptorValue(SafeHandle lpDevice, IntPtr oDescriptor, [MarshalAs(UnmanagedType.Struct)] ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTSetDescriptorValue", SetLastError = true)]
        public static extern UInt32 BluetoothGATTSetDescriptorValue(SafeHandle lpDevice, [MarshalAs(UnmanagedType.Struct)] ref BthLeGattDescriptor oDescriptor, [MarshalAs(UnmanagedType.Struct)] ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);
        
        [DllImport("bluetoothapis.dll" , EntryPoint = "BluetoothGATTRegisterEvent", SetLastError = true)]
        public static extern UInt32 BluetoothGATTRegisterEvent(SafeHandle lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn, IntPtr lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTRegisterEvent", SetLastError = true)]
        public static extern UInt32 BluetoothGATTRegisterEvent(SafeHandle lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn, [MarshalAs(UnmanagedType.FunctionPtr)] BthLeGattEventCallback lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTRegisterEvent", SetLastError = true)]
        public static extern UInt32 BluetoothGATTRegisterEvent(SafeHandle lpService, BthLeGattEventType nEventType, [MarshalAs(UnmanagedType.Struct)]ref BluetoothGattValueChangedEventRegistration oEventParameterIn, [MarshalAs(UnmanagedType.FunctionPtr)] BthLeGattEventCallback lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);
        [DllImport("bluetoothapis.dll", EntryPoint = "BluetoothGATTRegisterEvent", SetLastError = true)]
        public static extern UInt32 BluetoothGATTRegisterEvent(SafeHandle lpService, BthLeGattEventType nEventType, [MarshalAs(UnmanagedType.Struct)]ref BluetoothGattValueChangedEventRegistration oEventParameterIn, IntPtr lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);
        
        [DllImport("bluetoothapis.dll" , EntryPoint = "BluetoothGATTUnregisterEvent", SetLastError = true)]
        public static extern UInt32 BluetoothGATTUnregisterEvent(IntPtr lpEventHandle, UInt32 nFlags);

        /// <summary>
        /// Reads a native value laid out as a 4-byte size followed by that many data bytes. A zero
        /// pointer gives a value with DataSize 0 and no data copied.
        /// </summary>
        public static BthLeGattCharacteristicValue MarshalIntPtrToCharacteristicValue(IntPtr lpCharacteristicValue)
        {

            BthLeGattCharacteristicValue CharacteristicValue = new BthLeGattCharacteristicValue(512u);
            CharacteristicValue.DataSize = 0;
            if (lpCharacteristicValue != IntPtr.Zero)
            {
                // Read Data Size
                int dataSize = Marshal.ReadInt32(lpCharacteristicValue);
                CharacteristicValue.DataSize = (uint)dataSize;
                if (CharacteristicValue.DataSize > 0)
                {
                    // Data starts right after the 4-byte size field.
                    IntPtr pData = lpCharacteristicValue + Marshal.SizeOf(typeof(UInt32));
                    CharacteristicValue.Data = new byte[dataSize];
                    Marshal.Copy(pData, CharacteristicValue.Data, 0, (int)CharacteristicValue.DataSize);
                }
            }
            return CharacteristicValue;
        }
        #endregion
        #region Win32 Declarations

        /// <summary>
        ///     Structure represents the common 128-bit UUID or the short 16-bit Bluetooth UUID.
        ///     For 16-bit UUIDs set IsShortUuid flag to true.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct BthLeUuid
        {
            /// <summary>
            ///     The UUID is 2 bytes.
            ///     Set IsShortUuid to true.
            /// </summary>
            [FieldOffset(0)]
            public bool IsShortUuid;

            /// <summary>
            ///     16-bit UUID.
            ///     This field is valid only if IsShortUuid is set to true.
            /// </summary>
            [FieldOffset(4)]
            public UInt16 ShortUuid;

            /// <summary>
            ///     128-bit UUID.
            ///     This field is valid only if IsShortUuid is set to false.
            /// </summary>
            [FieldOffset(4)]
            public Guid LongUuid;
        }

        /// <summary>
        /// ServiceUuid takes 20 bytes: a bool that marshals as a 4-byte Win32 BOOL, then a 16-byte
        /// union at offset 4 where the short UUID overlaps the first bytes of the long one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BthLeGattService
        {
            /// <summary>
            ///     Structure represents the common 128-bit UUID or the short 16-bit Bluetooth UUID.
            /// </summary>
            public BthLeUuid ServiceUuid;

            public UInt32 AttributeHandle;
        }

        /// <summary>
        /// Flag fields are single bytes where nonzero means set, which is how Readable, Writable
        /// and Notifiable test them. Field order and widths must match the native structure, since
        /// it is copied to unmanaged memory and passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BthLeGattCharacteristic
        {
            /// <summary>
            ///     GATT service handle representing an instance of a service UUID on a Bluetooth LE device.
            /// </summary>
            public UInt32 ServiceHandle;

            public BthLeUuid CharacteristicUuid;

            public UInt16 AttributeHandle;

            public UInt16 CharacteristicValueHandle;

            public byte IsBroadcastable;

            public byte IsReadable;

            public byte IsWritable;

            public byte IsWritableWithoutResponse;

            public byte IsSignedWritable;

            public byte IsNotifiable;

            public byte IsIndicatable;

            public byte HasExtendedProperties;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BthLeGattCharacteristicExtendedProperties
        {
            public byte IsReliableWriteEnabled;
            public byte IsAuxiliariesWritable;
        }

        /// <summary>
        /// Natural alignment puts Unit at 4, Namespace at 24 and Description at 28, 48 bytes in all:
        /// the largest member of the descriptor value union, which fixes the offsets of DataSize
        /// and Data there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BthLeGattCharacteristicFormat
        {
            public byte Format;
            public byte Exponent;
            public BthLeUuid Unit;
            public byte Namespace;
            public BthLeUuid Description;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BthLeGattClientCharacteristicConfiguration
        {
            public byte IsSubscribeToNotification;
            public byte IsSubscribeToIndication;
        }

        /// <summary>
        /// Natural alignment, as natively: DescriptorUuid at 8, AttributeHandle at 28 and 32 bytes
        /// in all, the step between descriptors in a buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BthLeGattDescriptor
        {
            /// <summary>
            ///     GATT service handle representing an instance of a service UUID on a Bluetooth LE device.
            /// </summary>
            public UInt16 ServiceHandle;

            /// <summary>
            ///     GATT characteristic handle representing an instance of a characteristic UUID on a Bluetooth LE device.
            /// </summary>
            public UInt16 CharacteristicHandle;

            public BthLeGattDescriptorType DescriptorType;

            /// <summary>
            ///     Structure represents the common 128-bit UUID or the short 16-bit Bluetooth UUID.
            /// </summary>
            public BthLeUuid DescriptorUuid;

            public UInt16 AttributeHandle;
        }

        /// <summary>
        /// Marshals as a 4-byte int, and declaration order gives the native values, so
        /// ClientCharacteristicConfiguration is 2. Entries must not be reordered or inserted.
        /// </summary>
        public enum BthLeGattDescriptorType
        {
            CharacteristicExtendedProperties,
            CharacteristicUserDescription,
            ClientCharacteristicConfiguration,
            ServerCharacteristicConfiguration,
            CharacteristicFormat,
            CharacteristicAggregateFormat,
            CustomDescriptor
        }

        /// <summary>
        /// Native union layout: DescriptorType takes 4 bytes at 0 and DescriptorUuid 20 bytes at 4,
        /// so the per-type union starts at 24. Its largest member, CharacteristicFormat, is 48
        /// bytes, so DataSize sits at 24 + 48 = 72 and Data at 72 + 4 = 76. Changing any member's
        /// size moves these offsets.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct BthLeGattDescriptorValue
        {
            [FieldOffset(0)]
            public BthLeGattDescriptorType DescriptorType;

            /// <summary>
            ///     Structure represents the common 128-bit UUID or the short 16-bit Bluetooth UUID.
            /// </summary>
            [FieldOffset(4)]
            public BthLeUuid DescriptorUuid;

            /// <summary>
            ///     Valid only if the DescriptorType = CharacteristicExtendedProperties
            /// </summary>
            [FieldOffset(24)]
            public BthLeGattCharacteristicExtendedProperties CharacteristicExtendedProperties;

            /// <summary>
            ///     Valid only if the DescriptorType = ClientCharacteristicConfiguration
            /// </summary>
            [FieldOffset(24)]
            public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;

            /// <summary>
            ///     Valid only if the DescriptorType = ServerCharacteristicConfiguration
            /// </summary>
            [FieldOffset(24)]
            public BthLeGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;

            /// <summary>
            ///     Valid only if the DescriptorType = CharacteristicFormat
            /// </summary>
            [FieldOffset(24)]
            public BthLeGattCharacteristicFormat CharacteristicFormat;

            /// <summary>
            ///     Parameter used if DescriptorType = CharacteristicUserDescription or CustomDescriptor.
            ///     Else it will be ignored.
            /// </summary>
            [FieldOffset(72)]
            public UInt32 DataSize;

            /// <summary>
            ///     Parameter used if DescriptorType = CharacteristicUserDescription or CustomDescriptor.
            ///     Else it will be ignored. The data bytes stand inline from here, as the native
            ///     UCHAR Data[1]; this struct holds the first, and a longer value goes through the
            ///     IntPtr overload in a buffer laid out the same.
            /// </summary>      
            [FieldOffset(76)]
            public byte Data;
        }

        /// <summary>
        /// Structure shows the data size and data returned from GATT
        /// characteristic read and indicate/notify callback. 
        /// </summary>
        public class BthLeGattCharacteristicValue
        {
            #region Properties
            /// <summary>
            /// The size is the first 4 bytes of the native buffer and is read on every access, so
            /// it reflects whatever native code last wrote there.
            /// </summary>
            public UInt32 DataSize
            {
                get
                {
                    return (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(_ptr);
                }
                set
                {
                    System.Runtime.InteropServices.Marshal.WriteInt32(_ptr, (Int32)value);
                }
            }
            /// <summary>
            /// Each get copies DataSize bytes from offset 4 into a new array, so changes to the
            /// returned array never reach the buffer.
            /// </summary>
            public byte[] Data
            {
                get
                {
                    byte[] _data = new byte[DataSize];
                    Marshal.Copy(_ptr + 4, _data, 0, (int)DataSize);
                    return _data;
                }
                set
                {
                    // Copies value.Length bytes whatever DataSize says, so callers set DataSize
                    // separately, as the constructors do.
                    Marshal.Copy(value, 0, _ptr + 4, value.Length);
                }
            }
            #endregion
            #region Operator
            /// <summary>
            /// Hands out the raw buffer without copying. The instance must stay reachable until the
            /// native call returns, because the finalizer frees that memory.
            /// </summary>
            public static implicit operator IntPtr(BthLeGattCharacteristicValue instance)
            {
                return instance._ptr;
            }

            /// <summary>
            /// Copies the size-prefixed native data into a newly allocated buffer; the source
            /// pointer is neither kept nor freed.
            /// </summary>
            public static implicit operator BthLeGattCharacteristicValue(IntPtr instance)
            {
                return new BthLeGattCharacteristicValue(instance);
            }
            #endregion
            #region Private Member variables
            private IntPtr _ptr = IntPtr.Zero;
            #endregion
            #region Constructer
            /// <summary>
            /// Allocates Size + 4 bytes, for example 516 for the default 512, and zero-fills the
            /// data, so a read buffer starts with DataSize equal to its capacity.
            /// </summary>
            public BthLeGattCharacteristicValue(uint Size = 512)
            {
                _ptr = Marshal.AllocHGlobal((int)Size + 4);
                DataSize = Size;
                Data = new byte[Size];
            }
            /// <summary>
            /// A null array throws at data.Length before any memory is allocated.
            /// </summary>
            public BthLeGattCharacteristicValue(byte[] data)
            {
                _ptr = Marshal.AllocHGlobal(data.Length + 4);
                DataSize = (UInt32)data.Length;
                Data = data;
            }
            public BthLeGattCharacteristicValue(IntPtr valueStructure)
            {
                var Size = (UInt32)Marshal.ReadInt32(valueStructure);
                byte[] data = new byte[Size];
                Marshal.Copy(valueStructure + 4, data, 0, (int)Size);

                _ptr = Marshal.AllocHGlobal((int)Size + 4);
                DataSize = Size;
                Data = data;
            }
            /// <summary>
            /// The buffer is freed only here, since the class has no Dispose, so native memory
            /// lives until the object is collected.
            /// </summary>
            ~BthLeGattCharacteristicValue()
            {
                if (_ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_ptr);
                }
            }
            #endregion
        }
        /// <summary>
        /// No explicit layout, so the IntPtr fields are aligned after the 2-byte handle.
        /// CharacteristicValue points to a size-prefixed value that GattEventCallback copies.
        /// </summary>
        public struct BluetoothGattValueChangedEvent
        {
            public UInt16 ChangedAttributeHandle;
            public IntPtr CharacteristicValueDataSize;
            public IntPtr CharacteristicValue;
        }

        /// <summary>
        /// StdCall matches the calling convention the native code uses to invoke the callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void BthLeGattEventCallback(BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext);

        /// <summary>
        /// CharacteristicValueChangedEvent marshals as 0 and is the only event type registered
        /// here.
        /// </summary>
        public enum BthLeGattEventType
        {
            CharacteristicValueChangedEvent
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BthLeGattServerCharacteristicConfiguration
        {
            public byte IsBroadcast;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BluetoothGattValueChangedEventRegistration
        {
            /// <summary>
            /// Characteristics holds exactly one inline characteristic, so NumCharacteristics must
            /// stay 1 for this layout to match what native code reads.
            /// </summary>
            public UInt32 NumCharacteristics;
            public BthLeGattCharacteristic Characteristics;
        }

        public const UInt32 S_OK = 0x00000000;

        /// <summary>
        /// Bit flags meant to be combined. ConnectionAuthenticated is the bit added when the
        /// descriptor write is retried.
        /// </summary>
        public const UInt32 BluetoothGattFlagNone = 0x00000000;
        public const UInt32 BluetoothGattFlagConnectionEncrypted = 0x00000001;
        public const UInt32 BluetoothGattFlagConnectionAuthenticated = 0x00000002;
        public const UInt32 BluetoothGattFlagForceReadFromDevice = 0x00000004;
        public const UInt32 BluetoothGattFlagForceReadFromCache = 0x00000008;
        public const UInt32 BluetoothGattFlagSignedWrite = 0x00000010;
        public const UInt32 BluetoothGattFlagWriteWithoutResponse = 0x00000020;
        public const UInt32 BluetoothGattFlagReturnAll = 0x00000040;
        #endregion

        #region Type defines and Things
        /// <summary>
        /// Short and long UUID overlap at offset 0, so only one of them is meaningful at a time.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct UuidValue
        {
            [FieldOffset(0)]
            public UInt16 ShortUuid;

            [FieldOffset(0)]
            public Guid LongUuid;
        }
        
        /// <summary>
        /// Data4 marshals as 8 inline bytes, giving 4 + 2 + 2 + 8 = 16 bytes in all, the size of a
        /// Guid.
        /// </summary>
        public struct GUID
        {
            public int Data1;
            public Int16 Data2;
            public Int16 Data3;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data4;
        }
        #endregion
    }
}
