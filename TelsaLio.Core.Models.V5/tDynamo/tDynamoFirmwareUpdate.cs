/*
 * Updates tDynamo firmware for two targets: "HEAD" goes to the V5 base updater, and "ODM" runs a
 * local download. The ODM path appends a CBC-MAC of the image's CRC-32 to the hex image and puts
 * the device into boot loader mode unless its product ID is "5357". It then sends the create,
 * write, close, verify and flash commands in that order through a wrapper that throws on any
 * nonzero result code. Once the device is open, the ODM path closes it before returning, whether
 * its steps succeed or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.tDynamo
{
    public class Crc32
    {
        const UInt32 s_generator = 0xEDB88320;

        readonly UInt32[] m_checksumTable;

        public Crc32()
        {
            // Builds the 256-entry lookup table by shifting each byte value right eight times,
            // XORing in the generator whenever the low bit was set.
            m_checksumTable = Enumerable.Range(0, 0x100).Select(i =>
            {
                var tableEntry = (UInt32)i;
                for (var j = 0; j < 8; ++j)
                {
                    tableEntry = ((tableEntry & 1) != 0)
                        ? s_generator ^ (tableEntry >> 1)
                        : (tableEntry >> 1);
                }
                return tableEntry;
            }).ToArray();
        }

        public UInt32 Get<T>(IEnumerable<T> byteStream) 
        {
            try
            {
                // The register starts at 0xFFFFFFFF and is inverted at the end, so an empty stream
                // gives 0. Each element goes through Convert.ToByte, so a value outside 0 to 255
                // raises OverflowException, which is rethrown wrapped.
                return ~byteStream.Aggregate(
                    0xFFFFFFFF,
                    (checksumRegister, currentByte) =>
                        (m_checksumTable[(checksumRegister & 0xFF) ^ System.Convert.ToByte(currentByte)] ^ (checksumRegister >> 8)));
            }
            catch (FormatException e)
            {
                throw new Exception("Could not read the stream out as bytes.", e);
            }
            catch (InvalidCastException e)
            {
                throw new Exception("Could not read the stream out as bytes.", e);
            }
            catch (OverflowException e)
            {
                throw new Exception("Could not read the stream out as bytes.", e);
            }
        }
    }
    internal class tDynamoFirmwareUpdate : V5FirmwareUpdate
    {
        const string START_BOOT_LOADER = "68";
        const string FW_CREATE = "60";
        const string FW_WRITE = "61";
        const string FW_CLOSE = "62";
        const string FW_VERIFY = "66";
        const string FW_WRITE_FLASH = "67";
        const string FW_ERASE_FLAG = "71";

        private V5Device CurrentDevice;
        public tDynamoFirmwareUpdate(V5Device Device) : base(Device)
        {
            // With no device a new V5Device is created, and Update opens it itself when it is not
            // yet open.
            if (Device == null)
                CurrentDevice = new V5Device();
            else
                CurrentDevice = Device;
        }

        protected async Task SendCommand(string Command)
        {
            await CurrentDevice.SendCommand(Command);
            int result = CurrentDevice.GetResultCode();
            if (result != 0)
            {
                // The code is shown in hex, so result 0x1A gives "Command error -> rc 1A".
                throw new Exception(string.Format("Command error -> rc {0:X}", result));
            }

        }

        public override string[] GetTargets()
        {
            return new string[] { "HEAD", "ODM" };
        }
        public override async Task<IResult> Update(byte[] Data, object HSM, string Target = "", int Option = 0)
        {
            // "HEAD" is matched ignoring case. Any target that is not exactly "ODM" is rejected as
            // an invalid parameter.
            if (string.Compare(Target, "HEAD", true) == 0)
            {
                return await base.Update(Data, HSM, Target, Option);
            }
            else if (string.Compare(Target, "ODM") != 0) // "ODM"
            {
                return new BasicResult(ResultCode.InvalidParameter,"Invalid Target " + Target + " for tDynamo");
            }
            bool Result = true;
            try
            {
                if (!CurrentDevice.Opened)
                {
                    IResult r = await CurrentDevice.Open(Device.CurrentConnectionType, "");
                    Result = r.IsSuccess();
                    if (!Result) return r;
                    Update(0, "Open Device.");
                }

                Crc32 CRC32 = new Crc32();
                // The CRC covers the raw image bytes. Its eight-digit hex form (0x1A2B becomes
                // "00001A2B") is MACed with HSM, and the MAC is appended to the hex image so it is
                // downloaded along with it.
                uint crc32 = CRC32.Get(Data);
                string Hex = Data.ByteArrayToHexString();

                string dm = await Device.CBCMAC(crc32.ToString("X8"), HSM);
                Hex += dm;

                // Product ID "5357" skips the boot loader switch. Otherwise the device is closed,
                // given eight seconds, reopened and given two more seconds before downloading.
                if (Result && CurrentDevice.ProductID != "5357")
                {
                    await SendCommand(START_BOOT_LOADER);
                    Update(1, "Enter boot loader mode.");
                    await CurrentDevice.Close();
                    Update(2, "Wait for device ready.");
                    await Task.Delay(8000);
                    Update(3, "Device is ready for downloading.");
                    var openResult = await CurrentDevice.Open(CurrentDevice.CurrentConnectionType, "");
                    Result = openResult.ResultCode == ResultCode.Success;
                    await Task.Delay(2000);
                }
                if (Result)
                {
                    await SendCommand(FW_CREATE);
                    Update(5, "prepare downloading.");
                }

                if (Result)
                {
                    List<string> Chunks = new List<string>();
                    int currentPos = 0;
                    int len = Hex.Length;
                    // The image is sent 116 hex characters (58 bytes) per write, so 300 characters
                    // become chunks of 116, 116 and 68.
                    int chunkSize = 116;
                    while (len > 0)
                    {
                        Chunks.Add(Hex.Substring(currentPos, len > chunkSize ? chunkSize : len));
                        currentPos += chunkSize;
                        len -= chunkSize;
                    }

                    Update(10, "start downloading.");

                    // Progress for chunk i is 10 + i*80/count, so 800 chunks report every tenth
                    // chunk, with values running from 10 to just under 90.
                    for (int i = 0; i < Chunks.Count; i++)
                    {
                        string chunk = Chunks[i];
                        // Each write goes through SendCommand, so a nonzero result code ends the
                        // download in the catch below.
                        await SendCommand(FW_WRITE + chunk);
                        // Progress is reported about 80 times, and after every chunk when there are
                        // fewer than 80.
                        if ((i + 1) % Math.Max(1, Chunks.Count / 80) == 0)
                            Update((float)(10 + (i * 80.0 / Chunks.Count)), "Downloading");
                    }
                }
                if (Result)
                {
                    Update(91, "Downloading is completed.");
                    await SendCommand(FW_CLOSE);
                }

                if (Result)
                {
                    Update(91, "Verify image.");
                    await SendCommand(FW_VERIFY);
                }
                if (Result)
                {
                    Update(95, "Write to flash.");
                    await SendCommand(FW_WRITE_FLASH);
                }
                // The device is closed after the last step even if Result is false, and by the
                // catches below when a step throws.
                await CurrentDevice.Close();
                Update(100, "Completed!");
                // Result turns false only when reopening after the boot loader switch fails. A
                // failing command throws and ends in the catches instead.
                return Result ? BasicResult.Success : BasicResult.Failed;
            }
            catch (ResultException rex)
            {
                await CurrentDevice.Close();
                // A ResultException returns its own result. Any other exception becomes a failed
                // BasicResult built from it.
                return rex.Result;
            }
            catch (Exception ex)
            {
                await CurrentDevice.Close();
                return new BasicResult(ex);
            }
        }
    }
}
