// Stand-in for the oDynamo reader behind the oDynamo reader SDK: a simulated bus with one
// reader, which answers the TLV messages (C0 kind, C1 group, C2 command, C3 result, C4 payload)
// from its state: serial, firmware version, key names, the tag databases with commit, the CAPK
// slots, the MSR DUKPT key, the PIN pad key exchange and the EMV transaction. It takes big-block writes block by block and sends a long reply as big blocks.
// Its replies are upper-case hex and always carry C3. MACs are accepted without being checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Stubs;

namespace MTCMS
{
    public class SimulatedODynamoReader
    {
        static readonly List<SimulatedODynamoReader> Bus = new List<SimulatedODynamoReader>
        {
            new SimulatedODynamoReader("oDynamo", "B5D0006"),
        };

        /// <summary>
        /// The reader of that name on the bus, for what a person does to it.
        /// </summary>
        public static SimulatedODynamoReader Get(string name)
        {
            return Bus.First(x => x.Name == name);
        }

        internal static List<MTDeviceInformation> List(MTConnectionType type)
        {
            return Bus.Where(x => type == MTConnectionType.MT_CONNECTION_TYPE_USBHID).Select(x => new MTDeviceInformation { Name = x.Name, Id = x.Serial, Address = "USB#" + x.Serial }).ToList();
        }

        internal static SimulatedODynamoReader Find(MTConnectionType type, string address)
        {
            return Bus.FirstOrDefault(x => type == MTConnectionType.MT_CONNECTION_TYPE_USBHID && "USB#" + x.Serial == address);
        }

        public string Name { get; }
        public string Serial { get; }
        internal MTDevice Connection;

        /// <summary>
        /// Replies longer than this many bytes go out as big blocks.
        /// </summary>
        public int BigBlockReplySize { get; } = 200;

        readonly Dictionary<byte, string> KeyNames = new Dictionary<byte, string> { { 0x00, "EMVKEY01" }, { 0x02, "MSRKEY01" } };
        readonly TagStore Tags = new TagStore();
        byte[] MSRKSN = TestDukpt.Hex("FFFF9876543210E00000");
        byte[] LastCard;
        byte[] KeyExchangeToken, LinkKey;

        /// <summary>
        /// The EMV transaction, with the card a person presents (CardApplications).
        /// </summary>
        public SimulatedTransaction Transaction { get; }
        List<byte> bigBlock;
        int bigBlockSize;

        SimulatedODynamoReader(string name, string serial)
        {
            Name = name;
            Serial = serial;
            var commands = new System.Collections.Generic.Dictionary<string, string> { { "Display", "81" }, { "Select", "82" }, { "ARQC", "83" }, { "Result", "84" } };
            Transaction = new SimulatedTransaction((kind, data) => Reply(Message("03", "07", commands[kind], "00", data)));
            ResetDatabase();
        }

        void ResetDatabase()
        {
            Tags.Clear(0);
            Tags.Set("reader", 0, 1, Ber.Tlv("DFDF21", new byte[] { 0x04 }), Ber.Tlv("9F1A", TestDukpt.Hex("0840")), Ber.Tlv("9F35", TestDukpt.Hex("22")));
            for (int slot = 1; slot <= 4; slot++)
                Tags.Set("application", 0, slot, Ber.Tlv("9F06", TestDukpt.Hex("A000000003101" + slot)), Ber.Tlv("9F09", TestDukpt.Hex("0002")));
        }

        static string Message(string kind, string group, string command, string result, byte[] payload)
        {
            var message = Ber.Tlv("C0", TestDukpt.Hex(kind)).Concat(Ber.Tlv("C1", TestDukpt.Hex(group))).Concat(Ber.Tlv("C2", TestDukpt.Hex(command))).Concat(Ber.Tlv("C3", TestDukpt.Hex(result)));
            return TestDukpt.Hex(payload == null ? message.ToArray() : message.Concat(Ber.Tlv("C4", payload)).ToArray());
        }

        /// <summary>
        /// A message from the host; each reply goes back to the connection.
        /// </summary>
        internal void Receive(string data)
        {
            // the items up to the first one that does not parse
            var bytes = TestDukpt.Hex(data);
            var items = new Dictionary<string, byte[]>();
            try
            {
                for (int i = 0; i < bytes.Length;)
                {
                    var item = Ber.First(bytes.Skip(i).ToArray());
                    i += item.Length;
                    if (i > bytes.Length) break;
                    items[Ber.TagOf(item)] = Ber.ValueOf(item);
                }
            }
            catch (Exception) { }
            string group = TestDukpt.Hex(items["C1"]), command = TestDukpt.Hex(items["C2"]);
            byte[] payload = items.ContainsKey("C4") ? items["C4"] : new byte[0];
            if (group == "01" && command == "10")
            {
                ReceiveBlock(payload);
                return;
            }
            string result = "00";
            byte[] reply = null;
            try
            {
                reply = Execute(group, command, payload);
            }
            catch (Exception)
            {
                result = "01";
            }
            Reply(Message("02", group, command, result, reply));
        }

        void ReceiveBlock(byte[] payload)
        {
            int index = payload[0] | payload[1] << 8;
            if (index == 0)
            {
                bigBlock = new List<byte>();
                bigBlockSize = BitConverter.ToInt32(payload, 4);
            }
            else
            {
                bigBlock.AddRange(payload.Skip(4).Take(payload[2] | payload[3] << 8));
            }
            Reply(Message("02", "01", "10", "00", null));
            if (index != 0 && bigBlock.Count == bigBlockSize)
            {
                Receive(TestDukpt.Hex(bigBlock.ToArray()));
            }
        }

        /// <summary>
        /// A reply over BigBlockReplySize goes out as the 030110 blocks of a big block.
        /// </summary>
        void Reply(string message)
        {
            byte[] bytes = TestDukpt.Hex(message);
            if (bytes.Length <= BigBlockReplySize)
            {
                Connection?.Send(message);
                return;
            }
            Connection?.Send(Message("03", "01", "10", "00", new byte[] { 0, 0, 0, 4 }.Concat(BitConverter.GetBytes(bytes.Length)).ToArray()));
            for (int i = 0; i * 48 < bytes.Length; i++)
            {
                var piece = bytes.Skip(i * 48).Take(48).ToArray();
                Connection?.Send(Message("03", "01", "10", "00", BitConverter.GetBytes((ushort)(i + 1)).Concat(BitConverter.GetBytes((ushort)piece.Length)).Concat(piece).ToArray()));
            }
        }

        /// <summary>
        /// A person swipes a card with these tracks (ASCII): the reader encrypts DF41/DF42/DF43 (an
        /// empty track is left out)
        /// under the data key of the next KSN of its MSR DUKPT key, keeps the card data for
        /// GetMSRData and notifies the card state.
        /// </summary>
        public void Swipe(string track1, string track2, string track3)
        {
            TestDukpt.NextKSN(MSRKSN);
            var tracks = new[] { track1, track2, track3 }.Select(x => Encoding.ASCII.GetBytes(x ?? "")).ToArray();
            var clear = new[] { "DF41", "DF42", "DF43" }.Zip(tracks, (tag, track) => track.Length == 0 ? new byte[0] : Ber.Tlv(tag, track)).SelectMany(x => x).ToArray();
            Func<string, byte[]> mask = x => Encoding.ASCII.GetBytes(Ber.MaskTrack(x, 6, 4));
            LastCard = Ber.Tlv("DFDF31", mask(track1)).Concat(Ber.Tlv("DFDF33", mask(track2))).Concat(Ber.Tlv("DFDF35", mask(track3)))
                .Concat(Ber.Tlv("DFDF56", MSRKSN)).Concat(Ber.Tlv("DFDF51", new byte[] { 0x80 })).Concat(Ber.Tlv("DFDF59", TestDukpt.Cbc(TestDukpt.DataKey(MSRKSN), clear, true))).ToArray();
            Reply(Message("03", "04", "11", "00", new byte[] { 0x01 }));
        }

        /// <summary>
        /// The reply payload of a request, or null for none; an exception makes the result 01.
        /// </summary>
        byte[] Execute(string group, string command, byte[] data)
        {
            byte[] dsn = Encoding.ASCII.GetBytes(Serial);
            switch (group + command)
            {
                case "0150":
                    return null;
                case "0028":
                    return dsn;
                case "0016":
                    return Encoding.ASCII.GetBytes(Name + " 1.00");
                case "020E":
                    {
                        var name = KeyNames.TryGetValue(data[0], out var n) ? n : "";
                        return new byte[] { 0x00, (byte)(name.Length > 0 ? 1 : 0), 0x00 }.Concat(Encoding.ASCII.GetBytes(name.PadRight(16, '\0'))).ToArray();
                    }
                case "0706":
                case "0708":
                    {
                        // slot mode db [FA{tag names}]: mode 0F reads the whole slot
                        string kind = command == "06" ? "reader" : "application";
                        var items = Tags.Slot(kind, data[2], data[0]);
                        if (data[1] != 0x0F)
                        {
                            var wanted = Ber.TagNames(Ber.ValueOf(Ber.Items(data.Skip(3).ToArray())[0]));
                            items = items.Where(x => wanted.Contains(Ber.TagOf(x))).ToList();
                        }
                        return new byte[] { data[0], data[2] }.Concat(Ber.Tlv("FA", items.SelectMany(x => x).ToArray())).ToArray();
                    }
                case "0705":
                case "0707":
                    {
                        // 00 slot 01 db DSN FA{tags} MAC(4); a reader write with FF resets the database
                        if (data[2] == 0xFF)
                        {
                            ResetDatabase();
                            return null;
                        }
                        var fa = data.Skip(4 + dsn.Length).Take(data.Length - 8 - dsn.Length).ToArray();
                        Tags.Write(command == "05" ? "reader" : "application", data[3], data[1], Ber.Items(Ber.ValueOf(Ber.Items(fa)[0])), false);
                        return null;
                    }
                case "070E":
                    Tags.Commit(data[0]);
                    return null;
                case "0412":
                    return LastCard ?? throw new InvalidOperationException("no card swiped");
                case "0700":
                    if (!Transaction.Start(data, dsn, MSRKSN)) throw new InvalidOperationException("a transaction runs");
                    return null;
                case "0702":
                    Transaction.Choose(data);
                    return null;
                case "0703":
                    if (!Transaction.Answer(data)) throw new InvalidOperationException("no ARQC waits");
                    return null;
                case "0704":
                    Transaction.Stop();
                    return null;
                case "020A":
                    // 00020000 and the host's token; the reply is the reader's token
                    if (data.Length <= 4) throw new ArgumentException("no token");
                    KeyExchangeToken = TestDukpt.CbcMac(TestDukpt.BDK, data.Skip(4).ToArray());
                    LinkKey = null;
                    return KeyExchangeToken;
                case "020D":
                    // the link key (16 bytes) after a token exchange; the reply is its KCV
                    if (KeyExchangeToken == null || data.Length != 16) throw new InvalidOperationException("no token exchanged");
                    LinkKey = data;
                    return TestDukpt.Cbc(LinkKey, new byte[8], true).Take(3).ToArray();
                case "020C":
                    // the PIN encryption key, under the link key
                    if (LinkKey == null || data.Length <= 4) throw new InvalidOperationException("no link key loaded");
                    return null;
                case "0709":
                    {
                        // MAC type, slot, operation, db ...: slot FF with operation 00 clears every key
                        if (data[1] != 0xFF || data[2] != 0x00) throw new NotSupportedException();
                        Tags.Empty("capk", data[3]);
                        Tags.Commit(data[3]);
                        return null;
                    }
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
