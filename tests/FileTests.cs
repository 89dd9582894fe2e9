/*
 * Checks that key and tag configuration files load from XML and turn into tag lists and device
 * packages. The CAPK tests read data/CAPKeys.xml, flatten it to prefixed key/value pairs and raw
 * tag strings, and round-trip one key. The update test passes the static Build and Send delegates,
 * which record what UpdateCAKeys produces. The tag tests read data/TAGconfig.xml and a hex string
 * that is not XML.
 */
using System.Collections.Generic;
using System.Linq;
using TelsaLio;
using Xunit;
using static TelsaLio.CAPK;
using static TelsaLio.EMVTagXML;

namespace TelsaLio.Tests
{
    public class FileTests
    {
        [Fact]
        public void CAPKFileGivesTagList()
        {
            var keys = CAPKeys.fromFile("data/CAPKeys.xml");

            var list = keys.ToTagList();

            Assert.Equal(10, list.Count);
            // Each key is prefixed with a number, so "1-DFDF7B" belongs to the first key and
            // "2-DFDF7A" at index 6 to the second.
            Assert.Equal(new KeyValuePair<string, string>("1-DFDF7B", "996AF56F569187D09293C14810450ED8"), list[2]);
            Assert.Equal(new KeyValuePair<string, string>("2-DFDF7A", "95"), list[6]);
            var tags = keys.PKey[0].ToTagList();
            Assert.StartsWith("DFDF7905A000000003DFDF7A0192DFDF7B10996AF56F", tags);
            var back = CAPKItem.FromTagList(tags);
            Assert.Equal(0, back.CompareTo(keys.PKey[0]));
            // The 0x10 length byte in front of DFDF7B's 16-byte value in the tag string comes back
            // as the ModulusLength "16".
            Assert.Equal("16", back.ModulusLength);
        }

        [Fact]
        public void CAPKeysUpdateSendsEachKeyInItsSlot()
        {
            var keys = CAPKeys.fromFile("data/CAPKeys.xml");
            var sent = new List<string>();
            // Send appends to this static list, so it has to be assigned before UpdateCAKeys runs.
            Updates = sent;

            Assert.True(CAPK.UpdateCAKeys(keys, new CallbackOperation<int, int, string, string>(Build), new CallbackOperation<int, int, string, string, bool>(Send)));
            // Substring(0, 22) keeps the 4 characters of "database/slot:" plus the 18 of
            // DFDF7905A000000003. Both keys therefore go to database 1, in slots 0 and 1.
            Assert.Equal(new[] { "1/0:DFDF7905A000000003", "1/1:DFDF7905A000000003" }, sent.Select(x => x.Substring(0, 22)));
        }

        static List<string> Updates;
        static string Build(int slot, int database, string tags) => database + "/" + slot + ":" + tags;
        static bool Send(int slot, int database, string tags, string package) { Updates.Add(package); return true; }

        [Fact]
        public void TagFileGivesTagList()
        {
            var config = TAGconfig.fromFile("data/TAGconfig.xml");

            var list = config.ToTagList();

            // Reader tags keep their bare tag, DRL tags carry a DRL-1- prefix and the other tag a
            // numeric prefix.
            Assert.Equal(new[] { "9F1A", "DF811B", "DRL-1-DFDF40", "2-9F06" }, list.Select(x => x.Key));
            Assert.Equal("0840", list[0].Value);
            Assert.Equal("03", list[1].Value);
            // Tag 9F1A, length 02 and value 0840 are joined without separators.
            Assert.Equal("9F1A020840", config.ReaderTag[0].ToString());
        }

        [Fact]
        public void TagFileThatIsNotXmlGivesNull()
        {
            Assert.Null(TAGconfig.fromHexString(utils.ASCIIStringToHex("<nope")));
        }
    }
}
