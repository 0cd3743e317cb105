/*
 * Builds a page toolbar from a list of toolbar types, binds each button to a command property, and
 * manages popups shown over the page. CreateToolbar creates and caches one item per type in the
 * public fields and can pass the list to RefreshToolbar, which replaces ToolbarItems, calls
 * SetCommands and raises OnToolbarRefresh. ApplySubscriptionStatus adds or removes the upgrade
 * item based on Global.HasSubscription. Busy and slide-up popups go through the shared
 * PopupNavigation stack, with BusyPopup tracking the busy popup and a static flag allowing one
 * slide-up message at a time. Width changes update App's screen size and raise
 * OnOrientationChanged.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.Generic;

using Rg.Plugins.Popup.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Iconize;

using TimesheetExpress.ViewPopups;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomToolbarContentPage : ContentPage, ICustomToolbar
    {
        #region " Public Variables "
        public bool RefreshLayout;
        /// <summary>
        /// Holds the busy popup pushed by ShowBusy or ShowBusyAsync. The hide methods and
        /// ShowSlideUp pop the top popup whenever this is non-null and then reset it to null, even
        /// when the pop fails.
        /// </summary>
        public SlideupBusy BusyPopup { get; set; }

        /// <summary>
        /// All Toolbar Items
        /// </summary>
        public ICommand AcceptCommand { get; set; }
        /// <summary>
        /// Commands are set by derived pages or callers and copied onto the matching toolbar items
        /// by SetCommands. A command left null leaves that item's existing Command untouched, so
        /// assign these before refreshing the toolbar.
        /// </summary>
        public ICommand ActivateTeamsCommand { get; set; }
        public ICommand AddCommand { get; set; }
        public ICommand AddMemberCommand { get; set; }
        public ICommand AddTeamCommand { get; set; }
        public ICommand AddWeekCommand { get; set; }
        public ICommand ApproveCommand { get; set; }
        public ICommand ClearAllCommand { get; set; }
        public ICommand ClearImageCommand { get; set; }
        public ICommand DeclineCommand { get; set; }
        public ICommand DeleteCommand { get; set; }
        public ICommand ExportCommand { get; set; }
        public ICommand FilterCommand { get; set; }
        public ICommand FindTeamCommand { get; set; }
        public ICommand HelpCommand { get; set; }
        public ICommand MailCommand { get; set; }
        public ICommand ReminderCommand { get; set; }
        public ICommand SaveCommand { get; set; }
        public ICommand SearchCommand { get; set; }
        public ICommand SelectAllCommand { get; set; }
        public ICommand SelectImageCommand { get; set; }
        public ICommand SelectItemsCommand { get; set; }
        public ICommand ShareCategoriesCommand { get; set; }
        public ICommand SubmitCommand { get; set; }
        public ICommand SyncCommand { get; set; }
        public ICommand TakePhotoCommand { get; set; }
        public ICommand UnapproveCommand { get; set; }
        public ICommand UnshareCategoriesCommand { get; set; }
        public ICommand UnsubmitCommand { get; set; }
        public ICommand UpgradeCommand { get; set; }
        public ICommand WifiCommand { get; set; }

        /// <summary>
        /// Toolbar Items
        /// </summary>
        public IconToolbarItem mnuActivateTeams;
        /// <summary>
        /// Each item is created on first use by CreateToolbar, or by ApplySubscriptionStatus for
        /// the upgrade item, and then kept. Later calls reuse the same instance, so any Command or
        /// visibility already set on it carries over.
        /// </summary>
        public IconToolbarItem mnuAdd;
        public IconToolbarItem mnuAddMember;
        public IconToolbarItem mnuAddTeam;
        public IconToolbarItem mnuAddWeek;
        public IconToolbarItem mnuApprove;
        public IconToolbarItem mnuClearAll;
        public IconToolbarItem mnuClearImage;
        public IconToolbarItem mnuDelete;
        public IconToolbarItem mnuExport;
        public IconToolbarItem mnuFilter;
        public IconToolbarItem mnuFindTeam;
        public IconToolbarItem mnuHelp;
        public IconToolbarItem mnuMail;
        public IconToolbarItem mnuReminder;
        public IconToolbarItem mnuSave;
        public IconToolbarItem mnuSearch;
        public IconToolbarItem mnuSelectAll;
        public IconToolbarItem mnuSelectImage;
        public IconToolbarItem mnuSelectItems;
        public IconToolbarItem mnuShareCategories;
        public IconToolbarItem mnuSubmit;
        public IconToolbarItem mnuSync;
        public IconToolbarItem mnuTakePhoto;
        public IconToolbarItem mnuUnapprove;
        public IconToolbarItem mnuUnshareCategories;
        public IconToolbarItem mnuUnsubmit;
        public IconToolbarItem mnuUpgrade;
        public IconToolbarItem mnuWifi;
        #endregion

        #region " Public Properties "
        /// <summary>
        /// Virtual appearance settings whose defaults are assigned in the constructor; derived
        /// pages may override them.
        /// </summary>
        public virtual Color CellBackgroundColor { get; set; }
        public virtual Color CellTextColor { get; set; }
        public virtual Color MenuBackgroundColor { get; set; }
        public virtual float RowHeight { get; set; }
        public virtual Color ShadowColor { get; set; }
        public virtual float ShadowOpacity { get; set; }
        public virtual float ShadowRadius { get; set; }
        public virtual float ShadowOffsetDimension { get; set; }
        public virtual float TableWidth { get; set; }
        #endregion

        #region " Event Arguments "
        /// <summary>
        /// Raised at the end of RefreshToolbar, after the new items are in place and commands are
        /// bound, so handlers see the final toolbar.
        /// </summary>
        public event EventHandler OnToolbarRefresh;
        #endregion

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check even when nobody
        /// has subscribed.
        /// </summary>
        public event EventHandler<PageOrientationEventArgs> OnOrientationChanged = delegate { };

        #region " Private Variables "
        /// <summary>
        /// Last size seen by OnSizeAllocated. Both start at 0 and are compared against each new
        /// allocation to detect a change.
        /// </summary>
        private double _width, _height;
        public bool CancelsTouchesInView = true;
        /// <summary>
        /// Static, so the flag is shared by every page of this type and not just by this instance.
        /// </summary>
        static bool isShowing;
        #endregion

        #region " Constructor & Property Events "
        public CustomToolbarContentPage()
        {
            // Loads the compiled XAML, which declares an empty page, before the defaults below are
            // applied.
            InitializeComponent();

            // Defaults go through the virtual setters, so a derived page's overriding setter runs
            // here, before the derived constructor body has executed.
            CellBackgroundColor = Color.White;
            CellTextColor = Color.Black;
            MenuBackgroundColor = Color.White;
            RowHeight = 56;
            ShadowColor = Color.Black;
            ShadowOpacity = 0.3f;
            ShadowRadius = 5.0f;
            ShadowOffsetDimension = 5.0f;
            TableWidth = 250;
        }
        #endregion

        #region " OnAppearing & OnSizeAllocated "
        /// <summary>
        /// Runs the base appearance logic first, then logs an "Opened" event named by GetType(),
        /// which returns the runtime type, so each derived page is reported under its own class
        /// name.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Track page open event
            Logger.TrackEvent(GetType().Name, "Opened", null);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // The previous width is captured before _width is overwritten, because the orientation
            // test below compares the new width with this old value.
            double wOld = _width;
            base.OnSizeAllocated(width, height);

            // A repeated allocation with the same size does nothing. A change in height alone
            // updates the stored size but raises no event, since only the width is compared below.
            if (!Equals(_width, width) || !Equals(_height, height))
            {
                _width = width;
                _height = height;

                if (Equals(wOld, -1d))
                    return; // first allocation, ignore

                // cheap check to see if our orientation changed
                if (!Equals(width, wOld))
                {
                    // orientation changed, notify the subscribers
                    var orientation = width < height ? PageOrientation.Vertical : PageOrientation.Horizontal;

                    // The casts truncate, so a height of 731.43 stores 731. For example, 411 wide
                    // by 731 high gives Portrait, while a square 500 by 500 gives Landscape
                    // because the test uses strict less-than.
                    App.ScreenHeight = (int)height;
                    App.ScreenWidth = (int)width;

                    // Subscribers receive the orientation computed from the new size, not from the
                    // old one.
                    OnOrientationChanged(this, new PageOrientationEventArgs(orientation));
                }
            }
        }
        #endregion

        #region " ApplySubscriptionStatus "
        /// <summary>
        /// Acts on the live ToolbarItems collection. RefreshToolbar clears that collection, so a
        /// later refresh undoes these changes unless the upgrade item is in the list it is given.
        /// </summary>
        public virtual void ApplySubscriptionStatus()
        {
            if (Global.HasSubscription)
            {
                // Subscribed users lose the upgrade button. The cached item stays in mnuUpgrade,
                // so it can be shown again if the status changes.
                ToolbarItems.Remove(mnuUpgrade);
            }
            else
            {
                if (mnuUpgrade == null)
                {
                    // Created hidden here. The next step makes it visible whether it was just
                    // created or was already cached.
                    mnuUpgrade = new IconToolbarItem() { IconImageSource = "te-padlock", IconColor = Colors.SecondaryLight, Order = ToolbarItemOrder.Primary, IsVisible = false, Text = "Upgrade" };
                }

                mnuUpgrade.IsVisible = true;
                // Assigned directly rather than through SetCommands, so this runs even when
                // UpgradeCommand is null and replaces any earlier command.
                mnuUpgrade.Command = UpgradeCommand;

                // The index check stops the item from being added twice when this method runs more
                // than once.
                if (ToolbarItems.IndexOf(mnuUpgrade) == -1)
                {
                    ToolbarItems.Add(mnuUpgrade);
                }
            }
        }
        #endregion

        #region " CreateToolbar "
        /// <summary>
        /// CreateToolbar
        /// </summary>
        /// <param name="toolbarTypes"></param>
        /// <returns></returns>
        public List<ToolbarItem> CreateToolbar(List<Models.ToolbarType> toolbarTypes, bool canRefresh = false)
        {
            // The returned list keeps the order of toolbarTypes, which is also the order the page
            // shows them in. Each case returns the cached field instance, so a type listed twice
            // adds the same item twice. For example, [mnuAdd, mnuHelp, mnuSubmit] gives two
            // Primary items shown on the bar and one Secondary item placed in the overflow menu.
            List<ToolbarItem> items = new List<ToolbarItem>();

            // toolbarTypes must not be null, because foreach over null throws. An empty list
            // yields no items, which clears the toolbar when canRefresh is true.
            foreach (Models.ToolbarType toolbarType in toolbarTypes)
            {
                // Every case follows the same pattern: build the item once with its icon, color,
                // order and text, then add the cached instance to the list.
                switch (toolbarType)
                {
                    case Models.ToolbarType.mnuAdd:
                    {
                        if (mnuAdd == null)
                        {
                            mnuAdd = new IconToolbarItem() { IconImageSource = "te-plus", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Add" };
                        }
                        items.Add(mnuAdd);
                    }
                    break;
                    case Models.ToolbarType.mnuAddMember:
                    {
                        if (mnuAddMember == null)
                        {
                            // Secondary order places the item in the overflow menu rather than
                            // among the primary icons.
                            mnuAddMember = new IconToolbarItem() { IconImageSource = "te-icons8-people", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Add Member" };
                        }
                        items.Add(mnuAddMember);
                    }
                    break;
                    case Models.ToolbarType.mnuAddTeam:
                    {
                        if (mnuAddTeam == null)
                        {
                            mnuAddTeam = new IconToolbarItem() { IconImageSource = "te-icons8-group", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Add Team" };
                        }
                        items.Add(mnuAddTeam);
                    }
                    break;
                    case Models.ToolbarType.mnuAddWeek:
                    {
                        if (mnuAddWeek == null)
                        {
                            mnuAddWeek = new IconToolbarItem() { IconImageSource = "te-plus", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Add Week" };
                        }
                        items.Add(mnuAddWeek);
                    }
                    break;
                    case Models.ToolbarType.mnuApprove:
                    {
                        if (mnuApprove == null)
                        {
                            mnuApprove = new IconToolbarItem() { IconImageSource = "te-bulleted-list", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Approve" };
                        }
                        items.Add(mnuApprove);
                    }
                    break;
                    case Models.ToolbarType.mnuClearAll:
                    {
                        if (mnuClearAll == null)
                        {
                            mnuClearAll = new IconToolbarItem() { IconImageSource = "te-bulleted-list", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Clear All" };
                        }
                        items.Add(mnuClearAll);
                    }
                    break;
                    case Models.ToolbarType.mnuClearImage:
                    {
                        if (mnuClearImage == null)
                        {
                            mnuClearImage = new IconToolbarItem() { IconImageSource = "te-icons8-image-3-", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Clear Image" };
                        }
                        items.Add(mnuClearImage);
                    }
                    break;
                    case Models.ToolbarType.mnuDelete:
                    {
                        if (mnuDelete == null)
                        {
                            mnuDelete = new IconToolbarItem() { IconImageSource = "te-empty-trash", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Delete" };
                        }
                        items.Add(mnuDelete);
                    }
                    break;
                    case Models.ToolbarType.mnuExport:
                    {
                        if (mnuExport == null)
                        {
                            mnuExport = new IconToolbarItem() { IconImageSource = "te-microsoft-excel", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Export Excel" };
                        }
                        items.Add(mnuExport);
                    }
                    break;
                    case Models.ToolbarType.mnuFilter:
                    {
                        if (mnuFilter == null)
                        {
                            mnuFilter = new IconToolbarItem() { IconImageSource = "te-filter-edit", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Apply Filter" };
                        }
                        items.Add(mnuFilter);
                    }
                    break;
                    case Models.ToolbarType.mnuFindTeam:
                    {
                        if (mnuFindTeam == null)
                        {
                            mnuFindTeam = new IconToolbarItem() { IconImageSource = "te-street-view", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Find Team" };
                        }
                        items.Add(mnuFindTeam);
                    }
                    break;
                    case Models.ToolbarType.mnuHelp:
                    {
                        if (mnuHelp == null)
                        {
                            mnuHelp = new IconToolbarItem() { IconImageSource = "te-help", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Help" };
                        }
                        items.Add(mnuHelp);
                    }
                    break;
                    case Models.ToolbarType.mnuMail:
                    {
                        if (mnuMail == null)
                        {
                            mnuMail = new IconToolbarItem() { IconImageSource = "te-download-mail", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Mail" };
                        }
                        items.Add(mnuMail);
                    }
                    break;
                    case Models.ToolbarType.mnuActivateTeams:
                    {
                        if (mnuActivateTeams == null)
                        {
                            mnuActivateTeams = new IconToolbarItem() { IconImageSource = "te-cloud-lightning", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Activate Teams" };
                        }
                        items.Add(mnuActivateTeams);
                    }
                    break;
                    case Models.ToolbarType.mnuReminder:
                    {
                        if (mnuReminder == null)
                        {
                            mnuReminder = new IconToolbarItem() { IconImageSource = "te-alarm", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Reminder" };
                        }
                        items.Add(mnuReminder);
                    }
                    break;
                    case Models.ToolbarType.mnuSave:
                    {
                        if (mnuSave == null)
                        {
                            mnuSave = new IconToolbarItem() { IconImageSource = "te-save", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Save" };
                        }
                        items.Add(mnuSave);
                    }
                    break;
                    case Models.ToolbarType.mnuSearch:
                    {
                        if (mnuSearch == null)
                        {
                            mnuSearch = new IconToolbarItem() { IconImageSource = "te-find-user-male-2", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Search Members" };
                        }
                        items.Add(mnuSearch);
                    }
                    break;
                    case Models.ToolbarType.mnuSelectAll:
                    {
                        if (mnuSelectAll == null)
                        {
                            mnuSelectAll = new IconToolbarItem() { IconImageSource = "te-bulleted-list", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Select All" };
                        }
                        items.Add(mnuSelectAll);
                    }
                    break;
                    case Models.ToolbarType.mnuSelectItems:
                    {
                        if (mnuSelectItems == null)
                        {
                            mnuSelectItems = new IconToolbarItem() { IconImageSource = "te-bulleted-list", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Select Items" };
                        }
                        items.Add(mnuSelectItems);
                    }
                    break;
                    case Models.ToolbarType.mnuShareCategories:
                    {
                        if (mnuShareCategories == null)
                        {
                            mnuShareCategories = new IconToolbarItem() { IconImageSource = "te-connect", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Share" };
                        }
                        items.Add(mnuShareCategories);
                    }
                    break;
                    case Models.ToolbarType.mnuSubmit:
                    {
                        if (mnuSubmit == null)
                        {
                            mnuSubmit = new IconToolbarItem() { IconImageSource = "te-bulleted-list", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Submit" };
                        }
                        items.Add(mnuSubmit);
                    }
                    break;
                    case Models.ToolbarType.mnuUnshareCategories:
                    {
                        if (mnuUnshareCategories == null)
                        {
                            mnuUnshareCategories = new IconToolbarItem() { IconImageSource = "te-clear-symbol", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Unshare" };
                        }
                        items.Add(mnuUnshareCategories);
                    }
                    break;
                    case Models.ToolbarType.mnuUnsubmit:
                    {
                        if (mnuUnsubmit == null)
                        {
                            mnuUnsubmit = new IconToolbarItem() { IconImageSource = "te-minus", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Unsubmit" };
                        }
                        items.Add(mnuUnsubmit);
                    }
                    break;
                    case Models.ToolbarType.mnuUnapprove:
                    {
                        if (mnuUnapprove == null)
                        {
                            mnuUnapprove = new IconToolbarItem() { IconImageSource = "te-minus", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Secondary, Text = "Unapprove" };
                        }
                        items.Add(mnuUnapprove);
                    }
                    break;
                    case Models.ToolbarType.mnuSelectImage:
                    {
                        if (mnuSelectImage == null)
                        {
                            mnuSelectImage = new IconToolbarItem() { IconImageSource = "te-icons8-image-4-", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Select Image" };
                        }
                        items.Add(mnuSelectImage);
                    }
                    break;
                    case Models.ToolbarType.mnuTakePhoto:
                    {
                        if (mnuTakePhoto == null)
                        {
                            mnuTakePhoto = new IconToolbarItem() { IconImageSource = "te-icons8-ios", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Take Photo" };
                        }
                        items.Add(mnuTakePhoto);
                    }
                    break;
                    case Models.ToolbarType.mnuSync:
                    {
                        if (mnuSync == null)
                        {
                            mnuSync = new IconToolbarItem() { IconImageSource = "te-cloud-sync", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Sync" };
                        }
                        items.Add(mnuSync);
                    }
                    break;
                    case Models.ToolbarType.mnuUpgrade:
                    {
                        if (mnuUpgrade == null)
                        {
                            // This path does not set IsVisible or Command. The upgrade item gets
                            // its command only when SetCommands runs with UpgradeCommand set, or
                            // when ApplySubscriptionStatus runs.
                            mnuUpgrade = new IconToolbarItem() { IconImageSource = "te-padlock", IconColor = Colors.SecondaryLight, Order = ToolbarItemOrder.Primary, Text = "Upgrade" };
                        }
                        items.Add(mnuUpgrade);
                    }
                    break;
                    case Models.ToolbarType.mnuWifi:
                    {
                        if (mnuWifi == null)
                        {
                            mnuWifi = new IconToolbarItem() { IconImageSource = "te-wi-fi-off", IconColor = Colors.ToolbarIconColor, Order = ToolbarItemOrder.Primary, Text = "Wifi" };
                        }
                        items.Add(mnuWifi);
                    }
                    break;
                }
            }

            // Without canRefresh the items are only returned. The caller must pass them to
            // RefreshToolbar to show them and bind their commands.
            if (canRefresh)
            {
                RefreshToolbar(items);
            }

            return items;
        }
        #endregion

        #region " HideBusy & HideBusyAsync "
        /// <summary>
        /// Fire-and-forget: the work is queued on the main thread and the method returns at once,
        /// so the popup may still be on screen when the caller continues. HideBusyAsync lets the
        /// caller wait instead.
        /// </summary>
        public void HideBusy()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // BusyPopup is read inside the queued action, so the value that counts is the one
                // when the action runs, not the one at the call.
                if (BusyPopup != null)
                {
                    try
                    {
                        // Pops whichever popup is on top of the shared PopupNavigation stack, with
                        // animation. Any exception is swallowed.
                        await PopupNavigation.Instance.PopAsync(true);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Cleared in finally so that a failed pop does not leave a stale
                        // reference, which would make the next hide or show call pop again.
                        BusyPopup = null;
                    }
                }
            });
        }

        /// <summary>
        /// Awaitable form of HideBusy. It runs on the caller's context without queuing to the main
        /// thread, and returns only after the pop has completed or failed.
        /// </summary>
        public async System.Threading.Tasks.Task HideBusyAsync()
        {
            if (BusyPopup != null)
            {
                try
                {
                    await PopupNavigation.Instance.PopAsync(true);
                }
                catch (Exception)
                {
                }
                finally
                {
                    BusyPopup = null;
                }
            }
        }
        #endregion

        #region " RefreshToolbar "
        /// <summary>
        /// RefreshToolbar
        /// </summary>
        public void RefreshToolbar(List<ToolbarItem> toolbarItems)
        {
            // Clearing first makes the passed list the complete toolbar. A null list leaves the
            // page with no toolbar items.
            ToolbarItems.Clear();

            if (toolbarItems != null)
            {
                foreach (ToolbarItem toolbarItem in toolbarItems)
                {
                    ToolbarItems.Add(toolbarItem);
                }
            }

            // Commands are bound after the items are added, and only for command properties that
            // are already set.
            SetCommands();

            // Uses a null-conditional call because this event has no default handler, unlike
            // OnOrientationChanged.
            OnToolbarRefresh?.Invoke(this, new EventArgs());
        }
        #endregion

        #region " Set Commands "
        /// <summary>
        /// An item receives its command only when both the item and the command exist. A null
        /// command leaves the item's previous Command in place, and items not yet created are
        /// skipped. Cached items are bound even when they are not on the current toolbar.
        /// </summary>
        public void SetCommands()
        {
            if (mnuAdd != null && AddCommand != null)
            {
                mnuAdd.Command = AddCommand;
            }
            if (mnuAddMember != null && AddMemberCommand != null)
            {
                mnuAddMember.Command = AddMemberCommand;
            }
            if (mnuAddTeam != null && AddTeamCommand != null)
            {
                mnuAddTeam.Command = AddTeamCommand;
            }
            if (mnuAddWeek != null && AddWeekCommand != null)
            {
                mnuAddWeek.Command = AddWeekCommand;
            }
            if (mnuApprove != null && ApproveCommand != null)
            {
                mnuApprove.Command = ApproveCommand;
            }
            if (mnuClearAll != null && ClearAllCommand != null)
            {
                mnuClearAll.Command = ClearAllCommand;
            }
            if (mnuClearImage != null && ClearImageCommand != null)
            {
                mnuClearImage.Command = ClearImageCommand;
            }
            if (mnuDelete != null && DeleteCommand != null)
            {
                mnuDelete.Command = DeleteCommand;
            }
            if (mnuExport != null && ExportCommand != null)
            {
                mnuExport.Command = ExportCommand;
            }
            if (mnuFilter != null && FilterCommand != null)
            {
                mnuFilter.Command = FilterCommand;
            }
            if (mnuFindTeam != null && FindTeamCommand != null)
            {
                mnuFindTeam.Command = FindTeamCommand;
            }
            if (mnuHelp != null && HelpCommand != null)
            {
                mnuHelp.Command = HelpCommand;
            }
            if (mnuMail != null && MailCommand != null)
            {
                mnuMail.Command = MailCommand;
            }
            if (mnuActivateTeams != null && ActivateTeamsCommand != null)
            {
                mnuActivateTeams.Command = ActivateTeamsCommand;
            }
            if (mnuReminder != null && ReminderCommand != null)
            {
                mnuReminder.Command = ReminderCommand;
            }
            if (mnuSave != null && SaveCommand != null)
            {
                mnuSave.Command = SaveCommand;
            }
            if (mnuSearch != null && SearchCommand != null)
            {
                mnuSearch.Command = SearchCommand;
            }
            if (mnuSelectAll != null && SelectAllCommand != null)
            {
                mnuSelectAll.Command = SelectAllCommand;
            }
            if (mnuSelectImage != null && SelectImageCommand != null)
            {
                mnuSelectImage.Command = SelectImageCommand;
            }
            if (mnuSelectItems != null && SelectItemsCommand != null)
            {
                mnuSelectItems.Command = SelectItemsCommand;
            }
            if (mnuShareCategories != null && ShareCategoriesCommand != null)
            {
                mnuShareCategories.Command = ShareCategoriesCommand;
            }
            if (mnuSubmit != null && SubmitCommand != null)
            {
                mnuSubmit.Command = SubmitCommand;
            }
            if (mnuSync != null && SyncCommand != null)
            {
                mnuSync.Command = SyncCommand;
            }
            if (mnuTakePhoto != null && TakePhotoCommand != null)
            {
                mnuTakePhoto.Command = TakePhotoCommand;
            }
            if (mnuUnapprove != null && UnapproveCommand != null)
            {
                mnuUnapprove.Command = UnapproveCommand;
            }
            if (mnuUnshareCategories != null && UnshareCategoriesCommand != null)
            {
                mnuUnshareCategories.Command = UnshareCategoriesCommand;
            }
            if (mnuUnsubmit != null && UnsubmitCommand != null)
            {
                mnuUnsubmit.Command = UnsubmitCommand;
            }
            if (mnuUpgrade != null && UpgradeCommand != null)
            {
                mnuUpgrade.Command = UpgradeCommand;
            }
            if (mnuWifi != null && WifiCommand != null)
            {
                mnuWifi.Command = WifiCommand;
            }
        }
        #endregion

        #region " Slide Up Messages "
        /// <summary>
        /// ShowSlideUp
        /// </summary>
        public void ShowSlideUp(string message, bool canClose = false, bool canCloseToRoot = false, int closeDelay = 0)
        {
            // Queues the work on the main thread and returns immediately. The message stays up for
            // closeDelay milliseconds, then it is popped and, if requested, this page or the whole
            // navigation stack is closed.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Make sure we are not showing a busy popup to close it
                if (BusyPopup != null)
                {
                    try
                    {
                        // Pops the top popup so that an open busy popup is removed before the
                        // message is pushed.
                        await PopupNavigation.Instance.PopAsync(true);
                    }
                    catch (System.Exception)
                    {
                    }
                    finally
                    {
                        BusyPopup = null;
                    }
                }

                // Don't allow multiple popups to show
                if (!isShowing)
                {
                    // Because isShowing is static, a call made while any page of this type is
                    // showing a message drops its own message and also skips its canClose and
                    // canCloseToRoot navigation.
                    isShowing = true;
                    SlideUpMessage messagePopup = new SlideUpMessage();

                    // The text is set only if the popup has a label named labelMessage; otherwise
                    // the popup appears without the message.
                    Label label = messagePopup.FindByName<Label>("labelMessage");
                    if (label != null)
                        label.Text = message;

                    try
                    {
                        await PopupNavigation.Instance.PushAsync(messagePopup, true);
                    }
                    catch (Exception)
                    {
                    }

                    // Zero means use Timings.DelaySlideUpClose. Any other value goes to Task.Delay
                    // as milliseconds, so 2000 keeps the message up for about two seconds.
                    if (closeDelay == 0)
                    {
                        closeDelay = Timings.DelaySlideUpClose;
                    }
                    await Task.Delay(closeDelay);

                    try
                    {
                        // Pops the top popup once the delay has passed; a failure here is
                        // swallowed.
                        await PopupNavigation.Instance.PopAsync(true);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Reset in finally so that a failed pop still lets later messages show.
                        isShowing = false;
                    }

                    // canClose takes precedence over canCloseToRoot. The method returns after
                    // popping this page, so passing both flags pops only one page.
                    if (canClose)
                    {
                        try
                        {
                            await Navigation.PopAsync();
                        }
                        catch (Exception)
                        {
                        }
                        return;
                    }
                    if (canCloseToRoot)
                    {
                        try
                        {
                            // Inserts a new ActivityPage beneath the current first page. After
                            // PopToRootAsync, that ActivityPage is the root and every page above
                            // it is removed.
                            Navigation.InsertPageBefore(new ActivityPage(), Navigation.NavigationStack.First());
                            
                            await Task.Delay(Timings.DelayFormClose);

                            // Runs only after the DelayFormClose wait has ended, so the insert and
                            // the pop are separated by that interval.
                            await Navigation.PopToRootAsync();

                            // The steps below expect the main page to be a FlyoutPage. Otherwise
                            // the cast yields null, the next access throws and the catch ends the
                            // method, with the navigation already done.
                            var mainPage = Application.Current.MainPage as FlyoutPage;
                            var flyout = mainPage.Flyout;
                            // Closes the flyout menu so the user sees the new root page.
                            mainPage.IsPresented = false;

                            // Only iOS and Android are handled. On other platforms the flyout
                            // title and icon stay as they were.
                            switch (Device.RuntimePlatform)
                            {
                                case Device.iOS:
                                    flyout.Title = "Menu";
                                    flyout.IconImageSource = "hamburger.png";

                                    break;
                                case Device.Android:
                                    flyout.Title = "Timesheet Express";

                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
        }
        #endregion

        #region " Show Busy "
        /// <summary>
        /// ShowBusy
        /// </summary>
        public void ShowBusy(string message = "Please wait...")
        {
            // Replaces any current busy popup: it pops the top popup, clears BusyPopup, and then
            // pushes a new SlideupBusy with the message. Runs on the main thread and returns
            // before the popup appears.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (BusyPopup != null)
                {
                    try
                    {
                        await PopupNavigation.Instance.PopAsync(true);
                    }
                    catch (System.Exception)
                    {
                    }
                    finally
                    {
                        BusyPopup = null;
                    }
                }

                // Assigned before the push, so a hide call that runs while the push is still in
                // progress already finds BusyPopup non-null.
                BusyPopup = new SlideupBusy();

                // As in ShowSlideUp, the message is applied only when the popup has a label named
                // labelMessage.
                Label label = BusyPopup.FindByName<Label>("labelMessage");
                if (label != null)
                    label.Text = message;

                try
                {
                    await PopupNavigation.Instance.PushAsync(BusyPopup, true);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Same steps as ShowBusy without queuing to the main thread. It returns once the push has
        /// finished, so the popup is on screen when the caller continues.
        /// </summary>
        public async System.Threading.Tasks.Task ShowBusyAsync(string message = "Please wait...")
        {
            if (BusyPopup != null)
            {
                try
                {
                    // Pops the top popup so the new busy popup replaces the old one instead of
                    // stacking on it.
                    await PopupNavigation.Instance.PopAsync(true);
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    BusyPopup = null;
                }
            }

            BusyPopup = new SlideupBusy();

            Label label = BusyPopup.FindByName<Label>("labelMessage");
            if (label != null)
                label.Text = message;

            try
            {
                await PopupNavigation.Instance.PushAsync(BusyPopup, true);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
