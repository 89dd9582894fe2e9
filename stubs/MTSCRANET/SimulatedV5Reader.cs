// Stand-in for the V5 readers behind the V5 reader SDK: a simulated bus that every MTSCRA sees,
// holding one reader of each V5 family. Each reader keeps its own state (properties, keys,
// clock, tag and CAPK databases) and computes every reply from the command and that state.
// MACs on commands are accepted without being checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FENLAFEN;

namespace MTSCRANET
{
    public class SimulatedV5Reader
    {
        static readonly List<SimulatedV5Reader> Bus = new List<SimulatedV5Reader>
        {
            new SimulatedV5Reader(MTConnectionType.USB, 0x001D, "V5", "B5V0001"),
            new SimulatedV5Reader(MTConnectionType.USB, 0x001C, "tDynamo", "B5T0002"),
            new SimulatedV5Reader(MTConnectionType.USB, 0x001E, "DynaWave", "B5W0003"),
            new SimulatedV5Reader(MTConnectionType.USB, 0x0019, "eDynamo", "B5E0004"),
            new SimulatedV5Reader(MTConnectionType.USB, 0x001A, "mDynamo", "B5M0005") { HasMSR = false },
            // No product id of this reader is given in this code: 0.
            new SimulatedV5Reader(MTConnectionType.Serial, 0x0000, "DynaGlass", "B5G0007"),
        };

        /// <summary>
        /// The reader of that name on the bus, for what a person does to it.
        /// </summary>
        public static SimulatedV5Reader Get(string name)
        {
            return Bus.First(x => x.Name == name);
        }

        internal static List<MTDeviceInformation> List(MTConnectionType type)
        {
            return Bus.Where(x => x.Type == type && x.Present && x.Attached).Select(x => new MTDeviceInformation { Name = x.Name, Address = x.Address, Id = x.Serial, ProductId = x.ProductId }).ToList();
        }

        internal static SimulatedV5Reader Find(MTConnectionType type, string address)
        {
            return Bus.FirstOrDefault(x => x.Type == type && x.Present && x.Attached && (x.Address == address || x.Name == address));
        }

        public string Name { get; }
        public string Serial { get; }
        readonly int MainProductId;
        /// <summary>
        /// In its ODM boot loader a tDynamo shows the boot loader's product id.
        /// </summary>
        public int ProductId => InOdmLoader ? 0x5357 : MainProductId;
        public MTConnectionType Type { get; }
        public string Address => string.Format("{0}#PID_{1:X4}#{2}", Type, ProductId, Serial);
        public bool Present { get; private set; } = true;

        /// <summary>
        /// Whether the reader is plugged in: a person plugs it in or pulls it out.
        /// </summary>
        public bool Attached { get; set; } = true;
        internal MTSCRA Connection;

        /// <summary>
        /// How long a reset or a jump between boot loader and main firmware keeps the reader off the bus.
        /// </summary>
        public int RestartTime { get; } = 1000;

        /// <summary>
        /// Whether the reader has a magnetic stripe head.
        /// </summary>
        public bool HasMSR { get; private set; } = true;

        readonly Dictionary<byte, byte[]> Properties = new Dictionary<byte, byte[]>();
        byte SecurityLevel = 3;
        // The DUKPT keys by their load command (21 UIK, 22 MSR DUKPT, 41 second DUKPT): KSN and KCV.
        readonly Dictionary<byte, byte[]> KeyKSN = new Dictionary<byte, byte[]>();
        readonly Dictionary<byte, byte[]> KeyKCV = new Dictionary<byte, byte[]>();
        string MSCKLabel = "MSCKTST001";
        bool InBootLoader, InOdmLoader;
        List<byte> OdmImage;
        /// <summary>
        /// The image last written through the ODM boot loader (with its MAC).
        /// </summary>
        public byte[] OdmFirmware { get; private set; }
        /// <summary>
        /// The EMV transaction, with the card a person presents (CardApplications).
        /// </summary>
        public Stubs.SimulatedTransaction Transaction { get; }
        // The pages written in the boot loader, by address.
        public SortedDictionary<uint, byte[]> Pages { get; } = new SortedDictionary<uint, byte[]>();
        DateTime Clock = new DateTime(2020, 1, 1);
        readonly Stubs.TagStore Tags = new Stubs.TagStore();

        SimulatedV5Reader(MTConnectionType type, int productId, string name, string serial)
        {
            Type = type;
            MainProductId = productId;
            Transaction = new Stubs.SimulatedTransaction((kind, data) => Connection?.Notify(kind, data));
            Name = name;
            Serial = serial;
            Properties[0x00] = Encoding.ASCII.GetBytes(name + " 1.00");
            Properties[0x01] = Encoding.ASCII.GetBytes(serial);
            Properties[0x02] = new byte[] { 0x01 };
            Properties[0x03] = Encoding.ASCII.GetBytes(serial);
            Properties[0x07] = Encoding.ASCII.GetBytes("04040Y");
            Properties[0x54] = new byte[] { 0x01 };
            foreach (byte key in new byte[] { 0x21, 0x22, 0x41 })
                Load(key, Stubs.TestDukpt.KeyBlock(Hex("FFFF9876543210E00000")));
            ResetDatabases();
        }

        void Load(byte key, byte[] block)
        {
            KeyKSN[key] = block.Take(10).ToArray();
            KeyKCV[key] = block.Skip(26).Take(3).ToArray();
        }

        static byte[] Hex(string hex)
        {
            return Stubs.TestDukpt.Hex(hex);
        }

        static string Hex(IEnumerable<byte> data)
        {
            return Stubs.TestDukpt.Hex(data.ToArray());
        }

        static byte[] Tlv(string tag, byte[] value)
        {
            return Stubs.Ber.Tlv(tag, value);
        }

        byte[] DSN => Encoding.ASCII.GetBytes(Serial).Concat(new byte[16]).Take(16).ToArray();

        void ResetDatabases(int? database = null)
        {
            Tags.Clear(database);
            for (int db = 0; db < 6; db++)
            {
                if (database != null && db != database) continue;
                Tags.Set("0306", db, 1, Tlv("DFDF21", new byte[] { 0x04 }), Tlv("DFDF2A", new byte[] { 0x02 }), Tlv("9F1A", Hex("0840")), Tlv("9F35", Hex("22")));
                for (int slot = 1; slot <= 4; slot++)
                    Tags.Set("0308", db, slot, Tlv("9F06", Hex("A000000003101" + slot)), Tlv("9F09", Hex("0002")));
                for (int slot = 1; slot <= 2; slot++)
                    Tags.Set("0313", db, slot, Tlv("DFDF40", Hex("00000002000" + slot)));
            }
        }

        /// <summary>
        /// DynaGlass key slot info: status, slot type, slot id, then for a loaded key its class,
        /// attribute, algorithm, KCV, key id, restriction, configuration and time stamp.
        /// </summary>
        byte[] KeySlot(int slot)
        {
            if (Name != "DynaGlass") throw new NotSupportedException();
            var head = new byte[] { 0x00, 0x01, (byte)(slot >> 8), (byte)slot };
            string keyId = slot == 0x1111 ? "123456789012345600000001" : slot == 0x1001 ? "MTKTEST0000000000000001" : null;
            if (keyId == null) return head;
            head[0] = 0x02;
            bool aes = slot == 0x1111;
            return head.Concat(new byte[] { 0x54 }).Concat(Encoding.ASCII.GetBytes(aes ? "M3AN" : "K1TB")).Concat(new byte[] { (byte)(aes ? 0x04 : 0x02) })
                .Concat(new byte[aes ? 5 : 3]).Concat(new byte[] { (byte)keyId.Length }).Concat(Encoding.ASCII.GetBytes(keyId)).Concat(new byte[4]).Concat(Encoding.ASCII.GetBytes("20200101000000Z".PadRight(24, ' '))).ToArray();
        }

        /// <summary>
        /// A person swipes a card with these tracks (ASCII; an empty track was not read). The reader
        /// encrypts each track and the MagnePrint under the data key of the next KSN of its MSR
        /// DUKPT key and reports the card data.
        /// </summary>
        public void Swipe(string track1, string track2, string track3)
        {
            if (!HasMSR)
                throw new InvalidOperationException(Name + " has no magnetic stripe reader");
            var ksn = Stubs.TestDukpt.NextKSN(KeyKSN[0x22]);
            var key = Stubs.TestDukpt.DataKey(ksn);
            Func<string, string> encrypt = x => string.IsNullOrEmpty(x) ? "" : Hex(Stubs.TestDukpt.Cbc(key, Encoding.ASCII.GetBytes(x), true));
            var magnePrint = Stubs.TestDukpt.CbcMac(Stubs.TestDukpt.BDK, Encoding.ASCII.GetBytes(track2 ?? "")).Concat(Stubs.TestDukpt.CbcMac(Stubs.TestDukpt.BDK, Encoding.ASCII.GetBytes(track1 ?? ""))).ToArray();
            var card = new SimulatedCardData
            {
                Track1 = encrypt(track1), Track2 = encrypt(track2), Track3 = encrypt(track3),
                Track1Masked = Mask(track1), Track2Masked = Mask(track2), Track3Masked = Mask(track3),
                KSN = Hex(ksn), MagnePrintStatus = "00002000", MagnePrint = Hex(Stubs.TestDukpt.Cbc(key, magnePrint, true)),
            };
            Connection?.CardData(card);
        }

        /// <summary>
        /// The track masked by the ISO mask property (such as "04040Y": leading and trailing PAN
        /// digits kept).
        /// </summary>
        string Mask(string track)
        {
            string rule = Encoding.ASCII.GetString(Properties[0x07]);
            return Stubs.Ber.MaskTrack(track, int.Parse(rule.Substring(0, 2)), int.Parse(rule.Substring(2, 2)));
        }

        /// <summary>
        /// The reader goes off the bus, and comes back on it after RestartTime.
        /// </summary>
        void Restart(bool bootLoader = false, bool odmLoader = false)
        {
            Task.Run(async () =>
            {
                await Task.Delay(20);
                Present = false;
                InBootLoader = bootLoader;
                InOdmLoader = odmLoader;
                Tags.DropWritten();
                var connection = Connection;
                Connection = null;
                connection?.Dropped();
                await Task.Delay(RestartTime);
                Present = true;
            });
        }

        byte[] KeyInfo(byte key)
        {
            return DSN.Concat(KeyKSN[key]).Concat(KeyKCV[key]).ToArray();
        }

        /// <summary>
        /// A plain command "OP LL DATA"; the reply is "RC LL PAYLOAD".
        /// </summary>
        internal string Command(string command)
        {
            try
            {
                return Execute(Hex(command));
            }
            catch (Exception)
            {
                // data the reader cannot parse
                return "0100";
            }
        }

        string Execute(byte[] bytes)
        {
            byte op = bytes[0];
            byte[] data = bytes.Skip(2).Take(bytes.Length > 1 ? bytes[1] : 0).ToArray();
            byte[] payload = new byte[0];
            byte rc = 0x00;
            switch (op)
            {
                case 0x00:
                    // a read may carry a MAC after the property id
                    if ((data.Length == 1 || data.Length == 5) && Properties.ContainsKey(data[0])) payload = Properties[data[0]];
                    else rc = 0x01;
                    break;
                case 0x01:
                    // At security level 3 and up the card data rules (ISO mask, MSR encryption) carry a MAC.
                    if (data.Length >= 1 && Properties.ContainsKey(data[0])) Properties[data[0]] = data.Skip(1).Take(data.Length - 1 - (SecurityLevel >= 3 && (data[0] == 0x07 || data[0] == 0x54) ? 4 : 0)).ToArray();
                    else rc = 0x01;
                    break;
                case 0x02:
                    Restart();
                    break;
                case 0x09:
                    payload = KeyKSN[0x22];
                    break;
                case 0x15:
                    if (data.Length == 0) payload = new byte[] { SecurityLevel };
                    else if (data[0] >= 1 && data[0] <= 4 && data[0] >= SecurityLevel) SecurityLevel = data[0];
                    else rc = 0x01;
                    break;
                case 0x19:
                    // KSID (the serial), then the MSCK label at bytes 16 to 25
                    payload = Encoding.ASCII.GetBytes(Serial.PadRight(16, ' ').Substring(0, 16) + MSCKLabel);
                    break;
                case 0x20:
                    MSCKLabel = Encoding.ASCII.GetString(data, 0, 10);
                    break;
                case 0x21:
                case 0x22:
                case 0x41:
                    if (data.Length == 0) payload = KeyInfo(op);
                    else Load(op, data);
                    break;
                case 0xE6:
                    KeyKSN[0x22] = new byte[10];
                    KeyKSN[0x41] = new byte[10];
                    break;
                case 0x90:
                    rc = (byte)(InBootLoader ? 0x00 : 0x01);
                    break;
                case 0x91:
                case 0x96:
                    // a tDynamo changes between boot loader and main firmware without leaving the bus
                    if (MainProductId == 0x001C) InBootLoader = op == 0x91;
                    else Restart(op == 0x91);
                    break;
                case 0x68:
                    if (MainProductId != 0x001C) rc = 0x05;
                    else Restart(false, true);
                    break;
                case 0x60:
                case 0x61:
                case 0x62:
                case 0x66:
                case 0x67:
                    // the ODM boot loader: create, write up to 58 bytes, close, verify, write to flash
                    if (!InOdmLoader || (op != 0x60 && OdmImage == null)) rc = 0x01;
                    else if (op == 0x60) OdmImage = new List<byte>();
                    else if (op == 0x61) OdmImage.AddRange(data);
                    else if (op == 0x66 && OdmImage.Count <= 4) rc = 0x01;
                    else if (op == 0x67)
                    {
                        OdmFirmware = OdmImage.ToArray();
                        OdmImage = null;
                        Restart();
                    }
                    break;
                case 0x93:
                case 0x95:
                    rc = (byte)(InBootLoader && data[0] == 0x5A ? 0x00 : 0x01);
                    if (op == 0x93 && rc == 0) Pages.Clear();
                    break;
                case 0x94:
                    // 5A or 5B (with CRC), address (4), page (32) [CRC (2)]
                    // the flash holds 1 MB: a page beyond it is refused
                    if (!InBootLoader || (data[0] == 0x5B) != (data.Length == 39) || data[1] != 0 || data[2] >= 0x10) rc = 0x01;
                    else Pages[(uint)(data[1] << 24 | data[2] << 16 | data[3] << 8 | data[4])] = data.Skip(5).Take(32).ToArray();
                    break;
                default:
                    rc = 0x05;
                    break;
            }
            return Hex(new byte[] { rc, (byte)payload.Length }.Concat(payload));
        }

        /// <summary>
        /// An extended command "CCCC LLLL DATA"; the reply is "SSSS LLLL DATA".
        /// </summary>
        internal string ExtendedCommand(string command)
        {
            try
            {
                return ExecuteExtended(Hex(command));
            }
            catch (Exception)
            {
                // data the reader cannot parse
                return "00030000";
            }
        }

        string ExecuteExtended(byte[] bytes)
        {
            string code = Hex(bytes.Take(2));
            byte[] data = bytes.Skip(4).Take(bytes[2] << 8 | bytes[3]).ToArray();
            int status = 0;
            byte[] reply = new byte[0];
            switch (code)
            {
                case "0305":
                case "0307":
                case "0312":
                case "0309":
                    {
                        // 00 slot mode db DSN(16) [FA{tags}] MAC
                        int slot = data[1], mode = data[2], db = data[3];
                        string kind = code == "0305" ? "0306" : code == "0307" ? "0308" : code == "0312" ? "0313" : "030A";
                        var tags = mode == 0x01 ? Stubs.Ber.Items(Stubs.Ber.ValueOf(Stubs.Ber.First(data.Skip(20).ToArray()))) : new List<byte[]>();
                        // a CAPK for slot FF goes to the slot of the same key, or else the first free one
                        if (code == "0309" && slot == 0xFF)
                        {
                            var slots = Enumerable.Range(1, 51);
                            slot = slots.Where(x => Tags.Slot(kind, db, x, true).Take(2).SequenceEqual(tags.Take(2), new Stubs.BytesComparer())).Concat(slots.Where(x => Tags.Slot(kind, db, x, true).Count == 0)).First();
                        }
                        if (code == "0305" && mode == 0xFF)
                            ResetDatabases(db);
                        else if (code == "0309" && mode == 0x00)
                            Tags.Empty(kind, db);
                        else if (code == "0309")
                            Tags.Write(kind, db, slot, tags.All(x => Stubs.Ber.ValueOf(x).SequenceEqual(new byte[] { 0 })) ? new byte[0][] : tags.ToArray(), true);
                        else
                            Tags.Write(kind, db, slot, tags, false);
                        break;
                    }
                case "0306":
                case "0308":
                case "0313":
                case "030A":
                    {
                        // slot mode db [FA{tags}]: mode 0F reads the whole slot
                        int slot = data[0], mode = data[1], db = data[2];
                        var items = Tags.Slot(code, db, slot);
                        if (mode != 0x0F)
                        {
                            var wanted = Stubs.Ber.TagNames(Stubs.Ber.ValueOf(Stubs.Ber.Items(data.Skip(3).ToArray())[0]));
                            items = items.Where(x => wanted.Contains(Stubs.Ber.TagOf(x))).ToList();
                        }
                        if (code == "030A" && items.Count == 0) status = 0x0001;
                        reply = new byte[] { (byte)slot, (byte)db }.Concat(Tlv("FA", items.SelectMany(x => x).ToArray())).ToArray();
                        break;
                    }
                case "0300":
                    if (!Transaction.Start(data, DSN, KeyKSN[0x21])) status = 0x0001;
                    break;
                case "0302":
                    Transaction.Choose(data);
                    break;
                case "0303":
                    // 2-byte length, F9{...}, padding
                    if (!Transaction.Answer(data.Skip(2).ToArray())) status = 0x0001;
                    break;
                case "0304":
                    Transaction.Stop();
                    break;
                case "0310":
                    // 00 db DSN(16) index MAC(4)
                    break;
                case "0703":
                    reply = KeySlot(data[0] << 8 | data[1]);
                    break;
                case "030B":
                    reply = Encoding.ASCII.GetBytes("K" + Hex(data) + " 1.00");
                    break;
                case "030C":
                    {
                        // 00 DSN(16) MM DD hh mm ss 00 YY MAC(4)
                        var t = data.Skip(17).Take(7).ToArray();
                        Clock = new DateTime(2008 + t[6], t[0], t[1], t[2], t[3], t[4]);
                        break;
                    }
                case "030D":
                    reply = new byte[] { (byte)Clock.Month, (byte)Clock.Day, (byte)Clock.Hour, (byte)Clock.Minute, (byte)Clock.Second, 0, (byte)(Clock.Year - 2008) };
                    break;
                case "030E":
                    Tags.Commit(data[0]);
                    break;
                default:
                    status = 0x0002;
                    break;
            }
            return Hex(new byte[] { (byte)(status >> 8), (byte)status, (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply));
        }
    }
}
