/*
 * Loads sets of card public keys from XML (file, reader or hex-encoded text), strips whitespace
 * from each key's hex fields, and turns each key into tag-length-value hex strings. Each key uses
 * the tags DFDF79 to DFDF7D for RID, key index, modulus, exponent and checksum. The UpdateCAKeys
 * methods walk a key set in order, using each key's array index as its slot and the parsed
 * PaymentBrandGroupID as its database. For each key they run a build-package callback and then an
 * update callback that receives the built package, stopping at the first failure.
 * CallbackOperation semantics decide what counts as success at each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace TelsaLio
{
    /// <summary>
    /// Container for the key-set XML model, the per-key encoders and the static update drivers that
    /// push keys through caller-supplied callbacks.
    /// </summary>
    public class CAPK
    {
        /// <summary>
        /// Root XML object: a brand group with its keys. Instances from fromReader always have a
        /// non-null PKey array, which ToTagList needs.
        /// </summary>
        public class CAPKeys
        {
            [XmlAttribute("PaymentBrandGroupID")]
            public string PaymentBrandGroupID;

            [XmlAttribute("PaymentBrandGroupDescription")]
            public string PaymentBrandGroupDescription;

            /// <summary>
            /// Serialized as a PKeys element holding one PKey child per item, so array order is
            /// file order and later becomes slot order.
            /// </summary>
            [XmlArrayAttribute("PKeys")]
            [XmlArrayItemAttribute("PKey", typeof(CAPKItem))]
            public CAPKItem[] PKey;
            /// <summary>
            /// Deserializes, then normalizes, so every item leaves here with whitespace already
            /// removed. The caller owns the reader; it is not disposed here.
            /// </summary>
            public static CAPKeys fromReader(StreamReader t)
            {
                XmlSerializer x = new XmlSerializer(typeof(CAPKeys));
				CAPKeys ret = (CAPKeys)x.Deserialize(t);
				// The XML may have no PKeys element, which leaves PKey null: that is an empty key set.
				ret.PKey = ret.PKey ?? new CAPKItem[0];
				// Whitespace inside the hex fields would skew the byte lengths that the encoders
				// compute as character count / 2. It would also leak into ToTagVerifyList, which
				// does not strip whitespace itself.
				foreach (var capk in ret.PKey)
				{
					capk.Trim();
				}
				return ret;
            }
            public static CAPKeys fromFile(String file)
            {
                using (var reader = new StreamReader(file))
                    return fromReader(reader);
            }
            /// <summary>
            /// The input is hex text whose decoded bytes are the XML document itself, read back
            /// through the same path as a file.
            /// </summary>
            public static CAPKeys fromHexString(string Hex)
            {
                return fromReader(new StreamReader(new MemoryStream(utils.HexStringToByteArray(Hex))));
            }
            /// <summary>
            /// StreamWriter opened on a path creates or overwrites the file. The attribute layout
            /// matches what fromReader expects, so the output can be read back with fromFile.
            /// </summary>
            public void ToXMLFile(string fileName)
            {
                XmlSerializer xsSubmit = new XmlSerializer(typeof(CAPKeys));

                using (StreamWriter sww = new StreamWriter(fileName))
                {
                    xsSubmit.Serialize(sww, this);
                }
            }
            /// <summary>
            /// Gets the Key List for the Card Payment application in the TelsaLio reader.
            /// Expects that the key to value will be passed along with the index of the capk file and multiple capks to form a list of CAPKs
            /// attach a list into what ever tlv value you need depending on what building block of code you are using to write out data to a
            /// TelsaLio Unimag Reader
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<String,String>> ToTagList()
            {
                // Builds a flat list for all keys: each item's verify pairs, with the pair key
                // prefixed by its 1-based position and a dash. For example, the second item's key
                // K becomes "2-K".
                List<KeyValuePair<String, String>> ret = new List<KeyValuePair<String, String>>();
                for(int i = 0; i < PKey.Length; i++)
                {
                    var line = PKey[i].ToTagVerifyList();
                    // ToList runs the Select at once, and that matters. The lambda captures the
                    // shared for-loop variable i, so deferred evaluation would give every entry
                    // the final value of i + 1.
                    ret = ret.Concat(line.Select(x => new KeyValuePair<string, string>((i+1).ToString()+"-"+x.Key, x.Value))).ToList();
                }
                return ret;
            }
            
        }

        /// <summary>
        /// One public key, kept as hex-digit strings (lengths excepted). The hash and public-key
        /// algorithm indicators appear only in ToDynaProBigBlockData, never in the tag encodings.
        /// </summary>
        public class CAPKItem:IComparable<CAPKItem>
        {
            /// <summary>
            /// Each field starts as an empty string, which XmlSerializer keeps when an element is
            /// absent. Trim, Replace and Length therefore never see null for missing fields.
            /// </summary>
            public String RID = "";
            public String Name = "";
            public String Description = "";
            public String RIDKeyIndex = "";
            public String HashAlgorithmIndicator = "";
            public String PublicKeyAlgorithmIndicator = "";
            public String ModulusLength = "";
            public String ExponentLength = "";
            public String Exponent = "";
            public String CheckSum = "";
            public String Modulus = "";
			internal void Trim ()
			{
				// \s matches spaces, tabs and line breaks anywhere in the value, not just at the
				// ends. Name and Description are left as written.
				var re = new Regex(@"\s");
				RID = re.Replace(RID, "");
				RIDKeyIndex = re.Replace(RIDKeyIndex, "");
				HashAlgorithmIndicator = re.Replace(HashAlgorithmIndicator, "");
				PublicKeyAlgorithmIndicator = re.Replace(PublicKeyAlgorithmIndicator, "");
				ModulusLength = re.Replace(ModulusLength, "");
				ExponentLength = re.Replace(ExponentLength, "");
				Exponent = re.Replace(Exponent, "");
				CheckSum = re.Replace(CheckSum, "");
				Modulus = re.Replace(Modulus, "");
			}
			/// <summary>
			/// Encodes a byte count as a BER-style length in hex. Counts up to 127 give a single
			/// byte, e.g. 100 → "64". Larger counts get a byte-count prefix: 200 → "81C8", 300 →
			/// "82012C", 70000 → "83011170". The thresholds are inclusive, so 65535 gives
			/// "8300FFFF" and 16777215 gives "8400FFFFFF".
			/// </summary>
			internal string MakeTagLength(int len)
            {
                string tagLen = len.ToString("X2");
                if (len >= 16777215)
                {
                    tagLen = "84" + len.ToString("X8");
                }
                else if (len >= 65535)
                {
                    tagLen = "83" + len.ToString("X6");
                }
                else if (len >= 256)
                {
                    tagLen = "82" + len.ToString("X4");
                }
                else if (len >= 128)
                {
                    tagLen = "81" + len.ToString("X2");
                }
                return tagLen;
            }
            /// <summary>
            /// Removes spaces, tabs and line breaks from each value, then sets the length from hex
            /// digits / 2. An odd digit count rounds down. For example, RID "A000000003" has 10
            /// digits, so it is 5 bytes and gets length "05". The five tags are concatenated in the
            /// fixed order RID, index, modulus, exponent, checksum.
            /// </summary>
            public String ToTagList()
            {
				var keyRID = new EMVTagXML.TagCfg()
				{
					Tag = "DFDF79",
					TagValue = RID.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", ""),
				};
				keyRID.TagLen = MakeTagLength(keyRID.TagValue.Length / 2);

                var keyRIDIndex = new EMVTagXML.TagCfg()
				{
					Tag = "DFDF7A",
					TagValue = RIDKeyIndex.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", ""),
				};
				keyRIDIndex.TagLen = MakeTagLength(keyRIDIndex.TagValue.Length / 2);

                var keyMod = new EMVTagXML.TagCfg()
				{
					Tag = "DFDF7B",
					TagValue = Modulus.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", ""),
				};
				keyMod.TagLen = MakeTagLength(keyMod.TagValue.Length / 2);

                var keyExpo = new EMVTagXML.TagCfg()
				{
					Tag = "DFDF7C",
					TagValue = Exponent.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", ""),
				};
				keyExpo.TagLen = MakeTagLength(keyExpo.TagValue.Length / 2);

                var keyCheckSum = new EMVTagXML.TagCfg()
				{
					Tag = "DFDF7D",
					TagValue = CheckSum.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", ""),
				};
				keyCheckSum.TagLen = MakeTagLength(keyCheckSum.TagValue.Length / 2);

                return (keyRID.ToString() + keyRIDIndex.ToString() + keyMod.ToString() + keyExpo.ToString() + keyCheckSum.ToString());
            }
            /// <summary>
            /// Inverse of ToTagList for the five tags; both algorithm indicators are fixed at "01".
            /// The lengths are decimal byte counts, e.g. a 256-digit modulus gives ModulusLength
            /// "128" and exponent "03" gives ExponentLength "1".
            /// </summary>
            public static CAPKItem FromTagList(string TagList)
            {
                var taglist_tlv = TLV.parseTLVData(TagList);
                var ret = new CAPKItem()
                {
                    RID = TLV.getTagValue(taglist_tlv, "DFDF79"),
                    RIDKeyIndex = TLV.getTagValue(taglist_tlv, "DFDF7A"),
                    HashAlgorithmIndicator = "01",
                    PublicKeyAlgorithmIndicator = "01",
                    Modulus = TLV.getTagValue(taglist_tlv, "DFDF7B"),

                };
                ret.ModulusLength = (ret.Modulus.Length / 2).ToString();
                ret.Exponent = TLV.getTagValue(taglist_tlv, "DFDF7C");
                ret.CheckSum = TLV.getTagValue(taglist_tlv, "DFDF7D");
                ret.ExponentLength = (ret.Exponent.Length / 2).ToString();
                return ret;
            }
            /// <summary>
            /// Same five tags as ToTagList, but as key/value pairs with upper-cased values. It
            /// takes lengths from the raw field lengths, so it relies on Trim having removed
            /// whitespace already.
            /// </summary>
            public List<KeyValuePair<String, String>> ToTagVerifyList()
            {
                var keyRID = new EMVTagXML.TagCfg()
                {
                    Tag = "DFDF79",
                    TagLen = MakeTagLength(RID.Length/2),
                    TagValue = RID.ToUpper(),
                };

                var keyRIDIndex = new EMVTagXML.TagCfg()
                {
                    Tag = "DFDF7A",
                    TagLen = MakeTagLength(RIDKeyIndex.Length/2),
                    TagValue = RIDKeyIndex.ToUpper(),
                };

                var keyMod = new EMVTagXML.TagCfg()
                {
                    Tag = "DFDF7B",
                    TagLen = MakeTagLength(Modulus.Length/2),
                    TagValue = Modulus.ToUpper(),
                };

                var keyExpo = new EMVTagXML.TagCfg()
                {
                    Tag = "DFDF7C",
                    TagLen = MakeTagLength(Exponent.Length/2),
                    TagValue = Exponent.ToUpper(),
                };

                var keyCheckSum = new EMVTagXML.TagCfg()
                {
                    Tag = "DFDF7D",
                    TagLen = MakeTagLength(CheckSum.Length/2),
                    TagValue = CheckSum.ToUpper(),
                };
                return (new List<KeyValuePair<string, string>>() { keyRID.ToKeyValuePair(), keyRIDIndex.ToKeyValuePair(), keyMod.ToKeyValuePair(), keyExpo.ToKeyValuePair(), keyCheckSum.ToKeyValuePair() });
            }
            /// <summary>
            /// Dyna Pro Uses a lot of bytes and a huge buffer size. Console is 512 bytes so this may not work
            /// </summary>
            /// <returns></returns>
            internal String ToDynaProBigBlockData()
            {
                // Fixed-width concatenation: index, indicators and lengths are left-padded to two
                // characters, and PadLeft never shortens a longer value. An exponent of 3 in any
                // zero-padded form ("3", "03") becomes "03". Other exponents pad to six digits,
                // e.g. "10001" → "010001". Exponent "000003" stays as is, because it is already
                // past two characters.
                return (RID + 
					this.RIDKeyIndex.PadLeft(2,'0') +
					this.HashAlgorithmIndicator.PadLeft(2,'0') +
					PublicKeyAlgorithmIndicator.PadLeft(2, '0') +
					ModulusLength.PadLeft(2, '0') +
					ExponentLength.PadLeft(2, '0') +
					((Exponent.TrimStart(new char[] { '0' }) == "3")? (Exponent.PadLeft(2, '0')) : (Exponent.PadLeft(6, '0'))) +
					CheckSum +
					Modulus);
            }
            public int CompareTo(CAPKItem other)
            {
                // String.Join writes each KeyValuePair as "[key, value]". Ordering therefore
                // follows the RID pair first, then index, modulus, exponent and checksum, compared
                // with culture-sensitive String.Compare.
                var first = String.Join("",ToTagVerifyList());
                var second = String.Join("", other.ToTagVerifyList());
                return String.Compare(first, second);
            }
        }
        /// <summary>
        /// Encodes the key, and returns false for a blank encoding. Otherwise it runs buildPackage
        /// and sends its result together with the encoded tag to Update. The result is Update's
        /// return value. buildPackage.Invoke is also true when the job fails but a Failed callback
        /// returns true. In that case the package passed on is whatever the job returned.
        /// </summary>
        internal static bool UpdateCAKey(CAPK.CAPKItem tag,Int32 slot,Int32 database, CallbackOperation<int, int,String, string> buildPackage, CallbackOperation<Int32, Int32,string, string, Boolean> Update)
        {
            var readerTag = tag.ToTagList();
            if (!String.IsNullOrWhiteSpace(readerTag))
            {
                if (buildPackage.Invoke(slot,database, readerTag))
                {
                    var capkPack = buildPackage.GetResult();
                    return Update.Invoke(slot,database, readerTag, capkPack);
                }
            }
            return false;
        }
        /// <summary>
        /// Same flow for an already-encoded tag string: a blank tag or a build that reports false
        /// ends with false, and Update is never called.
        /// </summary>
        internal static bool UpdateCAKey(String tag, Int32 slot, Int32 database, CallbackOperation<Int32,Int32,String, String> buildPackage, CallbackOperation<Int32,Int32, String, String, Boolean> Update)
        {
            if (!String.IsNullOrWhiteSpace(tag))
            {
                if (buildPackage.Invoke(slot,database, tag))
                {
                    var capkPack = buildPackage.GetResult();
                    return Update.Invoke(slot,database, tag, capkPack);
                }
            }
            return false;
        }
        /// <summary>
        /// Synchronous build, awaited update. GetResult is read only after Invoke has stored the
        /// job result.
        /// </summary>
        internal static async Task<bool> UpdateCAKey(String tag,Int32 slot,Int32 database, CallbackOperation<Int32,Int32,String, String> buildPackage, AsyncCallbackOperation<Int32,Int32, String, String, Boolean> Update)
        {
            if (!String.IsNullOrWhiteSpace(tag))
            {
                if(buildPackage.Invoke(slot,database, tag))
                {
                    var packString = buildPackage.GetResult();
                    return await Update.Invoke(slot,database, tag, packString);
                }
            }
            return false;
        }
		internal static async Task<bool> UpdateCAKey(String tag, Int32 slot, Int32 database, AsyncCallbackOperation<int, int, String, String> buildPackage, AsyncCallbackOperation<Int32, Int32, String, String, Boolean> Update)
		{
			if (!String.IsNullOrWhiteSpace(tag))
			{
				// Awaiting Invoke before GetResult matters, because the stored result is set only
				// after the job's task completes.
				if (await buildPackage.Invoke(slot, database, tag))
				{
					var packString = buildPackage.GetResult();
					return await Update.Invoke(slot, database, tag, packString);
				}
			}
			return false;
		}
		internal static async Task<bool> UpdateCAKey(CAPK.CAPKItem tag, Int32 slot, Int32 database, AsyncCallbackOperation<int, int, CAPK.CAPKItem, String> buildPackage, AsyncCallbackOperation<Int32, Int32, CAPK.CAPKItem, String, Boolean> Update)
		{
			// The item is passed to both callbacks unencoded, so null is the only input rejected
			// here.
			if (tag != null)
			{
				if (await buildPackage.Invoke(slot, database, tag))
				{
					var packString = buildPackage.GetResult();
					return await Update.Invoke(slot, database, tag, packString);
				}
			}
			return false;
		}
		/// <summary>
		/// Returns true for a null config, a null or empty key list, or when every key succeeds. It
		/// returns false at the first key whose update fails, so later slots are untouched. Slots
		/// are 0-based array indexes, unlike the 1-based prefixes in CAPKeys.ToTagList.
		/// </summary>
		public static bool UpdateCAKeys(CAPK.CAPKeys config, CallbackOperation<int, int, string, string> buildPackage, CallbackOperation<Int32, Int32, string, string, Boolean> Update)
        {
            if (config != null)
            {
                var database = 0;
                if (!String.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    // Any parse failure leaves database at 0: "abc", overflow such as
                    // "99999999999". Int32.Parse accepts surrounding whitespace and a sign, so " 7
                    // " gives 7.
                    try
                    {
                        database = Int32.Parse(config.PaymentBrandGroupID);
                    }
                    catch
                    {

                    }
                }
                if (config.PKey != null)
                {
                    for (int slot = 0; slot < config.PKey.Count(); slot++)
                    {
                        var tag = config.PKey[slot].ToTagList();
                        // A key whose encoding is blank is skipped without failing the run, but it
                        // still uses up its slot number.
                        if (!String.IsNullOrWhiteSpace(tag))
                        {
                            if (!UpdateCAKey(tag,slot,database, buildPackage, Update))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        public static async Task<bool> UpdateCAKeys(CAPK.CAPKeys config, CallbackOperation<Int32, Int32, String, String> buildPackage, AsyncCallbackOperation<Int32, Int32, String, String, Boolean> Update)
        {
            if (config != null)
            {
                var database = 0;
                if (!String.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = Int32.Parse(config.PaymentBrandGroupID);
                    }
                    catch
                    {

                    }
                }
                if (config.PKey != null)
                {
                    for (int slot = 0; slot < config.PKey.Count(); slot++)
                    {
                        String tag = config.PKey[slot].ToTagList();
                        if (!String.IsNullOrWhiteSpace(tag))
                        {
                            // Each key is awaited before the next starts, so updates run one at a
                            // time in array order.
                            if(!await UpdateCAKey(tag,slot,database, buildPackage, Update))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

		public static async Task<bool> UpdateCAKeys(CAPK.CAPKeys config, AsyncCallbackOperation<Int32, Int32, String, String> buildPackage, AsyncCallbackOperation<Int32, Int32, String, String, Boolean> Update)
		{
			if (config != null)
			{
				var database = 0;
				if (!String.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
				{
					try
					{
						database = Int32.Parse(config.PaymentBrandGroupID);
					}
					catch
					{

					}
				}
				if (config.PKey != null)
				{
					for (int slot = 0; slot < config.PKey.Count(); slot++)
					{
						String tag = config.PKey[slot].ToTagList();
						if (!String.IsNullOrWhiteSpace(tag))
						{
							if (!await UpdateCAKey(tag, slot, database, buildPackage, Update))
							{
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Unlike the string overloads, nothing is skipped. A null item makes UpdateCAKey return
		/// false, which stops the run at that slot.
		/// </summary>
		public static async Task<bool> UpdateCAKeys(CAPK.CAPKeys config, AsyncCallbackOperation<Int32, Int32, CAPK.CAPKItem, String> buildPackage, AsyncCallbackOperation<Int32, Int32, CAPK.CAPKItem, String, Boolean> Update)
		{
			if (config != null)
			{
				var database = 0;
				if (!String.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
				{
					try
					{
						database = Int32.Parse(config.PaymentBrandGroupID);
					}
					catch
					{

					}
				}
				if (config.PKey != null)
				{
					for (int slot = 0; slot < config.PKey.Count(); slot++)
					{
						if (!await UpdateCAKey(config.PKey[slot], slot, database, buildPackage, Update))
						{
							return false;
						}
					}

				}
			}
			return true;
		}
	}
}
