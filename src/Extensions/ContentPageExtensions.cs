/*
 * Page navigation helpers: the ContentPage overload waits 200 ms, then awaits the push, while the
 * NavigationPage overload starts the push without awaiting it.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{

    public static class ContentPageExtensions
    {
        public static async Task OpenPage(this ContentPage contentPage, Page page)
        {
            await Task.Delay(200);
            await contentPage.Navigation.PushAsync(page);
        }

        public static void OpenPage(this NavigationPage navigationPage, Page page)
        {
            navigationPage.PushAsync(page);
        }
    }
}
