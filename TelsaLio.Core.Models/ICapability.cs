/*
 * Names the device features a capability check can report, and the interface for querying them.
 * Capabilities maps names to values of any type, and Get fetches one value by name.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public enum DeviceInfoCapabilities
    {
        IsMSR,
        IsContact,
        IsContactless,
        IsPINEntry,
        IsSRED,
        IsSignatureCapture,
        IsManuelEntry,
        IsUserEntry,
        IsStringDisplay,
        IsBitmapDisplay,
        IsVideoDisplay,
        IsBluetooth,
        IsBluetoothLE,
        IsWireless,
        IsEthernet,
        IsBetteryBackedClock,
        IsBatteryLevelEnabled,
        IsMSRPowerSaver

    }

    public interface ICapability
    {
        Dictionary<string, object> Capabilities { get; }
        object Get(string Capability);
    }
}
