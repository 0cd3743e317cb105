// Stand-in for Rg.Plugins.Popup: PopupPage is a ContentPage; PopupNavigation.Instance keeps the popup stack
// and raises Pushing/Pushed/Popping/Popped so the headless platform can enable the page and send
// Appearing/Disappearing. A page's Animation runs on push/pop; headless animations finish at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    public interface IPopupAnimation
    {
        void Preparing(View content, PopupPage page);
        void Disposing(View content, PopupPage page);
        Task Appearing(View content, PopupPage page);
        Task Disappearing(View content, PopupPage page);
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public IPopupAnimation Animation { get; set; }
        public bool IsAnimationEnabled { get; set; } = true;
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
        public bool HasSystemPadding { get; set; } = true;
    }
}

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }
        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Events;

    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs> Pushing;
        event EventHandler<PopupNavigationEventArgs> Pushed;
        event EventHandler<PopupNavigationEventArgs> Popping;
        event EventHandler<PopupNavigationEventArgs> Popped;
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
    }

    public class PopupNavigation : IPopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> stack = new List<PopupPage>();

        public event EventHandler<PopupNavigationEventArgs> Pushing;
        public event EventHandler<PopupNavigationEventArgs> Pushed;
        public event EventHandler<PopupNavigationEventArgs> Popping;
        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack => stack.AsReadOnly();

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            var animation = animate && page.IsAnimationEnabled ? page.Animation : null;
            Pushing?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            // A page that is already on the stack is added a second time here, while the plugin's
            // PushAsync throws InvalidOperationException for a page that has already been pushed.
            stack.Add(page);
            if (animation != null)
            {
                animation.Preparing(page.Content, page);
                await animation.Appearing(page.Content, page);
            }
            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
        }

        public async Task PopAsync(bool animate = true)
        {
            if (stack.Count == 0)
            {
                throw new IndexOutOfRangeException("No Page in PopupStack");
            }
            var page = stack[stack.Count - 1];
            var animation = animate && page.IsAnimationEnabled ? page.Animation : null;
            Popping?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            if (animation != null)
            {
                await animation.Disappearing(page.Content, page);
                animation.Disposing(page.Content, page);
            }
            stack.Remove(page);
            Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
        }
    }
}

namespace Rg.Plugins.Popup.Animations.Base
{
    public abstract class BaseAnimation : IPopupAnimation
    {
        public uint DurationIn { get; set; } = 200;
        public uint DurationOut { get; set; } = 200;
        public Easing EasingIn { get; set; } = Easing.Linear;
        public Easing EasingOut { get; set; } = Easing.Linear;

        public abstract void Preparing(View content, PopupPage page);
        public abstract void Disposing(View content, PopupPage page);
        public abstract Task Appearing(View content, PopupPage page);
        public abstract Task Disappearing(View content, PopupPage page);

        protected virtual int GetTopOffset(View content, Page page) => (int)(content.Height + page.Height) / 2;

        protected virtual int GetLeftOffset(View content, Page page) => (int)(content.Width + page.Width) / 2;

        protected virtual void HidePage(Page page) => page.Opacity = 0;

        protected virtual void ShowPage(Page page) => page.Opacity = 1;
    }

    /// <summary>
    /// All four hooks are empty here, so HasBackgroundAnimation and the durations and easings have
    /// no effect; the plugin's version fades the page background in and out.
    /// </summary>
    public class FadeBackgroundAnimation : BaseAnimation
    {
        public bool HasBackgroundAnimation { get; set; } = true;

        public override void Preparing(View content, PopupPage page)
        {
        }

        public override void Disposing(View content, PopupPage page)
        {
        }

        public override Task Appearing(View content, PopupPage page) => Task.CompletedTask;

        public override Task Disappearing(View content, PopupPage page) => Task.CompletedTask;
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    /// <summary>
    /// Empty here, so the plugin's extension methods, such as PushPopupAsync on INavigation, are
    /// not available against this class.
    /// </summary>
    public static class PopupNavigationExtensions
    {
    }
}
