using System;
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Basic HexData
    /// </summary>
    public class HexData : IData
    {
        /// <summary>
        /// Type is a free string label; the transaction code routes data by matching it exactly.
        /// </summary>
        public virtual string Type { get; internal set; }

        public virtual string Value { get; internal set; }

        public virtual bool IsTLV { get { return false; } }


        /// <summary>
        /// Plain hex data has no TLV form, so asking for one throws.
        /// </summary>
        public virtual List<TLV> GetTLVs(object IDecryptor = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="HexValue">HEX</param>
        /// <param name="Type">HEX or TYPE or TLV</param>
        public HexData(string HexValue, string Type = "HEX")
        {
            Value = HexValue;
            this.Type = Type;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ByteValue">HEX</param>
        /// <param name="Type">HEX or TYPE or TLV</param>
        public HexData(byte[] ByteValue, string Type = "HEX")
        {
            // Stores the bytes as a hex string, so Value has two characters per byte.
            Value = utils.ByteArrayToHexString(ByteValue);
            this.Type = Type;
        }

        public override string ToString()
        {
            return Value;
        }
    }

}
