// Part of the stand-ins: BER-TLV helpers and the tag and CAPK databases of the simulated
// readers, with writes that take effect only when their database is committed.
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public static class Ber
    {
        public static byte[] Tlv(string tag, byte[] value)
        {
            var length = value.Length < 128 ? new byte[] { (byte)value.Length } : value.Length < 256 ? new byte[] { 0x81, (byte)value.Length } : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
            return TestDukpt.Hex(tag).Concat(length).Concat(value).ToArray();
        }

        static int TagLength(byte[] data, int start)
        {
            int i = start;
            if ((data[i++] & 0x1F) == 0x1F)
                while ((data[i++] & 0x80) != 0) ;
            return i - start;
        }

        /// <summary>
        /// The top-level items of BER-TLV data, each with its tag and length.
        /// </summary>
        public static List<byte[]> Items(byte[] data)
        {
            var items = new List<byte[]>();
            for (int i = 0; i < data.Length;)
            {
                int start = i;
                i += TagLength(data, i);
                int length = data[i++];
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    while (count-- > 0) length = length << 8 | data[i++];
                }
                if (i + length > data.Length) throw new System.ArgumentException("TLV data ends inside an item");
                i += length;
                items.Add(data.Skip(start).Take(i - start).ToArray());
            }
            return items;
        }

        /// <summary>
        /// The first item of the data; what follows it is not read.
        /// </summary>
        public static byte[] First(byte[] data)
        {
            int i = TagLength(data, 0);
            int count = data[i] > 0x80 ? data[i] & 0x7F : 0;
            int length = count == 0 ? data[i] : data.Skip(i + 1).Take(count).Aggregate(0, (a, b) => a << 8 | b);
            return data.Take(i + 1 + count + length).ToArray();
        }

        public static string TagOf(byte[] item)
        {
            return TestDukpt.Hex(item.Take(TagLength(item, 0)).ToArray());
        }

        public static byte[] ValueOf(byte[] item)
        {
            int i = TagLength(item, 0);
            int skip = item[i] > 0x80 ? 1 + (item[i] & 0x7F) : 1;
            return item.Skip(i + skip).ToArray();
        }

        /// <summary>
        /// The value of the first item with the tag, looked for inside constructed items too; null
        /// when there is none.
        /// </summary>
        public static byte[] Find(byte[] data, string tag)
        {
            foreach (var item in Items(data))
            {
                if (TagOf(item) == tag) return ValueOf(item);
                var inner = (item[0] & 0x20) != 0 ? Find(ValueOf(item), tag) : null;
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// The PAN digits of a track between the leading and trailing ones kept become '0'.
        /// </summary>
        public static string MaskTrack(string track, int leading, int trailing)
        {
            if (string.IsNullOrEmpty(track)) return "";
            int start = track.IndexOfAny("0123456789".ToCharArray());
            int end = start < 0 ? -1 : track.IndexOfAny("^=".ToCharArray(), start);
            if (start < 0 || end < 0) return track;
            var pan = track.Substring(start, end - start).ToCharArray();
            for (int i = leading; i < pan.Length - trailing; i++) pan[i] = '0';
            return track.Substring(0, start) + new string(pan) + track.Substring(end);
        }

        /// <summary>
        /// A list of bare tags, such as "9F1A5F2A", split into the tags.
        /// </summary>
        public static List<string> TagNames(byte[] data)
        {
            var names = new List<string>();
            for (int i = 0; i < data.Length; i += TagLength(data, i))
                names.Add(TestDukpt.Hex(data.Skip(i).Take(TagLength(data, i)).ToArray()));
            return names;
        }
    }

    /// <summary>
    /// Slots of TLV items by kind, database and slot.
    /// </summary>
    public class TagStore
    {
        readonly Dictionary<string, List<byte[]>> Committed = new Dictionary<string, List<byte[]>>();
        readonly Dictionary<string, List<byte[]>> Written = new Dictionary<string, List<byte[]>>();

        static string Key(string kind, int database, int slot)
        {
            return kind + "/" + database + "/" + slot;
        }

        /// <summary>
        /// What a slot holds: as committed, or with the writes not yet committed.
        /// </summary>
        public List<byte[]> Slot(string kind, int database, int slot, bool written = false)
        {
            string key = Key(kind, database, slot);
            return written && Written.TryGetValue(key, out var list) ? list : Committed.TryGetValue(key, out list) ? list : new List<byte[]>();
        }

        /// <summary>
        /// Sets a committed slot, as the reader's defaults do.
        /// </summary>
        public void Set(string kind, int database, int slot, params byte[][] items)
        {
            Committed[Key(kind, database, slot)] = items.ToList();
        }

        /// <summary>
        /// Adds or replaces items by tag, or replaces the whole slot.
        /// </summary>
        public void Write(string kind, int database, int slot, IEnumerable<byte[]> items, bool replace)
        {
            var list = replace ? new List<byte[]>() : Slot(kind, database, slot, true).ToList();
            foreach (var item in items)
            {
                int index = list.FindIndex(x => Ber.TagOf(x) == Ber.TagOf(item));
                if (index >= 0) list[index] = item; else list.Add(item);
            }
            Written[Key(kind, database, slot)] = list;
        }

        /// <summary>
        /// Empties every slot of a kind in a database, on commit.
        /// </summary>
        public void Empty(string kind, int database)
        {
            foreach (var key in Committed.Keys.Where(x => x.StartsWith(kind + "/" + database + "/")).ToList())
                Written[key] = new List<byte[]>();
        }

        public void Commit(int database)
        {
            foreach (var key in Written.Keys.Where(x => x.Split('/')[1] == database.ToString()).ToList())
            {
                Committed[key] = Written[key];
                Written.Remove(key);
            }
        }

        /// <summary>
        /// Drops a database, or every database and the writes not committed.
        /// </summary>
        public void Clear(int? database = null)
        {
            foreach (var key in Committed.Keys.Concat(Written.Keys).Where(x => database == null || x.Split('/')[1] == database.ToString()).ToList())
            {
                Committed.Remove(key);
                Written.Remove(key);
            }
        }

        public void DropWritten()
        {
            Written.Clear();
        }
    }

    public class BytesComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y) { return x.SequenceEqual(y); }
        public int GetHashCode(byte[] obj) { return obj.Length; }
    }
}
