/*
 * Blank start page shown as the flyout detail while startup runs, with no back button or
 * navigation bar.
 */
namespace TimesheetExpress.Views
{
    using TimesheetExpress.Helpers;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppLoadingPage : ContentPage
    {
        public AppLoadingPage()
        {
            InitializeComponent();

            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
