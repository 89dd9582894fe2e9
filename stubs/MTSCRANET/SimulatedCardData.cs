// Part of the V5 reader stand-in: the card data of one swipe on a simulated reader.
using System.Linq;
using FENLAFEN;

namespace MTSCRANET
{
    class SimulatedCardData : IMTCardData
    {
        public string Track1, Track2, Track3, Track1Masked, Track2Masked, Track3Masked, KSN, MagnePrintStatus, MagnePrint;

        static string Ascii(string text)
        {
            return Stubs.TestDukpt.Hex(System.Text.Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// The card data as TLV: masked tracks (ASCII), KSN, encrypted tracks.
        /// </summary>
        public string getTLVPayload()
        {
            var items = new[] { ("DFDF31", Ascii(Track1Masked)), ("DFDF33", Ascii(Track2Masked)), ("DFDF35", Ascii(Track3Masked)), ("DFDF50", KSN), ("DFDF37", Track1), ("DFDF39", Track2), ("DFDF3B", Track3) };
            return string.Concat(items.Select(x => Stubs.TestDukpt.Hex(Stubs.Ber.Tlv(x.Item1, Stubs.TestDukpt.Hex(x.Item2)))));
        }

        public string getTrack1() { return Track1; }
        public string getTrack2() { return Track2; }
        public string getTrack3() { return Track3; }
        public string getTrack1Masked() { return Track1Masked; }
        public string getTrack2Masked() { return Track2Masked; }
        public string getTrack3Masked() { return Track3Masked; }
        public string getKSN() { return KSN; }
        public string getMagnePrintStatus() { return MagnePrintStatus; }
        public string getMagnePrint() { return MagnePrint; }
    }
}
