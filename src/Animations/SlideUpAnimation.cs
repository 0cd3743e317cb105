/*
 * Slides popup content into place from an offset given by GetTopOffset while the background fades,
 * and slides it back out on close. Preparing hides the page and records the content's resting
 * TranslationY. Appearing moves the content to the offset, shows the page and animates it back.
 * Disappearing animates it to the offset, and Disposing restores the recorded value and shows the
 * page. That recorded value is shared between these calls, so they rely on running in this order.
 */
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Pages;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TimesheetExpress.Animations
{
    internal class SlideUpAnimation : FadeBackgroundAnimation
    {
        /// <summary>
        /// Resting vertical translation of the content, which Disposing puts back after each slide.
        /// </summary>
        private double _defaultTranslationY;

        public SlideUpAnimation()
        {
            DurationIn = DurationOut = 300;
            EasingIn = Easing.CubicOut;
            EasingOut = Easing.CubicIn;
            HasBackgroundAnimation = true;
        }

        public override void Preparing(View content, PopupPage page)
        {
            base.Preparing(content, page);
            // The page stays hidden until Appearing has moved the content to its start offset.
            HidePage(page);
            if (content == null) return;

            _defaultTranslationY = content.TranslationY;
        }

        public override void Disposing(View content, PopupPage page)
        {
            base.Disposing(content, page);
            ShowPage(page);
            if (content == null) return;

            content.TranslationY = _defaultTranslationY;
        }

        public override async Task Appearing(View content, PopupPage page)
        {
            var tasks = new List<Task> {base.Appearing(content, page)};

            if (content != null)
            {
                var offset = GetTopOffset(content, page);
                content.TranslationY = offset;
                tasks.Add(content.TranslateTo(content.TranslationX, _defaultTranslationY, DurationIn, EasingIn));
            }

            ShowPage(page);
            await Task.WhenAll(tasks);
        }

        public override async Task Disappearing(View content, PopupPage page)
        {
            var tasks = new List<Task> { base.Disappearing(content, page) };

            if (content != null)
            {
                // Recorded again here in case the resting offset changed while the popup was open,
                // so Disposing restores the latest value.
                _defaultTranslationY = content.TranslationY;
                var offset = GetTopOffset(content, page);
                tasks.Add(content.TranslateTo(content.TranslationX, offset, DurationOut, EasingOut));
            }

            await Task.WhenAll(tasks);
        }
    }
}
