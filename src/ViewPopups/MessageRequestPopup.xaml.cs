/*
 * Lets the sender attach a request (confirm, task, archive) to a message. The page that opens it
 * sets the list's TapCommand, which receives the tapped request.
 */
using System;
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Views;

namespace TimesheetExpress.ViewPopups
{
    public partial class MessageRequestPopup : PopupPage
    {
        public MessageRequestPopup(CustomToolbarContentPage owner, MessageListViewModel vm)
        {
            InitializeComponent();
            listView.ItemsSource = vm.CommonTypes.MessageRequestList;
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
