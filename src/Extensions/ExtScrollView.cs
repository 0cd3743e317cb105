/*
 * Scroll view that forces its content Grid's HeightRequest to its own layout height before laying
 * the content out.
 */
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public class ExtScrollView : ScrollView
    {
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            (Content as Grid).HeightRequest = height;
            base.LayoutChildren(x, y, width, height);
        }
    }
}
