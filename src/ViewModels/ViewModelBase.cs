/*
 * Base of the view models: the shared database handle, the busy and loaded flags pages use to
 * avoid running one action twice, and a semaphore that keeps background syncs of one view model
 * from overlapping.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using TimesheetExpress.Database;

namespace TimesheetExpress.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        bool isBusy;

        public Data DB { get { return Global.DB; } }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsLoaded { get; set; }

        public SemaphoreSlim SyncSemaphore { get; } = new SemaphoreSlim(1, 1);

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
