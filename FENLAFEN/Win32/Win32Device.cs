/*
 * Declares the Windows set-up API and CreateFile entry points and the structures they fill. The
 * helper class wraps the two-call and fixed-buffer reads of device paths and properties into
 * string or integer results. The set-up API works in order: SetupDiGetClassDevs returns a device
 * information set, SetupDiEnumDeviceInfo or SetupDiEnumDeviceInterfaces walks it by index from 0,
 * the helpers read paths and properties, and SetupDiDestroyDeviceInfoList frees the set. Handles
 * from CreateFile come back as SafeFileHandle and close when it is disposed.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Declarations for the Windows device set-up (setupapi.dll) and file (kernel32.dll) functions
    /// that the HID and BLE transports open their devices with.
    /// </summary>
    internal class Win32Device
    {
        /// <summary>
        /// These are flags for SetupDiGetClassDevs. The first limits the list to devices now
        /// present. The second makes the GUID a device interface class instead of a setup class.
        /// Together they give 0x12.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x02;
        internal const uint DIGCF_DEVICEINTERFACE = 0x10;
        /// <summary>
        /// These share modes let other handles read from and write to the same device while this
        /// one is open.
        /// </summary>
        internal const uint FILE_SHARE_READ = 1;
        internal const uint FILE_SHARE_WRITE = 2;
        /// <summary>
        /// OPEN_EXISTING fails when the device path is absent instead of creating a file.
        /// </summary>
        internal const uint OPEN_EXISTING = 3;
        /// <summary>
        /// A handle opened with this flag needs an OVERLAPPED structure in each read and write call
        /// made on it.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// These values choose which registry property SetupDiGetDeviceRegistryProperty reads; the
        /// hardware IDs come as a REG_MULTI_SZ list.
        /// </summary>
        internal const uint SPDRP_HARDWAREID = 0x01;
        internal const uint SPDRP_FRIENDLYNAME = 0x0C;

        internal enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        /// <summary>
        /// Flags lets Read | Write be combined, and the bits are the same as FILE_SHARE_READ and
        /// FILE_SHARE_WRITE.
        /// </summary>
        [Flags]
        internal enum EFileShare : uint
        {
            Read = 1,
            Write = 2,
        }

        internal enum ECreationDisposition : uint
        {
            OpenExisting = 3,
        }

        /// <summary>
        /// This is SP_DEVINFO_DATA. Size must be set to Marshal.SizeOf of this struct before any
        /// call, or the API rejects it. That size is 32 bytes on 64-bit and 28 on 32-bit, because
        /// the IntPtr is aligned.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DevInfoData
        {
            public uint Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// This is SP_DEVICE_INTERFACE_DATA, and it follows the same Size rule: 32 bytes on 64-bit
        /// and 28 on 32-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// This is DEVPROPKEY: a property-set GUID plus a property ID within that set, passed by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DevPropKey
        {
            public Guid fmtid;
            public uint pid;

            public DevPropKey(Guid fmtid, uint pid)
            {
                this.fmtid = fmtid;
                this.pid = pid;
            }
        }

        // DEVPKEY_Device_DevNodeStatus and DEVPKEY_Device_Parent
        internal static readonly DevPropKey DEVPKEY_Device_Node_Status = new DevPropKey(new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), 2);
        internal static readonly DevPropKey DEVPKEY_Device_Parent_InstanceId = new DevPropKey(new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), 8);

        /// <summary>
        /// On failure the returned handle reports IsInvalid, and Marshal.GetLastWin32Error gives
        /// the reason because SetLastError is set.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// On failure this returns INVALID_HANDLE_VALUE (-1), not zero, and the list must be freed
        /// with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        /// <summary>
        /// This is the same call bound directly to the Unicode entry point.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetupDiGetClassDevsW(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        /// <summary>
        /// It returns false with ERROR_NO_MORE_ITEMS once MemberIndex passes the last element, and
        /// that ends an enumeration loop that starts at 0.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref DevInfoData DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, ref DevInfoData DeviceInfoData,
            ref Guid InterfaceClassGuid, uint MemberIndex, ref DeviceInterfaceData DeviceInterfaceData);

        /// <summary>
        /// No device information element: a null pointer, given as 0.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, uint DeviceInfoData,
            ref Guid InterfaceClassGuid, uint MemberIndex, ref DeviceInterfaceData DeviceInterfaceData);

        /// <summary>
        /// The ANSI form writes a NUL-terminated byte string into unmanaged memory that the caller
        /// provides. If the buffer is too small, the call fails and RequiredSize reports the size
        /// needed.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "SetupDiGetDeviceInstanceIdA")]
        internal static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref DevInfoData DeviceInfoData,
            IntPtr DeviceInstanceId, uint DeviceInstanceIdSize, ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// This is called twice: first with a null buffer to learn RequiredSize, then with a buffer
        /// whose first four bytes hold cbSize.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInterfaceDetailW")]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref DevInfoData DeviceInfoData, uint Property,
            out uint PropertyRegDataType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

        /// <summary>
        /// Flags must be 0.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDevicePropertyW")]
        internal static extern bool SetupDiGetDeviceProperty(IntPtr DeviceInfoSet, ref DevInfoData DeviceInfoData, ref DevPropKey PropertyKey,
            out uint PropertyType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize, uint Flags);
    }

    /// <summary>
    /// Reads device paths and properties through the set-up API; a failed read gives "" or 0.
    /// </summary>
    internal static class Win32DeviceHelper
    {
        /// <summary>
        /// The first call is expected to fail but still reports the size needed; a size of zero
        /// means the interface could not be queried.
        /// </summary>
        internal static string GetDevicePath(IntPtr hDevInfo, ref Win32Device.DeviceInterfaceData interfaceData)
        {
            uint size = 0;
            Win32Device.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref interfaceData, IntPtr.Zero, 0, ref size, IntPtr.Zero);
            if (size == 0)
                return "";
            // Unmanaged memory is used because the API writes the structure in place, and the
            // finally block frees it on every return path.
            IntPtr detail = Marshal.AllocHGlobal((int)size);
            try
            {
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit, 6 on 32-bit
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (!Win32Device.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref interfaceData, detail, size, ref size, IntPtr.Zero))
                    return "";
                // DevicePath starts right after the 4-byte cbSize field, as a NUL-terminated
                // UTF-16 string.
                return Marshal.PtrToStringUni(detail + 4) ?? "";
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
            }
        }

        internal static string GetDeviceRegistryProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, uint property)
        {
            // A 1024-byte buffer holds up to 511 UTF-16 characters plus a terminator; a longer
            // property makes the call fail and yields "".
            byte[] buffer = new byte[1024];
            uint type, size;
            if (!Win32Device.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, property, out type, buffer, (uint)buffer.Length, out size))
                return "";
            // size is the number of bytes written, including the terminating NULs that TrimEnd
            // removes; a multi-string keeps the NULs between its entries.
            return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
        }

        internal static string GetDeviceProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey key)
        {
            byte[] buffer = new byte[1024];
            uint type, size;
            if (!Win32Device.SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref key, out type, buffer, (uint)buffer.Length, out size, 0))
                return "";
            return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
        }

        internal static uint GetDevicePropertyInt(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey key)
        {
            byte[] buffer = new byte[4];
            uint type, size;
            if (!Win32Device.SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref key, out type, buffer, (uint)buffer.Length, out size, 0))
                return 0;
            // The 4 bytes are read as a little-endian uint, so a failed read and a value with no
            // bits set both give 0.
            return BitConverter.ToUInt32(buffer, 0);
        }
    }
}
