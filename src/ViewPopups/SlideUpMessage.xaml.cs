/*
 * Short message that slides up from the bottom of the screen; the page that shows it closes it
 * after a delay.
 */
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;

namespace TimesheetExpress.ViewPopups
{
    public partial class SlideUpMessage : PopupPage
    {
        public SlideUpMessage()
        {
            InitializeComponent();
            Animation = new SlideUpAnimation();
        }
    }
}
