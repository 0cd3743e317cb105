/*
 * Grid that sets its own HeightRequest to the height it is being laid out with, then lays out its
 * children as usual.
 */
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public class GridEx : Grid
    {
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            HeightRequest = height;
            base.LayoutChildren(x, y, width, height);
        }

        /// <summary>
        /// Public entry to the same step, since LayoutChildren is protected and cannot be called
        /// from outside.
        /// </summary>
        public void LayoutChildrenEx(double x, double y, double width, double height)
        {
            HeightRequest = height;
            base.LayoutChildren(x, y, width, height);
        }
    }
}
