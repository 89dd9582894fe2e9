/*
 * Writes new firmware to a V5 reader. Update parses the file with IntelHex, groups the blocks with
 * Block.ToPages at size 32 and builds one 94 write command per page. It then opens the device if
 * needed, switches it to boot loader mode through the BootLoaderMode configuration item and
 * confirms the switch by reading it back. Finally it sends 935A, the page commands, 955A and 96.
 * Each stage runs only if every earlier one succeeded, and ProgressUpdated reports 0 to 100
 * percent along the way.
 */
using IntelHex;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5FirmwareUpdate : IFirmwareUpdate
    {
        /// <summary>
        /// Created here when none is passed, and closed at the end of Update.
        /// </summary>
        protected V5Device Device;
        public bool CanCancel { get { return false; } }

        public event EventHandler<FirmwareUpdateEventArgs> ProgressUpdated;

        public V5FirmwareUpdate(V5Device Device = null)
        {
            if (Device == null)
                this.Device = new V5Device();
            else
                this.Device = Device;
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Raises ProgressUpdated with the percent and status text; does nothing without
        /// subscribers.
        /// </summary>
        protected void Update(float Percent, string Info)
        {
            FirmwareUpdateEventArgs arg = new FirmwareUpdateEventArgs();
            arg.Progress = Percent;
            arg.Status = Info;
            ProgressUpdated?.Invoke(this, arg);
        }
        /// <summary>
        /// Bit in Update's Option that selects the 5B command form with a trailing CRC.
        /// </summary>
        public const int OPTION_CRC_ENABLED = 1;
        public virtual async Task<IResult> Update(byte[] Data, object HSM, string Target = "", int Option = 0)
        {
            bool Result = true;
            Update(0, "Loading firmware data.");
            List<string> DownloadingCommands = new List<string>();
            try
            {
                Block[] lines = Parser.ParseData(Data);
                Update(2, "Generating firmware loading commands.");
                Block[] merged = Block.ToPages(lines, 32);
                bool NeedCRC = ((Option & OPTION_CRC_ENABLED) == OPTION_CRC_ENABLED);
                
                foreach (var line in merged)
                {
                    // Layout is the opcode, a 4-byte big-endian address, a 32-byte page at offset
                    // 5 and, in CRC mode only, 2 CRC bytes. That gives 39 bytes with CRC and 37
                    // without.
                    byte[] command_code = new byte[NeedCRC ? 39 : 37];
                    // The page's area base is added to its in-area address; area 0x08000000 plus
                    // address 0x100 is written as 08 00 01 00.
                    uint address = line.Area + line.Address;
                    command_code[0] = (NeedCRC ? (byte)0x5B : (byte)0x5A);
                    command_code[1] = (byte)((address & 0xFF000000) >> 24);
                    command_code[2] = (byte)((address & 0x00FF0000) >> 16);
                    command_code[3] = (byte)((address & 0x0000FF00) >> 8);
                    command_code[4] = (byte)((address & 0x000000FF) >> 0);
                    int length = line.Data.Length;
                    Array.Copy(line.Data, 0, command_code, 5, length);
                    if (NeedCRC)
                    {
                        // The CRC covers bytes 1 to 36, the address and page data, and is stored
                        // high byte first at 37 and 38.
                        ushort crc = V5_CRC16(command_code, 1, 36);
                        command_code[NeedCRC ? 37 : 35] = (byte)(crc >> 8);
                        command_code[NeedCRC ? 38 : 36] = (byte)(crc);
                    }
                    DownloadingCommands.Add("94" + utils.ByteArrayToHexString(command_code));
                }
            }
            catch
            {
                // Any error while parsing or building commands surfaces as this one exception,
                // thrown before the device is opened.
                throw new Exception("Loading firmware file failed!");
            }
            if (!Device.Opened)
            {
                // Opened with the device's current connection type; a failed open skips every
                // later step.
                var openResult = await Device.Open(Device.CurrentConnectionType, "");
                Result = (openResult.ResultCode == ResultCode.Success);
                Update(5, "Open Device.");
            }
            Update(6, "Open Device.");
            //Enter IAP
            if (Result)
            {
                // Success needs the item to accept True and then read back as True.
                var bootLoaderItem = ((IDeviceConfiguration)(Device.GetFunctionModel(typeof(IDeviceConfiguration)))).GetConfigurationItem("BootLoaderMode");
                var result = await bootLoaderItem.Set(bool.TrueString, HSM);
                Result = result.IsSuccess();
                Update(8, "Enter boot loader mode.");
                if (Result)
                {
                    result = await bootLoaderItem.Get();
                    Result = result.AttachedObject as string == bool.TrueString;
                }
            }
            //Send write main command.
            if (Result)
            {
                Update(8, "Write main.");
                // Success is read from the device's last result code, as for every later command.
                await Device.SendCommand(new HexData("935A", "HEX"));
                Result = Device.GetResultCode() == 0;
            }
            //Write data.
            if (Result)
            {
                int lastP = 10;
                for (int i = 0; i < DownloadingCommands.Count; ++i)
                {
                    var cmd = DownloadingCommands[i];
                    // Pages are sent synchronously in order, and the first failing page stops the
                    // loop.
                    Device.SendCommandSync(cmd);
                    Result = Device.GetResultCode() == 0;
                    // Write progress spans 10 to 89 percent and is reported only when it passes
                    // the last report by more than one point. With 400 pages, page 10 gives 12 and
                    // raises an event.
                    int P = i * 80 / DownloadingCommands.Count + 10;
                    if (P > lastP + 1)
                    {
                        lastP = P;
                        Update(lastP, "Writing...");
                    }
                    if (!Result)
                    {
                        break;
                    }
                }
            }
            //Close write operation.
            if (Result)
            {
                await Device.SendCommand(new HexData("955A", "HEX"));
                Result = Device.GetResultCode() == 0;
                Update(95, "Finish main");
            }
            //Exit iAp
            if (Result)
            {
                // The reply to 96 is not checked, so Result stays as the write steps left it.
                await Device.SendCommand(new HexData("96", "HEX"));
                Update(100, "Run main");
            }
            // The device is closed after the last step even if Result is false; after a failure
            // the reader may still be in boot loader mode.
            await Device.Close();
            return Result ? BasicResult.Success : BasicResult.Failed;
        }

        /// <summary>
        /// Always completes with false, in line with CanCancel.
        /// </summary>
        public Task<bool> Cancel()
        {
            return Task.Run(() => {
                return false;
            });
        }

        public virtual string[] GetTargets()
        {
            return new string[] { "MAIN" };
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0xFFFF, taking bits most significant
        /// first, with no final XOR. The loop runs while the decremented count stays at or above
        /// iOffset, so offset 1 and count 36 read exactly indices 1 to 36.
        /// </summary>
        private ushort V5_CRC16(byte[] pryubData, int iOffset, ushort uwDataLen)
        {
            ushort PloyNomial = 0x1021;
            ushort Seed = 0xFFFF;
            int index = iOffset;

            while (uwDataLen-- >= iOffset)
            {
                uint tmpdata = pryubData[index++];
                tmpdata <<= 8;

                for (byte j = 0x08; j > 0; j--)
                {
                    if (((tmpdata ^ Seed) & 0x8000) != 0)
                        Seed = (ushort)((Seed << 1) ^ PloyNomial);
                    else
                        Seed <<= 1;

                    tmpdata <<= 1;
                }
            }

            return Seed;
        }
    }
}
