/*
 * Lets the recipient answer a request on a message; a booking gets the booking answers. The page
 * that opens it sets the list's TapCommand, which receives the tapped response.
 */
using System;
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Views;

namespace TimesheetExpress.ViewPopups
{
    public partial class MessageResponsePopup : PopupPage
    {
        public MessageResponsePopup(CustomToolbarContentPage owner, MessageListViewModel vm, bool isBooking)
        {
            InitializeComponent();
            listView.ItemsSource = isBooking ? vm.CommonTypes.MessageResponseBookingList : vm.CommonTypes.MessageResponseList;
            Animation = new ConfirmAnimation();
        }

        // *****************************************************************
        // Method handlers
        // *****************************************************************
        async void OnCancelClicked(object sender, EventArgs e)
        {
            await CustomPopupPage.HidePopup();
        }
    }
}
