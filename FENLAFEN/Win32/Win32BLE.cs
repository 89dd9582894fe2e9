/*
 * Declares P/Invoke signatures for the Windows Bluetooth LE GATT API in bluetoothapis.dll, plus
 * the structs, enums, flags and callback delegate whose memory layouts those calls read and write.
 * Most functions are declared several times, differing only in whether a parameter is a raw IntPtr
 * or a ref to a managed struct. Callers can therefore choose between managed marshalling and
 * handling native memory themselves. Every call takes an open SafeFileHandle and returns a uint
 * status. One helper turns a native characteristic value buffer, a 32-bit size followed by that
 * many bytes, into the managed value struct.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// The class only groups static declarations and holds no state. Every extern reports failure
    /// through its uint status, which is zero on success in the HRESULT convention, rather than by
    /// throwing. SetLastError is kept so Marshal.GetLastWin32Error can be read afterwards.
    /// </summary>
    internal class Win32BLE
    {
        #region Win32

        // Gatt
        #region BluetoothGATTGetServices

        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetServices(
            SafeFileHandle lpDevice,
            ushort nServicesBufferCount,
            IntPtr lpServicesBuffer,
            ref ushort nServicesBufferActual,
            uint nFlags);

        /// <summary>
        /// The services buffer is a managed array here, passed as the array itself and copied back.
        /// The IntPtr overload above is the one where the caller owns the native buffer size, so
        /// nServicesBufferCount must match what that buffer really holds.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetServices(
           SafeFileHandle lpDevice,
           ushort nServicesBufferCount,
           [In, Out] BthLeGattService[] lpServicesBuffer,
           ref ushort nServicesBufferActual,
           uint nFlags);

        #endregion

        #region BluetoothGATTGetCharacteristics

        /// <summary>
        /// Raw-pointer form. oService must point to a native service record, and
        /// lpCharacteristicsBuffer to memory for at least nCharacteristicsBufferCount
        /// characteristic records. nCharacteristicsBufferActual comes back with the record count.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(
            SafeFileHandle lpDevice,
            IntPtr oService,
            ushort nCharacteristicsBufferCount,
            IntPtr lpCharacteristicsBuffer,
            ref ushort nCharacteristicsBufferActual,
            uint nFlags);
        /// <summary>
        /// The service is passed by reference, as the native pointer, so its struct layout must
        /// match the native one byte for byte.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(
            SafeFileHandle lpDevice,
            ref BthLeGattService oService,
            ushort nCharacteristicsBufferCount,
            IntPtr lpCharacteristicsBuffer,
            ref ushort nCharacteristicsBufferActual,
            uint nFlags);
        /// <summary>
        /// The buffer here is a single managed struct passed by reference. Only one record's worth
        /// of memory sits behind it, so the count passed in should be no more than 1.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(
           SafeFileHandle lpDevice,
           ref BthLeGattService oService,
           ushort nCharacteristicsBufferCount,
           ref BthLeGattCharacteristic lpCharacteristicsBuffer,
           ref ushort nCharacteristicsBufferActual,
           uint nFlags);

        #endregion

        #region BluetoothGATTGetDescriptors

        /// <summary>
        /// Raw-pointer form for descriptors, with the same contract as the raw characteristics
        /// call. The caller owns the buffer and its declared element count, and the actual count
        /// comes back through the ref argument.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(
            SafeFileHandle lpDevice,
            IntPtr oCharacteristic,
            ushort nDescriptorsBufferCount,
            IntPtr lpDescriptorsBuffer,
            ref ushort nDescriptorsBufferActual,
            uint nFlags);

        /// <summary>
        /// The characteristic is passed by reference, and must be one returned by
        /// BluetoothGATTGetCharacteristics; its handles identify the attribute on the device.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            ushort nDescriptorsBufferCount,
            IntPtr lpDescriptorsBuffer,
            ref ushort nDescriptorsBufferActual,
            uint nFlags);

        /// <summary>
        /// Receives at most one descriptor, since the buffer is a single struct passed by
        /// reference.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            ushort nDescriptorsBufferCount,
            ref BthLeGattDescriptor lpDescriptorsBuffer,
            ref ushort nDescriptorsBufferActual,
            uint nFlags);

        #endregion

        #region BluetoothGATTGetCharacteristicValue

        /// <summary>
        /// Raw form of a characteristic read. oCharacteristicValue points to a caller buffer of
        /// nCharacteristicValueDataSize bytes, and the required size comes back through the ref
        /// ushort. A buffer read this way can be turned into a managed value with
        /// MarshalIntPtrToCharacteristicValue below.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristicValue(
            SafeFileHandle lpDevice,
            IntPtr oCharacteristic,
            uint nCharacteristicValueDataSize,
            IntPtr oCharacteristicValue,
            ref ushort nCharacteristicValueSizeRequired,
            uint nFlags);
        /// <summary>
        /// Same read, but the characteristic is marshalled from the managed struct while the value
        /// is still a native buffer.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristicValue(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            uint nCharacteristicValueDataSize,
            IntPtr oCharacteristicValue,
            ref ushort nCharacteristicValueSizeRequired,
            uint nFlags);
        /// <summary>
        /// The value lands in the fixed 516-byte struct, a 4-byte DataSize plus 512 inline bytes.
        /// nCharacteristicValueDataSize should therefore not claim more than that struct holds.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristicValue(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            uint nCharacteristicValueDataSize,
            ref BthLeGattCharacteristicValue oCharacteristicValue,
            ref ushort nCharacteristicValueSizeRequired,
            uint nFlags);

        #endregion

        #region BluetoothGATTSetCharacteristicValue

        /// <summary>
        /// Write with the value given as a native buffer laid out as a 32-bit size followed by the
        /// data bytes. nReliableWriteContext and nFlags choose the write mode; the write-only flags
        /// below apply here.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetCharacteristicValue(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            IntPtr                      oCharacteristicValue,
            ulong                       nReliableWriteContext,
            uint                        nFlags);
        /// <summary>
        /// Write from the managed value struct. Its Data array is marshalled inline as a 512-byte
        /// block, and DataSize says how many of those bytes carry the value.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetCharacteristicValue(
            SafeFileHandle lpDevice,
            ref BthLeGattCharacteristic oCharacteristic,
            ref BthLeGattCharacteristicValue oCharacteristicValue,
            ulong nReliableWriteContext,
            uint nFlags);

        #endregion

        #region BluetoothGATTSetDescriptorValue

        /// <summary>
        /// Descriptor write where both the descriptor and its value are native buffers owned by the
        /// caller.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetDescriptorValue(
            SafeFileHandle lpDevice,
            IntPtr oDescriptor,
            IntPtr oDescriptorValue,
            uint nFlags);
        /// <summary>
        /// The descriptor is given as a native pointer, while the value is marshalled from the
        /// explicit-layout BthLeGattDescriptorValue struct.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetDescriptorValue(
            SafeFileHandle lpDevice,
            IntPtr oDescriptor,
            ref BthLeGattDescriptorValue oDescriptorValue,
            uint nFlags);
        /// <summary>
        /// Fully managed form. The descriptor is normally one returned by
        /// BluetoothGATTGetDescriptors, so its handles match the device.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        public static extern uint BluetoothGATTSetDescriptorValue(
            SafeFileHandle lpDevice,
            ref BthLeGattDescriptor oDescriptor,
            ref BthLeGattDescriptorValue oDescriptorValue,
            uint nFlags);

        #endregion

        #region BluetoothGATTRegisterEvent

        /// <summary>
        /// Raw registration, where lpCallback is a function pointer the caller already holds. The
        /// handle written to lpEventHandle is the one BluetoothGATTUnregisterEvent later takes.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        public static extern uint BluetoothGATTRegisterEvent(
                SafeFileHandle lpService,
                BthLeGattEventType nEventType,
                IntPtr lpEventParameterIn,
                IntPtr lpCallback,
                IntPtr lpCallbackContext,
            ref IntPtr lpEventHandle,
                uint nFlags);
        /// <summary>
        /// The delegate is turned into a native function pointer, so the caller must keep the
        /// delegate object referenced until the event is unregistered. Otherwise the garbage
        /// collector may collect it while native code still calls it.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTRegisterEvent(
            SafeFileHandle                              lpService,
            BthLeGattEventType nEventType,
            IntPtr                                      lpEventParameterIn,
            [MarshalAs(UnmanagedType.FunctionPtr)] BthLeGattEventCallback lpCallback,
            IntPtr                      lpCallbackContext,
            ref IntPtr                                  lpEventHandle,
            uint                                        nFlags);
        /// <summary>
        /// Registration with the value-changed parameters marshalled from the managed struct, which
        /// names the characteristic to watch.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTRegisterEvent(
            SafeFileHandle                                          lpService,
            BthLeGattEventType                          nEventType,
            ref BluetoothGattValueChangedEventRegistration          oEventParameterIn,
            [MarshalAs(UnmanagedType.FunctionPtr)]BthLeGattEventCallback lpCallback,
            IntPtr                                                  lpCallbackContext,
            ref IntPtr                                              lpEventHandle,
            uint                                                    nFlags);
        /// <summary>
        /// Same parameters as the previous overload, but with a caller-supplied function pointer
        /// instead of a marshalled delegate.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTRegisterEvent(
            SafeFileHandle lpService,
            BthLeGattEventType nEventType,
            ref BluetoothGattValueChangedEventRegistration oEventParameterIn,
            IntPtr lpCallback,
            IntPtr                      lpCallbackContext,
            ref IntPtr                                              lpEventHandle,
            uint                                                    nFlags);

        #endregion

        /// <summary>
        /// Takes the event handle produced by BluetoothGATTRegisterEvent; after this returns, that
        /// handle should not be used again.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTUnregisterEvent(
            IntPtr lpEventHandle,
            uint nFlags);

        // Gatt

        #endregion

        #region Win32 Structures

        // Gatt

        internal const uint BLUETOOTH_GATT_FLAG_NONE = 0;

        /// <summary>
        /// Bit flags passed as nFlags and combined with OR. For example, ForceReadFromDevice |
        /// ConnectionEncrypted gives 0x4 | 0x1 = 0x5. BLUETOOTH_GATT_FLAG_NONE and
        /// BluetoothGattFlagNone are both 0.
        /// </summary>
        internal const uint 
            BluetoothGattFlagNone = 0,
            BluetoothGattFlagConnectionEncrypted = 0x00000001,     // Only valid on reads
            BluetoothGattFlagConnectionAuthenticated = 0x00000002,     // Only valid on reads
            BluetoothGattFlagForceReadFromDevice = 0x00000004,     // Only valid on reads
            BluetoothGattFlagForceReadFromCache = 0x00000008,     // Only valid on reads
            BluetoothGattFlagSignedWrite = 0x00000010,     // Only valid on writes
            BluetoothGattFlagWriteWithoutResponse = 0x00000020,     // Only valid on writes
            BluetoothGattFlagReturnAll = 0x00000040;      // Only valid on descriptors

        /// <summary>
        /// Natively a USHORT handle after the 20-byte UUID, padded to 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
        internal struct BthLeGattService
        {
            /// <summary>
            /// BthLeUuid is 20 bytes, a 4-byte flag followed by a 16-byte GUID slot, so
            /// AttributeHandle starts at byte 20.
            /// </summary>
            public BthLeUuid ServiceUuid;
            public ushort AttributeHandle;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristic
        {
            /// <summary>
            /// With Pack = 1 the fields follow each other with no padding, so their order must not
            /// change.
            /// </summary>
            public uint ServiceHandle;

            public BthLeUuid CharacteristicUuid;
            public ushort AttributeHandle;

            /// <summary>
            /// Each Is/Has field is one byte used as a boolean, with nonzero meaning true.
            /// </summary>
            public ushort CharacteristicValueHandle;
            public byte IsBroadcastable;
            public byte IsReadable;
            public byte IsWritable;
            public byte IsWritableWithoutResponse;
            public byte IsSignedWritable;
            public byte IsNotifiable;
            public byte IsIndicatable;
            public byte HasExtendedProperties;
        }

        /// <summary>
        /// Two one-byte booleans; as a member of the descriptor value union it fills only the first
        /// 2 of the union's bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicExtendedProperties
        {
            public byte IsReliableWriteEnabled;
            public byte IsAuxiliariesWritable;
        }
        /// <summary>
        /// Packed size is 1 + 1 + 20 + 1 + 20 = 43 bytes. That is the largest union member in
        /// BthLeGattDescriptorValue, and it still fits inside the 48 bytes reserved at offset 24.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicFormat
        {
            public byte Format;
            public byte Exponent;
            public BthLeUuid Unit;
            public byte Namespace;        // Assigned Number Authority
            public BthLeUuid Description;    // Per the namespace
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicValue
        {
            public uint DataSize;
            /// <summary>
            /// Data is marshalled inline as a 512-byte block right after the 4-byte DataSize;
            /// DataSize records how many leading bytes carry the value.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] Data;
        }

        /// <summary>
        /// Nonzero IsSubscribeToNotification or IsSubscribeToIndication, in a descriptor value of
        /// type ClientCharacteristicConfiguration, asks the device to push value changes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattClientCharacteristicConfiguration
        {
            public byte IsSubscribeToNotification;
            public byte IsSubscribeToIndication;
        }

        /// <summary>
        /// StdCall signature that native code invokes for registered events. For
        /// CharacteristicValueChangedEvent, lpEventOutParameter points at data in the
        /// BluetoothGattValueChangedEvent shape. lpContext is the lpCallbackContext given at
        /// registration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void BthLeGattEventCallback(
            BthLeGattEventType nEventType,
            IntPtr lpEventOutParameter,
            IntPtr lpContext);

        /// <summary>
        /// Passed as a 4-byte enum; only this one event type is declared.
        /// </summary>
        internal enum BthLeGattEventType
        {
            CharacteristicValueChangedEvent = 0
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattServerCharacteristicConfiguration
        {
            public byte IsBroadcast;
        }

        /// <summary>
        /// ShortUuid overlays the first two bytes of the 16-byte LongUuid, so writing one changes
        /// the other.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UuidValue
        {
            [FieldOffset(0)]
            public ushort ShortUuid;
            [FieldOffset(0)]
            public System.Guid LongUuid;
        }
        /// <summary>
        /// A 16-byte mirror of the native GUID layout (4 + 2 + 2 + 8); Data4 must be an 8-byte
        /// array when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct GUID
        {
            public int Data1;
            public short Data2;
            public short Data3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data4;
        }

        /// <summary>
        /// The offsets are hand placed: type at 0, then a UUID at 4, then a per-type union at 24
        /// that is 48 bytes natively, DataSize at 72 and Data at 76. Changing BthLeUuid's size or the union members shifts
        /// these offsets out of step with the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct BthLeGattDescriptorValue
        {
            /// <summary>
            /// The enum takes the 4 bytes before the UUID at offset 4.
            /// </summary>
            [FieldOffset(0)]
            public BthLeGattDescriptorType DescriptorType;
            [FieldOffset(4)]
            public BthLeUuid DescriptorUuid;

            // The data used will be selective as well.  An offset will be
            // needed for each case.
           
            [FieldOffset(24)]
            public BthLeGattCharacteristicExtendedProperties CharacteristicExtendedProperties;
            /// <summary>
            /// These four members share offset 24 like a union. Only the one matching
            /// DescriptorType carries meaning, and writing one overwrites the bytes of the others.
            /// </summary>
            [FieldOffset(24)]
            public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;
            [FieldOffset(24)]
            public BthLeGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;
            [FieldOffset(24)]
            public BthLeGattCharacteristicFormat CharacteristicFormat;

            /// <summary>
            /// DataSize and Data carry a raw byte payload by pointer. The memory Data points to
            /// must stay allocated until the call using this struct returns.
            /// </summary>
            [FieldOffset(72)]
            public uint DataSize;
            [FieldOffset(76)]
            public IntPtr Data;
        }

        /// <summary>
        /// Numbered from 0 in declaration order, so the order has to match the native enum;
        /// inserting a member would shift every later value.
        /// </summary>
        internal enum BthLeGattDescriptorType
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
        /// Packed layout: 2 + 2 + 4-byte enum + 20-byte UUID + 2 = 30 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattDescriptor
        {
            public ushort ServiceHandle;
            public ushort CharacteristicHandle;
            public BthLeGattDescriptorType DescriptorType;
            public BthLeUuid DescriptorUuid;
            public ushort AttributeHandle;
        }

        /// <summary>
        /// Without a StructLayout attribute the struct is still sequential but uses default
        /// alignment. Padding therefore follows the 2-byte handle before the pointer-sized fields.
        /// </summary>
        internal struct BluetoothGattValueChangedEvent
        {
            public ushort ChangedAttributeHandle;
            public IntPtr CharacteristicValueDataSize;
            /// <summary>
            /// Points at a native value buffer in the count-then-bytes layout that
            /// MarshalIntPtrToCharacteristicValue reads.
            /// </summary>
            public IntPtr CharacteristicValue;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BluetoothGattValueChangedEventRegistration
        {
            public uint NumCharacteristics;
            /// <summary>
            /// Only one characteristic is inlined, so NumCharacteristics should be 1 when this
            /// struct is passed by reference.
            /// </summary>
            public BthLeGattCharacteristic Characteristics;
        }

        // Support classes

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        internal struct BthLeUuid
        {
            /// <summary>
            /// A bool field marshals by default as a 4-byte Win32 BOOL, which is why the union
            /// starts at offset 4.
            /// </summary>
            [FieldOffset(0)]
            public bool IsShortUuid;

            [FieldOffset(4)]
            public ushort ShortUuid;

            /// <summary>
            /// Overlaps ShortUuid, so a short UUID lives in the first two bytes of this 16-byte
            /// slot; the struct totals 20 bytes.
            /// </summary>
            [FieldOffset(4)]
            public Guid LongUuid;
        }

        #endregion

        #region Custom Marshal Methods

        /// <summary>
        /// Reads a native characteristic value laid out as a 32-bit byte count followed by the
        /// bytes. It copies the value into a managed struct whose Data array is sized to exactly
        /// that count, not to 512.
        /// </summary>
        internal static BthLeGattCharacteristicValue MarshalIntPtrToCharacteristicValue(IntPtr lpCharacteristicValue)
        {
            BthLeGattCharacteristicValue oCharacteristicValue = new BthLeGattCharacteristicValue();
            oCharacteristicValue.DataSize = 0;

            // A null pointer yields a value with DataSize 0 and Data left null.
            if (lpCharacteristicValue != IntPtr.Zero)
            {
                try
                {
                    // First pull a uint from the beginning for the DataSize
                    Int32 nSizeCounter = Marshal.ReadInt32(lpCharacteristicValue);
                    // The count is read as signed. A value with the top bit set becomes a negative
                    // nSizeCounter, and allocating the array below with it throws.
                    oCharacteristicValue.DataSize = (uint)nSizeCounter;

                    // A zero count skips the copy, so Data stays null rather than becoming an
                    // empty array.
                    if (oCharacteristicValue.DataSize != 0)
                    {
                        // Then pull the rest of the buffer in
                        IntPtr lpDataBuffer = lpCharacteristicValue + Marshal.SizeOf(typeof(UInt32));

                        oCharacteristicValue.Data = new byte[nSizeCounter];

                        // Copies DataSize bytes starting 4 bytes past the pointer. For a buffer
                        // starting with count 3, the bytes at offsets 4, 5 and 6 land in
                        // Data[0..2], so the native buffer must really hold that many bytes.
                        Marshal.Copy(lpDataBuffer, oCharacteristicValue.Data, 0, (int)oCharacteristicValue.DataSize);
                    }
                }
                finally
                {
                }
            }

            // The caller keeps ownership of the native buffer, which this method neither frees nor
            // holds on to.
            return oCharacteristicValue;
        }

        #endregion
    }
}
