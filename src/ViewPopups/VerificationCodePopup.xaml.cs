/*
 * Takes the verification code the user received by e-mail: Verify stores it on the user as the
 * code to check and runs the page's AcceptCommand, Cancel only closes the popup.
 */
using System;
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using TimesheetExpress.Views;

namespace TimesheetExpress.ViewPopups
{
    public partial class VerificationCodePopup : PopupPage
    {
        readonly CustomToolbarContentPage owner;
        readonly UserItem user;

        public VerificationCodePopup(CustomToolbarContentPage owner, UserItem user)
        {
            InitializeComponent();
            this.owner = owner;
            this.user = user;
            Animation = new ConfirmAnimation();
        }

        // *****************************************************************
        // Method handlers
        // *****************************************************************
        void OnAcceptClicked(object sender, EventArgs e)
        {
            user.UserPasswordTempResetToken = codeEntry.Text?.Trim();
            owner.AcceptCommand?.Execute(null);
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            await CustomPopupPage.HidePopup();
        }
    }
}
