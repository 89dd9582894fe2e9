/*
 * Carries device event information as an IData whose type is always "DeviceInformation", with a
 * settable Value, a TLV flag and attached data text. The string constants name device events such
 * as card presence and removal, swipes, barcode captures, touches, button presses and device
 * resets.
 */
using System;
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public class DeviceInfoData : IData
    {

        #region Basic data

        public const string DEVICE_RESET = "device_reset";
        public const string DEVICE_WILL_RESET = "device_will_reset";

        public const string CONTACTLESS_PRESENTED = "contactless_presented";
        public const string CONTACTLESS_REMOVED = "contactless_removed";
        public const string ICC_PRESENTED = "contact_presented";
        public const string ICC_REMOVED = "contact_removed";
        public const string MSR_SWIPED = "msr_swiped";
        public const string BARCODE_CAPTURED = "barcode_captured";
        public const string SCREEN_TOUCHED = "touch_presented";
        public const string SCREEN_REMOVED = "touch_removed";
        public const string BUTTON_PRESSED = "button_pressed";
        public const string BUTTON_RELEASED = "button_released";
        public const string UNKNOWN_DATA = "unknown";
        #endregion

        public string Type => "DeviceInformation";

        public string Value { get; set; }

        public bool IsTLV { get; set; }

        public string AttachedData { get; set; }


        #region Parser
        /// <summary>
        /// Calling this on a plain DeviceInfoData throws NotImplementedException; it is virtual so
        /// a derived type can supply the parsing.
        /// </summary>
        public virtual List<TLV> GetTLVs(object IDecryptor = null)
        {
            throw new NotImplementedException();
        }

        public DeviceInfoData()
        {

        }
        #endregion
    }
}
