// Stand-in for the Intel HEX parsing library that the V5 firmware update reads images with. It
// really parses the format: data, end-of-file, extended segment and extended linear address
// records, with their checksums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IntelHex
{
    public class Block
    {
        public uint Area;
        public uint Address;
        public byte[] Data;

        /// <summary>
        /// Regroups the bytes of the blocks into pages of pageSize bytes on pageSize boundaries;
        /// bytes that no block gives are FF.
        /// </summary>
        public static Block[] ToPages(Block[] blocks, int pageSize)
        {
            var pages = new SortedDictionary<uint, Block>();
            foreach (var block in blocks)
            {
                for (uint i = 0; i < block.Data.Length; i++)
                {
                    uint address = block.Area + block.Address + i;
                    uint start = address - address % (uint)pageSize;
                    if (!pages.TryGetValue(start, out Block page))
                    {
                        page = new Block { Area = start & 0xFFFF0000, Address = start & 0xFFFF, Data = Enumerable.Repeat((byte)0xFF, pageSize).ToArray() };
                        pages[start] = page;
                    }
                    page.Data[address - start] = block.Data[i];
                }
            }
            return pages.Values.ToArray();
        }
    }

    public static class Parser
    {
        /// <summary>
        /// One block for each data record, its Area the base address that the records before it set.
        /// </summary>
        public static Block[] ParseData(byte[] data)
        {
            var blocks = new List<Block>();
            uint area = 0;
            var lines = Encoding.ASCII.GetString(data).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var text in lines.Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                if (text[0] != ':' || text.Length < 11 || text.Length % 2 == 0)
                    throw new FormatException("Not an Intel HEX record: " + text);
                byte[] record = Enumerable.Range(0, (text.Length - 1) / 2).Select(i => Convert.ToByte(text.Substring(1 + i * 2, 2), 16)).ToArray();
                if (record.Length != record[0] + 5 || record.Aggregate(0, (s, b) => s + b) % 256 != 0)
                    throw new FormatException("Bad length or checksum: " + text);
                byte[] payload = record.Skip(4).Take(record[0]).ToArray();
                switch (record[3])
                {
                    case 0x00:
                        blocks.Add(new Block { Area = area, Address = (uint)(record[1] << 8 | record[2]), Data = payload });
                        break;
                    case 0x01:
                        return blocks.ToArray();
                    case 0x02:
                        area = (uint)(payload[0] << 8 | payload[1]) << 4;
                        break;
                    case 0x04:
                        area = (uint)(payload[0] << 8 | payload[1]) << 16;
                        break;
                }
            }
            return blocks.ToArray();
        }
    }
}
