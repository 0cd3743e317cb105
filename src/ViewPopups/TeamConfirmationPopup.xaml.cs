/*
 * Answers a team invitation for the page that opened it: Accept runs the page's AcceptCommand,
 * Decline its DeclineCommand, Cancel only closes the popup. The page chooses which answers show.
 */
using System;
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;
using TimesheetExpress.Extensions;
using TimesheetExpress.Views;

namespace TimesheetExpress.ViewPopups
{
    public partial class TeamConfirmationPopup : PopupPage
    {
        readonly CustomToolbarContentPage owner;

        public TeamConfirmationPopup(CustomToolbarContentPage owner, bool showAccept, bool showDecline)
        {
            InitializeComponent();
            this.owner = owner;
            acceptButton.IsVisible = showAccept;
            declineButton.IsVisible = showDecline;
            Animation = new ConfirmAnimation();
        }

        // *****************************************************************
        // Method handlers
        // *****************************************************************
        void OnAcceptClicked(object sender, EventArgs e)
        {
            owner.AcceptCommand?.Execute(null);
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            await CustomPopupPage.HidePopup();
        }

        void OnDeclineClicked(object sender, EventArgs e)
        {
            owner.DeclineCommand?.Execute(null);
        }
    }
}
