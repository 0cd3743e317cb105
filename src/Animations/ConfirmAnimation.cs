/*
 * Configures a popup animation that fades the background over a 100 millisecond transition, with a
 * cubic-out curve on appearing and a cubic-in curve on closing.
 */
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace TimesheetExpress.Animations
{
    internal class ConfirmAnimation : FadeBackgroundAnimation
    {
        public ConfirmAnimation()
        {
            DurationIn = DurationOut = 100;
            EasingIn = Easing.CubicOut;
            EasingOut = Easing.CubicIn;
            HasBackgroundAnimation = true;
        }        
    }        
}
