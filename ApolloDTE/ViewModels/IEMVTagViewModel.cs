/*
 * Base state for an EMV tag tab: the tag list, log, commands, database, slot and operation
 * choices, and the tag text to read or write. These auto-properties raise no change notices;
 * ApolloEMVTagsTabViewModel hides SelectedDatabase and SelectedOperation with versions that
 * notify.
 */
using TelsaLio.Core.Models;
using System.Collections.Generic;

namespace ApolloDTE.ViewModels
{
    class IEMVTagViewModel : ITabViewModel
    {
        public EMVTagListViewModel Tags { get; set; }
        public string Log { get; set; }
        public BaseCommand ClearCommand { get; set; }
        public BaseCommand SendCommand { get; set; }

        public IEnumerable<KeyValuePair<string, int>> Databases { get; set; }
        public KeyValuePair<string, int> SelectedDatabase { get; set; }
        public IEnumerable<int> Slots { get; set; }
        public int SelectedSlot { get; set; }
        public IEnumerable<string> Operations { get; set; }
        public string SelectedOperation { get; set; }
        public string TagToAccess { get; set; }
        public BaseCommand ResetDatabaseCommand { get; set; }
        public BaseCommand LoadFromFileCommand { get; set; }
        public BaseCommand VerifyWithFileCommand { get; set; }
    }
}
