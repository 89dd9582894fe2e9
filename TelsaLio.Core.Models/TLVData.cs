/*
 * IData whose Value is hex TLV text that is parsed on demand. Each tag lookup reparses the whole
 * value. Overrides can use the decryptor argument, which the base methods ignore.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public class TLVData : IData
    {
        /// <summary>
        /// Leaves Type and Value null.
        /// </summary>
        public TLVData() { }
        public TLVData(string hexData)
        {
            Value = hexData;
            Type = "TLV";
        }

        public TLVData(string hexData, string Type)
        {
            Value = hexData;
            this.Type = Type;
        }

        public string Type { get; internal set; }

        public string Value { get; internal set; }

        public bool IsTLV { get { return true; } }

        public virtual List<TLV> GetTLVs(object IDecryptor = null)
        {
            return TLV.parseTLVData(Value);
        }

        public virtual string GetTagValue(string Tag,object IDecryptor=null)
        {
            return TLV.getTagValue(GetTLVs(IDecryptor), Tag);
        }

        /// <summary>
        /// The same lookup, converted to T.
        /// </summary>
        public T GetTagValue<T>(string Tag, object IDecryptor = null)
        {
            // Convert.ChangeType works through IConvertible. For example, "12" to int gives 12,
            // while text that does not fit T throws.
            return (T)System.Convert.ChangeType(GetTagValue(Tag, IDecryptor), typeof(T));
        }

        public override string ToString()
        {
            // Returns the raw hex, not a parsed form.
            return Value;
        }
    }
}
