/*
 * Asks the user to confirm an action of the page that opened it: OK runs the page's
 * AcceptCommand (which closes the popup itself), Cancel only closes the popup.
 */
using System;
using Rg.Plugins.Popup.Pages;
using TimesheetExpress.Animations;
using TimesheetExpress.Extensions;
using TimesheetExpress.Views;

namespace TimesheetExpress.ViewPopups
{
    public partial class ConfirmationPopup : PopupPage
    {
        readonly CustomToolbarContentPage owner;

        public ConfirmationPopup(CustomToolbarContentPage owner)
        {
            InitializeComponent();
            this.owner = owner;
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
    }
}
