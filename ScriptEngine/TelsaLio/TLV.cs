using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio
{
    /// <summary>
    /// One BER-TLV item kept as hex text. parseTLVData lists every item, the children of a
    /// constructed item right after it; parseTLVDataFlat lists the top level only.
    /// </summary>
    public class TLV
    {
        public string Tag;
        protected string second;
        protected int length;

        public virtual string Value
        {
            get { return second; }
            set { second = value; }
        }

        /// <summary>
        /// BER: bit 6 of the first tag byte marks a constructed item.
        /// </summary>
        public virtual bool IsConstructed
        {
            get { return (Convert.ToByte(Tag.Substring(0, 2), 16) & 0x20) != 0; }
        }

        /// <summary>
        /// A length of -1 is taken from the value.
        /// </summary>
        public TLV(string tag, string value, int length = -1)
        {
            Tag = tag;
            second = value ?? "";
            this.length = length;
        }

        public override string ToString()
        {
            return Tag + utils.HexTLVLength(length < 0 ? Value.Length / 2 : length) + Value;
        }

        public static implicit operator string(TLV tlv)
        {
            return tlv?.ToString();
        }

        public static List<TLV> parseTLVData(string hex)
        {
            var ret = new List<TLV>();
            foreach (var tlv in parseTLVDataFlat(utils.HexStringToByteArray(hex)))
            {
                ret.Add(tlv);
                if (tlv.IsConstructed)
                {
                    ret.AddRange(parseTLVData(tlv.Value));
                }
            }
            return ret;
        }

        public static IEnumerable<TLV> parseTLVDataFlat(byte[] data)
        {
            var ret = new List<TLV>();
            int i = 0;
            while (i < data.Length)
            {
                int start = i;
                // Tag: a low five bits of 1F means more bytes follow, each with bit 8 set but the last.
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    while (i < data.Length && (data[i++] & 0x80) != 0) ;
                }
                string tag = utils.ByteArrayToHexString(utils.SubArray(data, start, i - start));
                if (i >= data.Length)
                {
                    throw new ArgumentException("TLV data ends inside tag " + tag);
                }
                // Length: under 80 it is the length; 81, 82.. give the count of length bytes that follow.
                int len = data[i++];
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    if (count > 4 || i + count > data.Length)
                    {
                        throw new ArgumentException("Invalid length of tag " + tag);
                    }
                    len = 0;
                    while (count-- > 0)
                    {
                        len = (len << 8) | data[i++];
                    }
                }
                if (len < 0 || i + len > data.Length)
                {
                    throw new ArgumentException("TLV data ends inside tag " + tag);
                }
                ret.Add(new TLV(tag, utils.ByteArrayToHexString(utils.SubArray(data, i, len)), len));
                i += len;
            }
            return ret;
        }

        /// <summary>
        /// Value of the first item with the tag, or null.
        /// </summary>
        public static string getTagValue(List<TLV> tlvs, string tag)
        {
            return tlvs?.FirstOrDefault(x => string.Equals(x.Tag, tag, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}
