using System;

namespace FENLAFEN
{
    public enum MTConnectionType
    {
        USB,
        DynaProLE,
        EMVT_BLEHID,
        Serial,
    }

    public enum MTConnectionState
    {
        Disconnected,
        Connected,
    }

    public enum MTCardDataState
    {
        CardDataStatusComplete,
    }

    /// <summary>
    /// One reader found on a connection.
    /// </summary>
    public class MTDeviceInformation
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Id { get; set; }
        public int ProductId { get; set; }
    }

    /// <summary>
    /// The card data of one swipe; each member returns hex or ASCII text as the reader sent it.
    /// </summary>
    public interface IMTCardData
    {
        string getTLVPayload();
        string getTrack1();
        string getTrack2();
        string getTrack3();
        string getTrack1Masked();
        string getTrack2Masked();
        string getTrack3Masked();
        string getKSN();
        string getMagnePrintStatus();
        string getMagnePrint();
    }

    internal static class MTDeviceConstants
    {
        internal const ushort PID_EMV_SWIPE = 0x0019;
        internal const ushort PID_EMV = 0x001A;
        internal const ushort PID_TDYNAMO = 0x001C;
        internal const ushort PID_DYNAWAVE = 0x001E;
        internal const ushort PID_ODM_BOOTLOADER = 0x5357;
        // The ids below are not given anywhere in this code: placeholders that no listed id takes.
        internal const ushort PID_SWIPE = 0xFFF1;
        internal const ushort PID_AUDIO = 0xFFF2;
        internal const ushort PID_KDYNAMO = 0xFFF3;
        internal const ushort PID_IDYNAMO6 = 0xFFF4;
    }

    internal class MTDeviceFeatures
    {
        internal bool MSR { get; set; }
        internal bool Contact { get; set; }
        internal bool Contactless { get; set; }
        internal bool BatteryBackedClock { get; set; }
        internal bool MSRPowerSaver { get; set; }
    }

    internal static class MTParser
    {
        internal static string getHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }

    internal class HIDDeviceException : Exception
    {
        internal HIDDeviceException(string message) : base(message) { }

        /// <summary>
        /// The message with the last Win32 error code of the calling thread.
        /// </summary>
        internal static HIDDeviceException GenerateWithWinError(string message)
        {
            return new HIDDeviceException(string.Format("{0} (Win32 error 0x{1:X8})", message, System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
        }
    }

    internal static class MTBLEDeviceConstants
    {
        // GUID_BLUETOOTHLE_DEVICE_INTERFACE, the Windows device interface class of Bluetooth LE devices
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_INTERFACE = new Guid("781aee18-7733-4ce4-add0-91f41c67b592");
        // The characteristic ids are not given anywhere in this code: placeholders that no reader answers to.
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_COMMAND_DATA = new Guid("00000000-0000-0000-0000-000000000001");
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_CARD_DATA = new Guid("00000000-0000-0000-0000-000000000002");
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_NOTIFY_DATA = new Guid("00000000-0000-0000-0000-000000000003");
        internal static readonly Guid UUID_SCRA_BLE_DEVICE_READ_STATUS = new Guid("00000000-0000-0000-0000-000000000004");
    }
}
