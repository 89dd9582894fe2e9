/*
 * Tests TLV parsing: nested constructed tags with multi-byte tags and lengths, truncated input,
 * and a TLVTree that rebuilds a constructed value from its children.
 */
using System.Linq;
using TelsaLio;
using Xunit;

namespace TelsaLio.Tests
{
    public class TlvTests
    {
        [Fact]
        public void ParsesNestedTwoByteTagsAndLongLengths()
        {
            var value = new string('A', 400);
            // FA's length 81D4 is 212 bytes: DFDF25 03 010203 takes 7, and 9F02 with length 8200C8
            // takes 5 plus 200. 70 00 follows as an empty sibling.
            var data = "FA" + "81D4" + "DFDF25" + "03" + "010203" + "9F02" + "8200C8" + value + "70" + "00";

            var tlvs = TLV.parseTLVData(data);

            // parseTLVData lists the nested tags after their parent, in order.
            Assert.Equal(new[] { "FA", "DFDF25", "9F02", "70" }, tlvs.Select(x => x.Tag));
            Assert.Equal("010203", TLV.getTagValue(tlvs, "DFDF25"));
            Assert.Equal(value, TLV.getTagValue(tlvs, "9F02"));
            Assert.Null(TLV.getTagValue(tlvs, "5A"));
            Assert.Equal(data, tlvs[0].ToString() + "7000");
            // parseTLVDataFlat gives two entries, one for each of the outer elements FA and 70.
            Assert.Equal(2, TLV.parseTLVDataFlat(utils.HexStringToByteArray(data)).Count());
        }

        [Fact]
        public void TruncatedDataThrows()
        {
            // A length of 05 with only 3 bytes left, and a two-byte tag cut after its first byte,
            // both throw.
            Assert.Throws<System.ArgumentException>(() => TLV.parseTLVData("9F0205010203"));
            Assert.Throws<System.ArgumentException>(() => TLV.parseTLVData("9F"));
        }

        [Fact]
        public void TreeNodeRebuildsConstructedValueFromChildren()
        {
            // E0 of length 0A holds 9F02 01 01 and DF0F 03 5A0100. DF has the constructed bit
            // 0x20, so DF0F gets the child 5A.
            var nodes = TLVTree.Parse("E00A9F020101DF0F035A0100");

            Assert.Single(nodes);
            Assert.Equal("5A", nodes[0].Children[1].Children[0].Tag);
            Assert.Equal("9F020101DF0F035A0100", nodes[0].Value);
        }
    }
}
