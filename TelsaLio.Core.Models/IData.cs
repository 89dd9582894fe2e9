/*
 * A typed payload with a string value that can be parsed into TLV entries.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public interface IData
    {
        string Type { get; }
        string Value { get; }
        bool IsTLV { get; }
        List<TLV> GetTLVs(object IDecryptor=null);
    }
}
