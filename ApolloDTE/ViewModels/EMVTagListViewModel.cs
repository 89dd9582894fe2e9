/*
 * Holds the rows of the tag table. SetTags turns TLV entries into TagItem rows that carry a length
 * and a description, and Clear empties the table; each change is announced under Tags.
 */
using TelsaLio;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ApolloDTE.ViewModels
{
    public class EMVTagListViewModel : INotifyPropertyChanged
    {
        public IEnumerable<TagItem> Tags { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Change(string Property) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property)); }
        internal void SetTags(IEnumerable<TLV> tags)
        {
            // Select is lazy, so the rows are rebuilt each time Tags is enumerated.
            Tags = tags.Select(x => new TagItem(x));
            Change("Tags");
        }
        internal void Clear()
        {
            Tags = null;
            Change("Tags");
        }
        public class TagItem
        {
            public string Tag { get; set; }
            public string Length { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }
            internal TagItem(TLV tag)
            {
                Tag = tag.Tag;
                Value = tag.Value;
                // Counts two value characters per byte, so a 12-character value shows 6; an odd
                // final character is dropped by integer division.
                Length = (tag.Value.Length/2).ToString ();
                Description = Global.GetTagDesc(Tag);
            }
        }
    }
}
