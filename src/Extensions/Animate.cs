/*
 * Extension methods that animate a color on a VisualElement and hand each intermediate color to a
 * caller-supplied callback. ColorTo builds a per-channel RGBA interpolation and passes it to
 * ColorAnimation, which runs it through Xamarin.Forms' Animate under the name "ColorTo".
 * CancelAnimation aborts that same named animation.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public static class Animate
    {
        public static Task<bool> ColorTo(this VisualElement self, Color fromColor,
                                         Color toColor, System.Action<Color> callback,
                                         uint length = 250, Easing easing = null)
        {
            // t runs from 0 to 1 after easing; for example, red going from 0.2 to 1.0 gives 0.2 +
            // 0.5 * 0.8 = 0.6 at t = 0.5.
            return ColorAnimation(self, "ColorTo",
                                  t => Color.FromRgba(
                                      fromColor.R + t * (toColor.R - fromColor.R),
                                      fromColor.G + t * (toColor.G - fromColor.G),
                                      fromColor.B + t * (toColor.B - fromColor.B),
                                      fromColor.A + t * (toColor.A - fromColor.A)),
                                  callback, length, easing);
        }

        public static void CancelAnimation(this VisualElement self)
        {
            self.AbortAnimation("ColorTo");
        }

        static Task<bool> ColorAnimation(VisualElement element, string name, System.Func<double, Color> transform,
                                         System.Action<Color> callback, uint length, Easing easing)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();

            if (easing == null)
                easing = Easing.Linear;

            element.Animate(name, transform,
                            callback,
                            16, length, easing, (v, c) => taskCompletionSource.SetResult(c));
            return taskCompletionSource.Task;
        }
    }
}
