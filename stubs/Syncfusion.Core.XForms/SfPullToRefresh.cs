// Stand-in for Syncfusion SfPullToRefresh (Syncfusion.SfPullToRefresh.XForms): holds PullableContent as a logical
// child; the headless driver's SendPulled() is the pull gesture (IsRefreshing on, Refreshing raised).
using System;
using Xamarin.Forms;

namespace Syncfusion.SfPullToRefresh.XForms
{
    [ContentProperty("PullableContent")]
    public class SfPullToRefresh : Layout<View>
    {
        public static readonly BindableProperty PullableContentProperty = BindableProperty.Create(nameof(PullableContent), typeof(View), typeof(SfPullToRefresh),
            null, propertyChanged: (b, o, n) => ((SfPullToRefresh)b).OnContentChanged((View)o, (View)n));

        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(SfPullToRefresh),
            false, BindingMode.TwoWay);

        public event EventHandler Refreshing;

        public View PullableContent
        {
            get { return (View)GetValue(PullableContentProperty); }
            set { SetValue(PullableContentProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        /// <summary>
        /// StartRefreshing only sets IsRefreshing here and shows nothing, while Syncfusion's
        /// control displays its refresh indicator.
        /// </summary>
        public void StartRefreshing()
        {
            IsRefreshing = true;
        }

        public void EndRefreshing()
        {
            IsRefreshing = false;
        }

        // Driver hook: the user pulls the content down.
        public void SendPulled()
        {
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
        }

        void OnContentChanged(View old, View now)
        {
            if (old != null)
            {
                Children.Remove(old);
            }
            if (now != null)
            {
                Children.Add(now);
            }
        }
    }
}
