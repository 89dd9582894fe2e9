/*
 * Exposes a TLV tree node as an IL2ConfigureItem. Name and Value read through to the node's Tag
 * and Value, and their setters discard anything assigned. UpdateValue pushes this item to
 * whichever callback is registered.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public partial class TLVTreeNodeConfigureItem : IL2ConfigureItem
    {
        private TLVTreeNode node;
        public TLVTreeNodeConfigureItem(TLVTreeNode node)
        {
            this.node = node;
        }
        public Action<object> UpdateAction { get; set; }
        /// <summary>
        /// The empty setter means assigning Name or Value has no effect; the node has to be changed
        /// instead.
        /// </summary>
        public string Name { get { return node.Tag;} set { } }
        public string Value {
            get { return node.Value; }
            set { }
        }

        public string Description { get; set; }

        /// <summary>
        /// The node is already in memory: Load and Save have nothing to do.
        /// </summary>
        public Task<IResult> Load(object HSM)
        {
            return Task.FromResult<IResult>(new SuccessResult(node.Value));
        }

        public Task<IResult> Save(object HSM)
        {
            return Task.FromResult<IResult>(new SuccessResult(node.Value));
        }

        public void UpdateValue()
        {
            // Passes this item to the callback; does nothing when no callback is set.
            UpdateAction?.Invoke(this);
        }
    }
}
