/*
 * Event data that carries a page orientation, set in the constructor and read-only afterwards.
 */
using System;
using Xamarin.Forms;

namespace TimesheetExpress.Views
{
    public class PageOrientationEventArgs : EventArgs
    {
        public PageOrientationEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; }
    }
}
