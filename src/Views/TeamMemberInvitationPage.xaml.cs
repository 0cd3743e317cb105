/*
 * Lets a team leader invite another user, by email, to the current team of the shared
 * TeamListViewModel. The send button's Clicked handler is attached in the constructor and again on
 * each appearance, and it is detached when the page disappears. On a click, the handler first
 * checks connectivity and looks the email up. It turns away self-invites, existing members,
 * pending invitations and requests beyond the license count. Otherwise it saves an Invited
 * TeamMemberItem, messages the invitee, pushes the changes and flags the message list to reload
 * team contacts, reporting every outcome with ShowSlideUp.
 */
using System;

using Syncfusion.XForms.Buttons;
using Xamarin.Forms;

using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    public partial class TeamMemberInvitationPage : CustomToolbarContentPage
    {
        #region private members
        /// <summary>
        /// Shared view model from ViewModelLocator: CurrentTeam gives the team being invited to,
        /// and CurrentTeamMember receives the new invitation.
        /// </summary>
        private TeamListViewModel vm;
        #endregion

        /// <summary>
        /// hasBackButton defaults to true, and passing false hides the navigation back button.
        /// </summary>
        public TeamMemberInvitationPage(bool hasBackButton = true)
        {
            InitializeComponent();
            InitializeViewModel();
            NavigationPage.SetHasBackButton(this, hasBackButton);
            SubscribeEvents();
        }
        private void InitializeViewModel()
        {
            vm = ViewModelLocator.TeamListViewModel;
        }
        private void SubscribeEvents()
        {
            // Removing the handler before adding it keeps exactly one handler, since this runs
            // from both the constructor and OnAppearing. Without the removal, one tap after a
            // second appearance would send two invitations.
            sendInvitationButton.Clicked -= OnButtonClicked;
            sendInvitationButton.Clicked += OnButtonClicked;
        }
        private void UnsubscribeEvents()
        {
            sendInvitationButton.Clicked -= OnButtonClicked;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            SubscribeEvents();
        }
        private async void OnButtonClicked(object sender, EventArgs e)
        {
            bool online;

            // IsOnline is awaited only when IsInternetAvailable is true, so both checks must pass
            // before anything is sent.
            online = Global.Network.IsInternetAvailable;
            if (online)
            {
                online = await Global.Network.IsOnline();
            }

            // A signed-in user is required, because their email and license count are read below.
            if (online && Global.CurrentUser != null)
            {
                if (sender == sendInvitationButton)
                {
                    if (string.IsNullOrEmpty(userEmail.Text))
                    {
                        ShowSlideUp("Enter valid email address", false);
                    }
                    else if (userEmail.Text.CompareTo(Global.CurrentUser.UserEmail) != 0)
                    {
                        UserItem inviteUser;
                        TeamMemberItem teamMember;

                        ShowBusy("Inviting user...");
                        inviteUser = await vm.RetrieveUserByEmailWithImage(userEmail.Text);
                        if (inviteUser != null)
                        {
                            // A non-null result means the user already has a membership record in
                            // this team. MemberStatus Invited is reported as a pending invitation,
                            // and any other status as an existing member.
                            teamMember = await vm.RetrieveTeamMemberByTeam(vm.CurrentTeam.Id, inviteUser.Id, false);
                            if (teamMember != null)
                            {
                                if (teamMember.MemberStatus == (int)MemberStatus.Invited)
                                {
                                    ShowSlideUp("User already invited", false);
                                }
                                else
                                {
                                    ShowSlideUp("User already member", false);
                                }
                            }
                            else
                            {
                                int teamMemberCount;
                                teamMemberCount = await vm.RetrieveTeamMemberCount(Global.CurrentUserId, inviteUser.Id, false, false);
                                // One license is held back from the comparison. With
                                // UserSubscriptionLicenseCount 5, an invite goes ahead while the
                                // count is 0 to 3 and is refused at 4 or more.
                                if (teamMemberCount < Global.CurrentUser.UserSubscriptionLicenseCount - 1)
                                {
                                    // A team without an Id is saved first, because the member's
                                    // TeamId below is read from vm.CurrentTeam.Id after this save.
                                    if (string.IsNullOrEmpty(vm.CurrentTeam.Id))
                                    {
                                        await vm.SaveTeamItem(vm.CurrentTeam, false);
                                    }
                                    TeamMemberItem newTeamMember = new TeamMemberItem
                                    {
                                        CanSendPush = true,
                                        MemberEmail = inviteUser.UserEmail,
                                        MemberId = inviteUser.Id,
                                        TeamMemberImage = inviteUser.UserImage,
                                        MemberImageId = inviteUser.UserImageId,
                                        MemberName = inviteUser.UserName,
                                        MemberStatus = (int)MemberStatus.Invited,
                                        TeamId = vm.CurrentTeam.Id,
                                        TeamLeaderId = Global.CurrentUserId,
                                        TeamName = vm.CurrentTeam.TeamName
                                    };
                                    // The new member becomes CurrentTeamMember before saving, so
                                    // the message, the push and the selection below all act on
                                    // this same object.
                                    vm.CurrentTeamMember = newTeamMember;
                                    await vm.SaveTeamMemberItem(vm.CurrentTeamMember, false);
                                    // Notifies the invitee through vm.DB with the team name in
                                    // quotes, then awaits PushAllAsync(true) before showing the
                                    // success slide-up.
                                    await vm.DB.SendMessage(vm.CurrentTeamMember.MemberId, "You have been invited to join \"" + vm.CurrentTeamMember.TeamName + "\"", "", "", "");
                                    await vm.DB.PushAllAsync(true);
                                    vm.CurrentTeamMember.SetSelected(true);
                                    // refresh message tab
                                    MessageListViewModel messageListViewModel = ViewModelLocator.MessageListViewModel;
                                    if (messageListViewModel != null)
                                    {
                                        // Only a flag is set here; no reload happens on this page.
                                        messageListViewModel.IsReloadTeamContacts = true;
                                    }
                                    ShowSlideUp("Member invitation sent", true);
                                }
                                else
                                {
                                    ShowSlideUp("Cannot invite member, more licenses required", false);
                                }
                            }
                        }
                        else
                        {
                            ShowSlideUp("User not found", false);
                        }
                    }
                    else
                    {
                        ShowSlideUp("Cannot invite yourself", false);
                    }
                }
            }
            else
            {
                ShowSlideUp("No internet connection", true);
            }
        }
        protected override void OnDisappearing()
        {
            // Pairs with the subscription in OnAppearing, so a hidden page does not keep the
            // button handler.
            UnsubscribeEvents();
            base.OnDisappearing();
        }
    }
}
