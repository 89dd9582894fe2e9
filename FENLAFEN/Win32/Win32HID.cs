/*
 * Declares the hid.dll calls used to find HID devices and to read their report sizes, feature
 * reports and serial numbers, plus the HIDP_CAPS layout. HidD_GetHidGuid supplies the interface
 * class to enumerate. After a device is opened, HidD_GetPreparsedData gives a buffer that
 * HidP_GetCaps reads and that HidD_FreePreparsedData must then release.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Declarations for the Windows HID functions in hid.dll.
    /// </summary>
    internal class Win32HID
    {
        /// <summary>
        /// This access mask asks for whatever rights the caller is allowed to have.
        /// </summary>
        internal const uint MAXIMUM_ALLOWED = 0x02000000;

        [DllImport("hid.dll")]
        internal static extern void HidD_GetHidGuid(out Guid HidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(SafeFileHandle HidDeviceObject, out IntPtr PreparsedData);

        /// <summary>
        /// The result is an NTSTATUS, which is HIDP_STATUS_SUCCESS (0x00110000) on success, not a
        /// bool.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr PreparsedData, out HidCaps Capabilities);

        [DllImport("hid.dll", SetLastError = true, EntryPoint = "HidD_FreePreparsedData")]
        private static extern bool FreePreparsedData(IntPtr PreparsedData);

        /// <summary>
        /// The caller's pointer is cleared after the free, so any later use sees zero instead of a
        /// released buffer.
        /// </summary>
        internal static bool HidD_FreePreparsedData(ref IntPtr PreparsedData)
        {
            bool ret = FreePreparsedData(PreparsedData);
            PreparsedData = IntPtr.Zero;
            return ret;
        }

        /// <summary>
        /// The first byte of the buffer is the report ID, and the length matches
        /// FeatureReportByteLength from HidCaps.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

        /// <summary>
        /// This writes a UTF-16 string into the buffer, and BufferLength counts bytes.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetSerialNumberString(SafeFileHandle HidDeviceObject, byte[] Buffer, int BufferLength);
    }

    /// <summary>
    /// HIDP_CAPS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HidCaps
    {
        public ushort Usage;
        public ushort UsagePage;
        /// <summary>
        /// These report lengths include the leading report-ID byte.
        /// </summary>
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        /// <summary>
        /// The 17 reserved ushorts keep the counts that follow at the offsets Windows writes them
        /// to.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }
}
