using System.Threading.Tasks;
using Xamarin.Forms;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Renders a Forms view to image bytes, either directly or asynchronously.
    /// </summary>
    public interface IViewToBitmap
    {
        byte[] ToBitmapBytes(View view);
        Task<byte[]> ToBitmapBytesAsync(View view);
    }
}
