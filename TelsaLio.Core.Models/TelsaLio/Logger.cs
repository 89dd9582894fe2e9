/*
 * Writes each log message to System.Diagnostics.Trace, with the names of its flags as the
 * category.
 */
using System;

namespace TelsaLio
{
    /// <summary>
    /// Each value is its own bit, so values combine with OR; for example, Failure | Exception is
    /// 0x12 and prints as "Failure, Exception".
    /// </summary>
    [Flags]
    public enum LoggerFlags
    {
        SDK = 0x1,
        Failure = 0x2,
        Information = 0x4,
        Request = 0x8,
        Exception = 0x10,
        Debug = 0x20,
        Device = 0x40,
        InOut = 0x80,
        MSR = 0x100,
        Normal = 0x200,
        RequestResponse = 0x400,
        Security = 0x800,
        Telemetry = 0x1000,
        oDeviceCommand = 0x2000,
        oDeviceRawData = 0x4000,
        oDeviceStreamIO = 0x8000,
    }

    /// <summary>
    /// Writes each message, with its flags, to System.Diagnostics.Trace.
    /// </summary>
    public class Logger
    {
        public static Logger Default = new Logger();

        public void Log(LoggerFlags Flags, string Message)
        {
            // A value with no named bits, such as 0, prints as the number "0".
            System.Diagnostics.Trace.WriteLine(Message, Flags.ToString());
        }
    }
}
