/*
 * Holds the busy and syncing flags as bindable properties whose setters raise PropertyChanged, so
 * bound views update; Global reads and writes the syncing flag through the GlobalNotifier resource
 * key.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TimesheetExpress
{
    public sealed class GlobalNotifier : INotifyPropertyChanged
    {
        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            // The event is raised on every assignment, even when the value has not changed.
            set { isBusy = value; NotifyPropertyChanged(); }
        }

        bool isSyncing;
        public bool IsSyncing
        {
            get { return isSyncing; }
            set { isSyncing = value; NotifyPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
