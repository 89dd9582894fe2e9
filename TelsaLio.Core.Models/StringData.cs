/*
 * Wraps a plain string as IData under a caller-chosen type label; it never reports TLV content, so
 * GetTLVs returns a new empty list on each call.
 */
using System;
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public partial class StringData : IData
    {
        /// <summary>
        /// Plain text data that never parses as TLV.
        /// </summary>
        public StringData(string Data,string Type="String")
        {
            Value = Data;
            _Type = Type;
        }
        /// <summary>
        /// The constructor always overwrites this initializer, so passing null for Type leaves Type
        /// null.
        /// </summary>
        private string _Type="String";
        public string Type { get { return _Type; } }
        public string Value { get; set; }
        public bool IsTLV { get { return false; } }
        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return new List<TLV>();
        }
        public override string ToString()
        {
            return Value;
        }
    }
}
