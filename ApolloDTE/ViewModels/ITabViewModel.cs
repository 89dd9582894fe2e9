/*
 * Base for the tabs: a title, an Enabled flag fixed at true, change notification, and an
 * AttachDevice hook that does nothing unless it is overridden.
 */
using TelsaLio.Core.Models;
using System.ComponentModel;

namespace ApolloDTE.ViewModels
{
    class ITabViewModel : INotifyPropertyChanged
    {
        public string Title { get; internal set; }
        public bool Enabled { get { return true; } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void Change(string Property = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property)); }
        public virtual void AttachDevice(IDevice Device) { }
    }
}
