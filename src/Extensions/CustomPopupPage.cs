/*
 * Fills the header and message labels of Rg.Plugins.Popup pages and pushes or pops those pages on
 * the popup navigation stack.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using TimesheetExpress.Helpers;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public static class CustomPopupPage
    {
        /// <summary>
        /// Pops the top popup; any exception from PopAsync is discarded, so callers never see a
        /// failure.
        /// </summary>
        public static async Task HidePopup()
        {
            try
            {
                await PopupNavigation.Instance.PopAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Labels are found by the names headerText and messageText; a page lacking either label
        /// skips that text, and a null page does nothing.
        /// </summary>
        public static PopupPage Initialize(this PopupPage popupPage, string headerText, string messageText)
        {
            if (popupPage != null)
            {
                var headerTextLabel = popupPage.FindByName<Label>("headerText");

                if (headerTextLabel != null)
                {
                    headerTextLabel.Text = headerText;
                }

                var messageTextLabel = popupPage.FindByName<Label>("messageText");

                if (messageTextLabel != null)
                {
                    messageTextLabel.Text = messageText;
                }
            }

            return popupPage;
        }

        /// <summary>
        /// Sets the same two labels as Initialize, then shows the page.
        /// </summary>
        public static PopupPage Show(this PopupPage popupPage, string headerText, string messageText = null)
        {
            if (popupPage != null)
            {
                var headerTextLabel = popupPage.FindByName<Label>("headerText");

                if (headerTextLabel != null)
                {
                    headerTextLabel.Text = headerText;
                }

                var messageTextLabel = popupPage.FindByName<Label>("messageText");

                if (messageTextLabel != null)
                {
                    messageTextLabel.Text = messageText;
                }

                // The push is queued on the main thread, so Show returns before the popup is
                // actually on screen.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopupNavigation.Instance.PushAsync(popupPage);
                });
            }

            return popupPage;
        }
    }
}
