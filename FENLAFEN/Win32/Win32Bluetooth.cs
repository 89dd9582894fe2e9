/*
 * Declares the classic Bluetooth device search calls exported from irprops.cpl and the structs
 * they fill, plus copies of GATT flag values and enums also found in Win32BLE. A search calls
 * BluetoothFindFirstDevice with initialized parameter and result structs. It then calls
 * BluetoothFindNextDevice on the returned handle until that returns false, and finishes with
 * BluetoothFindDeviceClose on the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    internal class Win32Bluetooth
    {

        #region struct SYSTEMTIME

        /// <summary>
        /// Eight 16-bit fields in native SYSTEMTIME order, each marshalled as an unsigned 16-bit
        /// value.
        /// </summary>
        internal struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;

            [MarshalAs(UnmanagedType.U2)]
            public short Month;

            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;

            [MarshalAs(UnmanagedType.U2)]
            public short Day;

            [MarshalAs(UnmanagedType.U2)]
            public short Hour;

            [MarshalAs(UnmanagedType.U2)]
            public short Minute;

            [MarshalAs(UnmanagedType.U2)]
            public short Second;

            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;

            /// <summary>
            /// Converts to UTC first, so for a local zone two hours ahead of UTC an hour of 14 is
            /// stored as 12. DayOfWeek is a cast of the enum, which counts Sunday as 0.
            /// </summary>
            public SYSTEMTIME(System.DateTime dt)
            {
                dt = dt.ToUniversalTime();  // SetSystemTime expects the SYSTEMTIME in UTC
                Year = (short)dt.Year;
                Month = (short)dt.Month;
                DayOfWeek = (short)dt.DayOfWeek;
                Day = (short)dt.Day;
                Hour = (short)dt.Hour;
                Minute = (short)dt.Minute;
                Second = (short)dt.Second;
                Milliseconds = (short)dt.Millisecond;
            }
        }

        #endregion

        #region struct BluetoothDeviceInfo

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct BluetoothDeviceInfo
        {
            /// <summary>
            /// Must equal this struct's marshalled size before the struct is passed to the find
            /// calls; Initialize sets it.
            /// </summary>
            public UInt32 dwSize;
            public UInt64 Address;
            public UInt32 ulClassofDevice;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fConnected;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fRemembered;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            /// <summary>
            /// Stored inline as 248 UTF-16 characters because of CharSet.Unicode.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;

            /// <summary>
            /// Call before the first native call. The size set is the marshalled size including the
            /// inline name.
            /// </summary>
            public void Initialize()
            {
                this.dwSize = (UInt32)Marshal.SizeOf(typeof(Win32Bluetooth.BluetoothDeviceInfo));
            }
        }

        #endregion

        #region struct BluetoothDeviceSearchParams

        /// <summary>
        /// Sequential by default without a StructLayout attribute. Each bool marshals as a 4-byte
        /// BOOL, and padding follows the byte before the pointer-sized hRadio.
        /// </summary>
        internal struct BluetoothDeviceSearchParams
        {
            internal UInt32 dwSize;
            internal bool fReturnAuthenticated;
            internal bool fReturnRemembered;
            internal bool fReturnUnknown;
            internal bool fReturnConnected;
            internal bool fIssueInquiry;
            internal byte cTimeoutMultiplier;
            internal IntPtr hRadio;

            /// <summary>
            /// Must run before BluetoothFindFirstDevice so dwSize matches the marshalled layout.
            /// </summary>
            internal void Initialize()
            {
                this.dwSize = (uint)Marshal.SizeOf(typeof(Win32Bluetooth.BluetoothDeviceSearchParams));
            }
        }

        #endregion

        /// <summary>
        /// Takes the handle from BluetoothFindFirstDevice once the search loop ends.
        /// </summary>
        [DllImport("irprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        /// <summary>
        /// Returns a search handle, or IntPtr.Zero when nothing is found or the call fails, and
        /// fills deviceInfo with the first match.
        /// </summary>
        [DllImport("irprops.cpl", SetLastError = true)]
        internal static extern IntPtr BluetoothFindFirstDevice(ref BluetoothDeviceSearchParams searchParams, ref BluetoothDeviceInfo deviceInfo);

        /// <summary>
        /// Reuses the same info struct for each further match, so its dwSize has to stay set.
        /// </summary>
        [DllImport("Irprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BluetoothDeviceInfo pbtdi);

        #region Win32 Structures

        // Gatt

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
        /// A separate type from the same-named enum in Win32BLE with the same numeric values, so
        /// moving a value between them needs a cast.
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



        internal enum BthLeGattEventType
        {
            CharacteristicValueChangedEvent = 0
        }


        #endregion
    }
}
