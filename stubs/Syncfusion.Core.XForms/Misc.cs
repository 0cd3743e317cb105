// Stand-ins for Syncfusion.Licensing (the licence provider: every key is refused, nothing is unlocked, the app goes
// on), Syncfusion.XForms.TextInputLayout (SfTextInputLayout: a ContentView with hint texts) and the using-only
// namespace Syncfusion.XForms.Core (Syncfusion.Core.XForms).
using Xamarin.Forms;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        // The stand-in has no licences: the key is refused and nothing is recorded.
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}

namespace Syncfusion.XForms.TextInputLayout
{
    public class SfTextInputLayout : ContentView
    {
        public static readonly BindableProperty HintProperty = BindableProperty.Create(nameof(Hint), typeof(string), typeof(SfTextInputLayout), null);

        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        public string HelperText { get; set; }

        public bool EnablePasswordVisibilityToggle { get; set; }
    }
}

namespace Syncfusion.XForms.Core
{
    // Placeholder: the app imports this namespace and uses nothing from it.
    public static class SfCoreInfo
    {
    }
}
