namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Common outcome of device operations; ResultCode holds one of the ResultCode constants, and
    /// Message carries the device or error text when the operation fails.
    /// </summary>
    public interface IResult
    {
        int ResultCode { get;  }
        string Message { get; }
        uint SubErrorCode { get; }
        object AttachedObject { get; }

        /// <summary>
        /// Firmware update callers treat true as success and read Message otherwise.
        /// </summary>
        bool IsSuccess();
    }

    /// <summary>
    /// Result codes are plain ints rather than an enum, so values outside this set can still appear
    /// in ResultCode.
    /// </summary>
    public static class ResultCode
    { 
        /// <summary>
        /// Unknown
        /// </summary>
        public const int Unknown = -1;
        /// <summary>
        /// Success
        /// </summary>
        public const int Success = 0;
        /// <summary>
        /// Invalid Parameter
        /// </summary>
        public const int InvalidParameter = 1;
        /// <summary>
        /// Invalid File
        /// </summary>
        public const int InvalidFile = 2;
        /// <summary>
        /// Device Timeout
        /// </summary>
        public const int DeviceTimeout = 3;
        /// <summary>
        /// Operation or Command Failed
        /// </summary>
        public const int Failed = 4;
        /// <summary>
        /// Device not Opened
        /// </summary>
        public const int DeviceNotOpened = 5;
        /// <summary>
        /// Format Error
        /// </summary>
        public const int FormatError = 6;
        /// <summary>
        /// Invalid Operation or Command
        /// </summary>
        public const int InvalidOperation = 7;
        /// <summary>
        /// Device Busy
        /// </summary>
        public const int DeviceBusy = 8;
        /// <summary>
        /// Not Supported
        /// </summary>
        public const int NotSupport = 9;

        /// <summary>
        /// User Cancelled
        /// </summary>
        public const int UserCancelled = 10;

        /// <summary>
        /// Host Cancelled
        /// </summary>
        public const int HostCancelled = 11;

        /// <summary>
        /// Data Communication Error
        /// </summary>
        public const int DataCommunicationError = 12;

    }
}
