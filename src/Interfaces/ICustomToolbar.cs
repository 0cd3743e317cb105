using System;
using Xamarin.Forms;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Supplies the colors, row height, table width and shadow values used to draw a custom toolbar
    /// menu, and raises OnToolbarRefresh to signal a refresh.
    /// </summary>
    public interface ICustomToolbar
    {
        Color CellBackgroundColor { get; }
        Color CellTextColor { get; }
        Color MenuBackgroundColor { get; }
        float RowHeight { get; }
        Color ShadowColor { get; }
        float ShadowOpacity { get; }
        float ShadowRadius { get; }
        float TableWidth { get; }
        float ShadowOffsetDimension { get; }

        event EventHandler OnToolbarRefresh;
    }
}
