// Stand-in for Syncfusion SfButton (Syncfusion.Buttons.XForms): a plain Xamarin.Forms Button; a tap is Button.SendClicked.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfButton : Button
    {
    }
}

namespace Syncfusion.XForms.Buttons.Base
{
    // The app only imports this namespace; this marker keeps it existing.
    public static class ButtonsBaseNamespace
    {
    }
}
