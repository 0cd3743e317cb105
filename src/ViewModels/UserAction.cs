/*
 * Actions a user can be carrying out, such as approving, submitting, answering invitations,
 * handling photos, sharing categories and stopping or restarting timesheets.
 */
namespace TimesheetExpress.ViewModels
{
    public enum UserAction
    {
        AcceptingOrDecliningInvitation,
        AcceptingInvitation,
        Adding,
        Approving,
        ClearingImage,
        DecliningInvitation,
        Deleting,
        Ignore,
        RestartTimesheet,
        SelectingMember,
        SharingCategories,
        StopTimesheet,
        Submitting,
        TakingPhoto,
        Unapproving,
        UnsharingCategories,
        Unsubmitting,
    }
}
