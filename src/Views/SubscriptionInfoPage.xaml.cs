/*
 * Fills four labels describing the current user's subscription plan, and opens the privacy or
 * terms link when one of those labels is tapped. When online, an active store purchase takes
 * precedence. Without one, the cloud flags choose between team, paid and free texts. The labels
 * are reloaded on every appearance.
 */
using System;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubscriptionInfoPage : CustomToolbarContentPage
    {
        #region Constructors

        public SubscriptionInfoPage()
        {
            InitializeComponent();
            InitializeViewModel();
            SubscribeEvents();
        }

        #endregion

        #region Methods

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Reloaded on every appearance, so the labels show the subscription state at that
            // moment.
            await LoadSubscriptionInfo();
            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        private void InitializeViewModel()
        {
            // Init elements
            LoadImage();
        }

        private void LoadImage()
        {
            appImage.Source = "icons8_timer_250.png";
        }

        /// <summary>
        /// Always returns true. With no current user, the labels keep whatever text they already
        /// had. The store is queried only while internet is available.
        /// </summary>
        private async Task<bool> LoadSubscriptionInfo()
        {
            if (Global.CurrentUser != null)
            {
                if (Global.Network.IsInternetAvailable)
                {
                    InAppBillingPurchase activePurchase =
                        await Helpers.InAppBilling.GetActivePurchase();
                    if (activePurchase != null)
                    {
                        var description = 
                            Helpers.InAppBilling.GetProductDescription(activePurchase);
                        // An empty product description falls back to the generic paid product
                        // text; the other three labels always take the paid texts.
                        if (!string.IsNullOrEmpty(description))
                        {
                            productLabel.Text = description;
                        } else
                        {
                            productLabel.Text = Constants.INFO_PAID_PRODUCT_TEXT;
                        }
                        commentLabel.Text = Constants.INFO_PAID_COMMENT_TEXT;
                        featureLabel.Text = Constants.INFO_PAID_FEATURE_TEXT;
                        statusLabel.Text = Constants.INFO_PAID_STATUS_TEXT;
                        //
                        return (true);
                    }
                }
                // In-app purchase not active, check cloud
                if (Global.HasSubscription)
                {
                    if (Global.CurrentUser.UserSubscriptionTeamIsActive)
                    {
                        productLabel.Text = Constants.INFO_TEAM_PRODUCT_TEXT;
                        commentLabel.Text = Constants.INFO_TEAM_COMMENT_TEXT;
                        featureLabel.Text = Constants.INFO_TEAM_FEATURE_TEXT;
                        statusLabel.Text = Constants.INFO_TEAM_STATUS_TEXT;
                    } else
                    {
                        productLabel.Text = Constants.INFO_PAID_PRODUCT_TEXT;
                        commentLabel.Text = Constants.INFO_PAID_COMMENT_TEXT;
                        featureLabel.Text = Constants.INFO_PAID_FEATURE_TEXT;
                        statusLabel.Text = Constants.INFO_PAID_STATUS_TEXT;
                    }
                } else
                {
                    productLabel.Text = Constants.INFO_FREE_PRODUCT_TEXT;
                    commentLabel.Text = Constants.INFO_FREE_COMMENT_TEXT;
                    featureLabel.Text = Constants.INFO_FREE_FEATURE_TEXT;
                    statusLabel.Text = Constants.INFO_FREE_STATUS_TEXT;
                }
            }
            //
            return (true);
        }

        private void SubscribeEvents()
        {
        }

        private void UnsubscribeEvents()
        {
        }

        /// <summary>
        /// Only taps on the privacy or terms label open a link, each in the system browser through
        /// `TryOpenAsync`. Taps on any other label do nothing.
        /// </summary>
        private async void OnTapGestureRecognizerTapped(object sender, EventArgs e)
        {
            if (sender is Label lbl)
            {
                if (lbl == privacyLabel)
                {
                    await Launcher.TryOpenAsync(new Uri("https://www.vendor.example/privacy-policy"));
                }
                if (lbl == termsLabel)
                {
                    await Launcher.TryOpenAsync(new Uri("https://www.vendor.example/termsofservice"));
                }
            }
        }

        protected void OnPopupClosed(Object sender, EventArgs e)
        {
        }

        #endregion
    }
}
