using System;
using System.Windows;
using System.Windows.Controls;

namespace TelsaLio.Core.Models
{
    public partial class TLVTreeNodeConfigureItem : IL2ConfigureItem
    {
        private TLVTreeNode node;
        /// <summary>
        /// Read-only view of a TLV tree node; setters do nothing.
        /// </summary>
        public TLVTreeNodeConfigureItem(TLVTreeNode node)
        {
            this.node = node;
        }
        public Action<object> UpdateAction { get; set; }
        public string Name { get { return node.Tag;} set { } }
        public string Value {
            get { return node.Value; }
            set { }
        }

        public string Description { get; set; }
    }
}
