/*
 * Holds several string values of one type as a single string joined with '\0', and splits it back
 * into HexData items on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio.Core.Models
{
    public class DataArray : IData
    {
        public string Type { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// A DataArray is never TLV data, and GetTLVs always returns a new empty list.
        /// </summary>
        public bool IsTLV => false;

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return new List<TLV>();
        }

        public IEnumerable<IData> GetArray()
        {
            // An empty Value gives one empty item, a null Value (no IData items) none. A value
            // containing '\0' comes back as several items.
            var k = Value?.Split('\0') ?? new string[0];
            foreach(var i in k)
            {
                yield return new HexData(i,this.Type);

            }
        }

        public DataArray(IEnumerable<string> Values)
        {

            this.Type = "ARRAY";
            this.Value = String.Join("\0",Values );
        }
        public DataArray(string Type, IEnumerable<string> Values)
        {
            
            this.Type = Type;
            this.Value = String.Join("\0", Values);
        }
        /// <summary>
        /// Type comes from the first item only; for a null or empty input both Type and Value stay
        /// null, so GetArray yields nothing.
        /// </summary>
        public DataArray(IEnumerable<IData> Values)
        {
            if(Values != null && Values.Count() > 0)
            {
                this.Type = Values.First().Type;
                this.Value = String.Join("\0", Values.Select(x => x.Value));
            }
           
        }
    }

}
