/*
 * Reads and sets the device clock as a seven-byte record: month, day, hour, minute, second, a zero
 * byte, and years since 2008. The set command carries a MAC from the HSM when one is given.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Threading.Tasks;
using static TelsaLio.utils;

namespace TelsaLio.Core.Models.V5
{
    internal class V5DateTimeConfigurationItem : DateTimeConfigurationItem
    {
        private V5Device Device;

        public V5DateTimeConfigurationItem(V5Device Device)
            : base("Date and Time")
        {
            this.Device = Device;
        }

        public async override Task<DateTime> GetDateTime()
        {
            var result = await Device.SendExtCommand("030D0000");
            // A failed read throws ResultException rather than returning a value.
            if (result.IsSuccess())
                return FromBytes(HexStringToByteArray(result.AttachedObject as string));
            throw new ResultException(result);
        }

        public async override Task<bool> SetDateTime(DateTime dateTime, object HSM)
        {
            var sn = await Device.SendCommand("0003");
            // The reply to 0003 is padded to 32 hex characters. Command then totals 2 + 32 + 14 =
            // 48 hex characters, and with 8 for the MAC that makes 28 bytes, the 0x1C length
            // below. A longer reply breaks that match.
            sn = sn.PadRight(32, '0');

            var Command = $"00{sn}{ByteArrayToHexString(FromDateTime(dateTime))}";

            // Without an HSM, eight zero characters are sent in the MAC position.
            string MAC = "00000000";

            if (HSM != null)
            {
                MAC = await Device.CBCMAC(Command, HSM);
            }

            var result = await Device.SendExtCommand($"030C001C{Command}{MAC}");

            return result.IsSuccess();
        }

        protected DateTime FromBytes(byte[] Data)
        {
            // Byte 5 is ignored, and a reply shorter than 7 bytes throws. For example, a year byte
            // of 0x10 adds 16 to 2008.
            return new DateTime(2008 + Data[6],
                Data[0],
                Data[1],
                Data[2],
                Data[3],
                Data[4]);
        }

        protected byte[] FromDateTime(DateTime dateTime)
        {
            // The year byte covers 2008 to 2263; any other year wraps in the byte cast.
            return new byte[]{ (byte)dateTime.Month,
                (byte)dateTime.Day,
                (byte)dateTime.Hour,
                (byte)dateTime.Minute,
                (byte)dateTime.Second,
                0x00,
                (byte)(dateTime.Year - 2008)};
        }
    }
}
