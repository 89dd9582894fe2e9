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
            new SimulatedV5Reader(MTConnectionType.USB, 0x001A, "mDynamo", "B5M0005"),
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
            return Bus.Where(x => x.Type == type && x.Present).Select(x => new MTDeviceInformation { Name = x.Name, Address = x.Address, Id = x.Serial, ProductId = x.ProductId }).ToList();
        }

        internal static SimulatedV5Reader Find(MTConnectionType type, string address)
        {
            return Bus.FirstOrDefault(x => x.Type == type && x.Present && (x.Address == address || x.Name == address));
        }

        public string Name { get; }
        public string Serial { get; }
        public int ProductId { get; }
        public MTConnectionType Type { get; }
        public string Address => string.Format("{0}#PID_{1:X4}#{2}", Type, ProductId, Serial);
        public bool Present { get; private set; } = true;
        internal MTSCRA Connection;

        /// <summary>
        /// How long a reset or a jump between boot loader and main firmware keeps the reader off the bus.
        /// </summary>
        public int RestartTime { get; set; } = 1000;

        readonly Dictionary<byte, byte[]> Properties = new Dictionary<byte, byte[]>();
        byte SecurityLevel = 3;
        byte[] UIKeyKSN = TestKSN("00001");
        byte[] MSRKeyKSN = TestKSN("00001");
        DateTime Clock = new DateTime(2020, 1, 1);
        readonly Stubs.TagStore Tags = new Stubs.TagStore();

        SimulatedV5Reader(MTConnectionType type, int productId, string name, string serial)
        {
            Type = type;
            ProductId = productId;
            Name = name;
            Serial = serial;
            Properties[0x00] = Encoding.ASCII.GetBytes(name + " 1.00");
            Properties[0x01] = Encoding.ASCII.GetBytes(serial);
            Properties[0x02] = new byte[] { 0x01 };
            Properties[0x03] = Encoding.ASCII.GetBytes(serial);
            Properties[0x07] = Encoding.ASCII.GetBytes("04040Y");
            Properties[0x54] = new byte[] { 0x01 };
            ResetDatabases();
        }

        static byte[] TestKSN(string counter)
        {
            return Hex("FFFF9876543210E" + counter);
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
        /// The reader goes off the bus, and comes back on it after RestartTime.
        /// </summary>
        void Restart()
        {
            Task.Run(async () =>
            {
                await Task.Delay(20);
                Present = false;
                Tags.DropWritten();
                var connection = Connection;
                Connection = null;
                connection?.Dropped();
                await Task.Delay(RestartTime);
                Present = true;
            });
        }

        byte[] KeyInfo(byte[] ksn)
        {
            return DSN.Concat(ksn).Concat(Stubs.TestDukpt.CbcMac(Stubs.TestDukpt.TransactionKey(Stubs.TestDukpt.BDK, ksn), new byte[8]).Take(3)).ToArray();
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
                    if (data.Length == 1 && Properties.ContainsKey(data[0])) payload = Properties[data[0]];
                    else rc = 0x01;
                    break;
                case 0x01:
                    if (data.Length >= 1 && Properties.ContainsKey(data[0])) Properties[data[0]] = data.Skip(1).ToArray();
                    else rc = 0x01;
                    break;
                case 0x02:
                    Restart();
                    break;
                case 0x09:
                    payload = MSRKeyKSN;
                    break;
                case 0x15:
                    if (data.Length == 0) payload = new byte[] { SecurityLevel };
                    else if (data[0] >= 1 && data[0] <= 4 && data[0] >= SecurityLevel) SecurityLevel = data[0];
                    else rc = 0x01;
                    break;
                case 0x19:
                    payload = Encoding.ASCII.GetBytes(Serial.PadRight(16, ' ').Substring(0, 16) + "MSCK" + Serial.Substring(Serial.Length - 6));
                    break;
                case 0x21:
                    payload = KeyInfo(UIKeyKSN);
                    break;
                case 0x22:
                case 0x41:
                    payload = KeyInfo(MSRKeyKSN);
                    break;
                case 0xE6:
                    MSRKeyKSN = new byte[10];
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
                        // 00 slot mode db DSN(16) [FA{tags}] MAC(4)
                        int slot = data[1], mode = data[2], db = data[3];
                        string kind = code == "0305" ? "0306" : code == "0307" ? "0308" : code == "0312" ? "0313" : "030A";
                        var tags = data.Length > 24 ? Stubs.Ber.Items(Stubs.Ber.ValueOf(Stubs.Ber.Items(data.Skip(20).Take(data.Length - 24).ToArray())[0])) : new List<byte[]>();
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
