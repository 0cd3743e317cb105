/*
 * Busy message with a spinner, shown while the page works; only the page can close it.
 */
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;

namespace TimesheetExpress.ViewPopups
{
    public partial class SlideupBusy : PopupPage
    {
        public SlideupBusy()
        {
            InitializeComponent();
            Animation = new SlideUpAnimation();
        }
    }
}
