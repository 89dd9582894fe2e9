/*
 * Declares the bindable state of a CA public key tab: database and operation choices, commands,
 * key list, selection and log. These are plain auto-properties that raise no change notices, plus
 * an ICAPKAccess handle for derived classes.
 */
using TelsaLio.Core.Models;
using System.Collections.Generic;

namespace ApolloDTE.ViewModels
{
    class ICAPKViewModel : ITabViewModel
    {
        protected ICAPKAccess _capk { get; set; }
        public IEnumerable<KeyValuePair<string, int>> Databases { get; set; }
        public KeyValuePair<string, int> SelectedDatabase { get; set; }
        public IEnumerable<string> Operations { get; set; }
        public string SelectedOperation { get; set; }
        public BaseCommand SendCommand { get; set; }
        public BaseCommand LoadFromFileCommand { get; set; }
        public BaseCommand VerifyWithFileCommand { get; set; }
        public IEnumerable<object> CaKeys { get; set; }
        public object SelectedCaKey { get; set; }
        public string Log { get; set; }

    }
}
