/*
 * Keeps symmetric keys in a list in the order they were added and looks them up by name or by key
 * set ID. GetBDKValue turns the clear-text hex of the key it finds into bytes.
 */
using System.Collections.Generic;
using System.Linq;

using AESDUKPTCore.Common;

namespace AESDUKPTCore.AESCrypto
{
    /// <summary>
    /// Keys held in memory. A key is found by its name or its key set ID.
    /// </summary>
    public class CKeyStore : IKeyStore
    {
        private List<ISymetricKey> _keys = new List<ISymetricKey>();

        public byte[] GetBDKValue(string keyName)
        {
            int nConvertedBytes = 0;
            // An unknown name throws AESDukptException through FindKey; the count of skipped
            // characters is not used.
            return HexEncoding.GetBytes(FindKey(keyName).ClearTextValue, out nConvertedBytes);
        }

        public void Add(ISymetricKey key)
        {
            _keys.Add(key);
        }

        public void Remove(string keySetID)
        {
            // Removes every key with that set ID, and finding no match is not an error.
            _keys.RemoveAll(x => x.KeySetID == keySetID);
        }

        public ISymetricKey FindKey(string keyName)
        {
            // The first match in insertion order wins, and the lookup string can match either the
            // name or the set ID.
            ISymetricKey key = _keys.FirstOrDefault(x => x.Name == keyName || x.KeySetID == keyName);
            if (key == null)
            {
                throw new AESDukptException(string.Format("Key {0} is not in the key store", keyName));
            }
            return key;
        }
    }
}
