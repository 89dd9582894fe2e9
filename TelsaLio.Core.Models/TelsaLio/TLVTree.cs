/*
 * Builds a tree of TLV nodes from hex or byte data. TLVTree.Parse reads a flat list of TLV items
 * and wraps each in a TLVTreeNode. A node whose tag is constructed parses its own value again
 * through TLVTree.Parse, so recursion continues down to primitive nodes, whose Children stay null.
 * An optional description retriever is passed to every child and supplies each node's Description.
 * Two IEqualityComparer helpers test equality through CompareTo or a supplied function.
 */
using TelsaLio;
using TelsaLio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio
{
    public class TLVTreeNode : TLV
    {
        public List<TLVTreeNode> Children;

        public string Description => DescriptionRetriever == null ? "" : DescriptionRetriever.GetValueDescription(this.Tag, this.Value);

        public IDescriptionRetriever DescriptionRetriever { get; set; }

        public override bool IsConstructed
        {
            get
            {
                // Tag DF0F, matched case-insensitively, counts as constructed whatever the base
                // classification says, so its value is parsed into children.
                if(string.Compare(Tag,"DF0F", true) == 0)
                {
                    return true;
                }
                return base.IsConstructed;
            }
        }

        public override string Value
        {
            get
            {
                if (IsConstructed)
                {
                    // A constructed node's Value is rebuilt by joining the string form of its
                    // children, so it follows the children rather than the string first parsed.
                    return string.Join("", Children);
                }
                else
                {
                    return second;
                }
            }

            set
            {
                // Setting Value on a constructed node is ignored; its content changes only through
                // its children.
                if (!IsConstructed)
                {
                    this.second = value;
                }
            }
        }

        public TLVTreeNode(TLV tlv, IDescriptionRetriever descritor = null) : base(tlv.Tag, tlv.Value, -1)
        {
            DescriptionRetriever = descritor;
            if (IsConstructed)
            {
                Children = TLVTree.Parse(tlv.Value, descritor).ToList();
            }
            else
            {
                Children = null;
            }
        }

        public TLVTreeNode(string tag, string value,int length = -1, IDescriptionRetriever descriptor = null) : base(tag, value, length)
        {
            this.DescriptionRetriever = descriptor;
            if (IsConstructed)
            {
                Children = TLVTree.Parse(value, descriptor).ToList();
            }
            else
            {
                Children = null;
            }
        }
    }

    public class TLVTree
    {
        public static TLVTreeNode[] Parse(byte[] data, IDescriptionRetriever descritor = null)
        {
            return TLV.parseTLVDataFlat(data).Select(x=> new TLVTreeNode(x,descritor)).ToArray();
        }
        
        public static TLVTreeNode[] Parse(string data,IDescriptionRetriever descritor = null)
        {
            return Parse(utils.HexStringToByteArray(data),descritor);
        }

    }


    class Equalizer<T> : IEqualityComparer<T> where T : IComparable<T>
    {
        public bool Equals(T x, T y)
        {
            return x.CompareTo(y) == 0;
        }

        /// <summary>
        /// Hash codes come from ToString, so values that compare equal must also give the same
        /// string, or hash-based collections will not find them; the same holds for Comparer below.
        /// </summary>
        public int GetHashCode(T obj)
        {
            return obj.ToString().GetHashCode();
        }
    }
    public class Comparer<T> : IEqualityComparer<T>
    {

        protected Func<T, T, int> comparer;
        public Comparer(Func<T, T, int> comparer)
        {
            this.comparer = comparer;
        }
        public bool Equals(T x, T y)
        {
            return comparer(x, y) == 0;
        }

        public int GetHashCode(T obj)
        {
            return obj.ToString().GetHashCode();
        }

        public static implicit operator Comparer<T>(Func<T, T, int> f)
        {
            return new Comparer<T>(f);
        }

      
    }
}
