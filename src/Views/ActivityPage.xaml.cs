/*
 * Runs the screen that lists today's timesheet activities in a grouped data grid beside a map,
 * held in a rotator with two panels. The constructor wires the grid, location services and the
 * map. Each appearance then picks one path through InitializeViewModel: start a new activity,
 * reload activities, or go straight to DoOnLoaded, which binds the grid, starts the one-second
 * refresh loop and checks location permission. Location startup events lead to OnCurrentPosition,
 * which shows the map and subscribes the change events that move the current pin and update the
 * live-tracking distance. Stop, restart and delete go through a confirmation popup whose
 * AcceptCommand is set per action, and OnDisappearing detaches the handlers again.
 */
using Plugin.Iconize;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using TimesheetExpress.Models;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Helpers;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Essentials;
using Syncfusion.SfRotator.XForms;
using PositionChangedEventArgs = TimesheetExpress.Interfaces.PositionChangedEventArgs;

namespace TimesheetExpress.Views
{
    public partial class ActivityPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Starts false so the first ScrollToLast jumps straight to the latest row; ScrollToLast
        /// sets it true afterwards, so later scrolls animate.
        /// </summary>
        private bool allowScrollAnimation = false;
        /// <summary>
        /// True only while OnGestureSettingsTapped awaits the permission check. If the page appears
        /// during that time, InitializeViewModel goes straight to DoOnLoaded, and DoOnLoaded skips
        /// reloading and scrolling the grid.
        /// </summary>
        private bool isCheckingPermissions = false;
        /// <summary>
        /// Set once the map has a region and the change events are subscribed, and reset at the
        /// start of each OnCurrentPosition. OnPositionChanged moves the map only when this and
        /// vm.IsMapLoaded are both true.
        /// </summary>
        private bool isMapDrawn = false;
        /// <summary>
        /// Prefix for liveTrackLabel. RetrieveActivities rewrites it from the system settings, and
        /// ShowHideLiveTrackingInfo rewrites it from lm.UsesKms.
        /// </summary>
        private string distanceUnit = "Miles:";
        private IAppServiceManager AppServiceManager;
        /// <summary>
        /// Location manager taken from the app service manager; it raises the position, address and
        /// live-track events this page handles.
        /// </summary>
        private ILocationManager lm;
        /// <summary>
        /// Lets a pending idle recentre be abandoned. CenterMapWhenIdle replaces it on each call,
        /// and CancelMapCenter cancels it.
        /// </summary>
        private CancellationTokenSource mapCancelSource;
        /// <summary>
        /// Loaded once in InitializeMap; currentPin is picked from this list.
        /// </summary>
        private List<MapPin> mapBasePins = null;
        /// <summary>
        /// Rebuilt on each team lookup in FindTeamCommand and cleared when the team view is toggled
        /// off.
        /// </summary>
        private List<MapPin> mapTeamPins = null;
        private MapPin currentPin = null;
        /// <summary>
        /// Shared view model from ViewModelLocator, assigned again on every appearance. Most
        /// handlers dereference it without a null check, so they rely on InitializeViewModel having
        /// run first.
        /// </summary>
        private TimesheetListViewModel vm;

        public ActivityPage()
        {
            InitializeComponent();

            isMapDrawn = false;
            // Stays disabled until DoOnLoaded or OnCurrentPositionFailed enables it, so no
            // activity can be started before the list and location services are set up.
            startButton.IsEnabled = false;
            activityPageButton.IsVisible = false;
            liveTrackLabel.IsVisible = false;

            InitializeCommands();
            InitializeDataGrid();
            InitializeLocationServices();
            InitializeMap();

            ConfigureToolbarItems();

            // vm is still null here, so the explicit message is shown rather than the empty-list
            // text.
            ShowActivityStatus("Checking activities...");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribes to resume only on iOS, where OnResume runs DoOnAppearing again.
            SubscribeAppResume();
            DoOnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Detaches the button, location and resume handlers and cancels any pending recentre,
            // so no callback touches the page while it is hidden. UnSubscribeLocationChangeEvents
            // keeps the live-track-stopped handler while a category is being selected.
            UnsubscribeAppResume();
            UnsubscribeEvents();
            UnSubscribeLocationChangeEvents();
            UnSubscribeLocationStartupEvents();
            CancelMapCenter();
            base.OnDisappearing();
        }

        public override void ApplySubscriptionStatus()
        {
            // A subscriber has the upgrade item removed. Otherwise the item is created once
            // (hidden), then made visible and added only if it is not already in the toolbar, so
            // repeated calls never add it twice.
            if (Global.HasSubscription)
            {
                ToolbarItems.Remove(mnuUpgrade);
                return;
            }
            else
            {
                mnuUpgrade ??= new IconToolbarItem
                {
                    IconImageSource = "te-padlock",
                    IconColor = Colors.SecondaryLight,
                    Order = ToolbarItemOrder.Primary,
                    IsVisible = false,
                    Text = "Upgrade",
                    Command = UpgradeCommand
                };
            }
            if (mnuUpgrade != null)
            {
                mnuUpgrade.IsVisible = true;
                if (ToolbarItems.IndexOf(mnuUpgrade) == -1)
                {
                    ToolbarItems.Add(mnuUpgrade);
                }
            }
        }

        private void CancelMapCenter()
        {
            // Cancels only a source that is not already cancelled; disposal happens on the next
            // CenterMapWhenIdle call.
            if (mapCancelSource != null && !mapCancelSource.IsCancellationRequested)
            {
                mapCancelSource.Cancel();
            }
        }

        /// <summary>
        /// Waits idleTime milliseconds (10000 is 10 s) and then recentres on e, but only if no
        /// OnPositionChanged arrived in between. Nothing is scheduled while live tracking or before
        /// the map is loaded. OnPositionChanged sets HasPositionChanged and cancels the source, so
        /// recentring happens only when the position stays still.
        /// </summary>
        private void CenterMapWhenIdle(PositionChangedEventArgs e, int idleTime = 10000)
        {
            mapCancelSource?.Dispose(); // cleanup old token source
            mapCancelSource = new CancellationTokenSource();
            if (!lm.IsLiveTracking && vm.IsMapLoaded)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(idleTime, mapCancelSource.Token);
                    if (!mapCancelSource.IsCancellationRequested && !vm.HasPositionChanged)
                    {
                        // Map and pin updates are queued back to the main thread because the wait
                        // ran on a pool thread.
                        Device.BeginInvokeOnMainThread(() => MoveMapToPosition(e));
                    }
                }, mapCancelSource.Token);
            }
        }

        private void ConfigureToolbarItems()
        {
            // Builds the toolbar in this order: help, upgrade (only without a subscription), then
            // wifi. Wifi starts hidden until ShowNetworkStatus finds the app offline.
            var toolbarItems = new List<ToolbarType>
            {
                ToolbarType.mnuHelp
            };
            if (!Global.HasSubscription)
            {
                toolbarItems.Add(ToolbarType.mnuUpgrade);
            }
            toolbarItems.Add(ToolbarType.mnuWifi);

            var toolbars = CreateToolbar(toolbarItems);
            mnuWifi.IsVisible = false;
            RefreshToolbar(toolbars);
        }

        /// <summary>
        /// Does nothing when there is no current activity. The three handled actions each point
        /// AcceptCommand at their confirm handler and set their own message. Any other action
        /// leaves showPopup false, so no popup appears.
        /// </summary>
        private async void ConfirmAndExecute(UserAction userAction)
        {
            if (vm.CurrentActivity != null)
            {
                string confirmationMessage = "Please select an item";
                string headerText = "Confirm Action";
                bool showPopup = false;
                switch (userAction)
                {
                    case UserAction.RestartTimesheet:
                        confirmationMessage = "Restart this activity?";
                        AcceptCommand = new Command(OnConfirmRestartTimesheet);
                        showPopup = true;
                        break;
                    case UserAction.StopTimesheet:
                        confirmationMessage = "Stop this activity?";
                        AcceptCommand = new Command(OnConfirmStopTimesheet);
                        showPopup = true;
                        break;
                    case UserAction.Deleting:
                        confirmationMessage = "Are you sure you wish to delete this activity?";
                        headerText = "Confirm Deletion";
                        AcceptCommand = new Command(OnConfirmDeleteTimesheet);
                        showPopup = true;
                        break;
                }
                if (showPopup)
                {
                    // The popup receives this page, whose AcceptCommand was set just above; the
                    // short delay comes before the popup is shown.
                    var confirmationPopup = new ConfirmationPopup(this);
                    await Task.Delay(50);
                    CustomPopupPage.Show(confirmationPopup, headerText, confirmationMessage);
                }
            }
        }

        private void DoOnAppearing()
        {
            if (mnuUpgrade != null)
            {
                // Checked on every appearance because the subscription may have changed while the
                // page was away.
                mnuUpgrade.IsVisible = !Global.HasSubscription;
            }
            InitializeViewModel();
            Logger.TrackEvent(GetType().Name, "Opened", null);
        }

        private void DoOnLoaded()
        {
            // After a permission check the grid is left as it is. Status, timer and location
            // services still run, so location permission is checked again.
            if (!isCheckingPermissions)
            {
                HideBusy();
                LoadGrid();
                ScrollToLast();
            }
            ShowActivityStatus();
            // Safe to reach repeatedly: StartTimer is guarded by vm.IsTimerStarted, and
            // SubscribeEvents removes each handler before adding it. Buttons are wired last, so
            // they respond only once loading is done.
            StartTimer();
            StartLocationServices();
            startButton.IsEnabled = true;
            SubscribeEvents();
        }

        private void GroupDataGrid()
        {
            if (dataGrid != null)
            {
                // Grouping by start date is rebuilt only when not editing. After an edit, the
                // existing grouping is kept and only its summaries and view are refreshed.
                if (!vm.IsEditingActivity)
                {
                    dataGrid.GroupColumnDescriptions.Clear();
                    dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "TimesheetStartDate" });
                }

                if (dataGrid.View != null)
                {
                    if (dataGrid.View.TopLevelGroup != null)
                    {
                        // Recomputes the group caption totals so they match the changed rows
                        // before the view is refreshed.
                        dataGrid.View.TopLevelGroup.UpdateCaptionSummaries();
                    }
                    dataGrid.View.Refresh();
                }
            }
        }

        private void HideLocationLabel()
        {
            locationLabel.IsVisible = false;
        }

        private void HideMap()
        {
            // Hides the map with opacity rather than IsVisible. Clearing IsMapLoaded makes the
            // next OnCurrentPosition fade the map back in.
            map.Opacity = 0;
            vm.IsMapLoaded = false;
        }

        private void HidePermissionsLabel()
        {
            permissionsLabel.IsVisible = false;
        }

        protected void InitializeCommands()
        {
            // ??= keeps each command across repeated calls. vm.IsBusy ignores taps while another
            // action runs, and HideBusy clears any overlay first.
            HelpCommand ??= new Command(async () =>
            {
                if (!vm.IsBusy)
                {
                    HideBusy();
                    vm.IsBusy = true;
                    // The Launcher result is ignored, so the busy flag is cleared whether or not
                    // the page opened.
                    await Launcher.TryOpenAsync(new Uri("https://www.worktime-help.example/getting-started"));
                    vm.IsBusy = false;
                }
            });

            UpgradeCommand ??= new Command(async () =>
            {
                if (!vm.IsBusy)
                {
                    HideBusy();
                    vm.IsBusy = true;
                    await this.OpenPage(new UserSubscriptionSelectPage(true, true));
                    vm.IsBusy = false;
                }
            });

            // FindTeamCommand toggles team pins: the first use loads and draws them, and the next
            // use clears them and restores the button colour.
            if (FindTeamCommand == null)
            {
                FindTeamCommand = new Command(async () =>
                {
                    // Free users get a slide-up prompt only; this check comes before the busy flag
                    // is set.
                    if (!Global.HasSubscription)
                    {
                        ShowSlideUp("Upgrade to view" + Environment.NewLine + "team map");
                        return;
                    }

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        try
                        {
                            if (!vm.IsMapTeamPinsLoaded)
                            {
                                // The cheap availability flag is checked first, and the awaited
                                // IsOnline probe runs only if that flag says a connection exists.
                                bool isOnline = Global.Network.IsInternetAvailable;
                                if (isOnline)
                                {
                                    isOnline = await Global.Network.IsOnline();
                                }
                                if (isOnline)
                                {
                                    ShowBusy("Finding team members...");
                                    try
                                    {
                                        TeamListViewModel vmt = ViewModelLocator.TeamListViewModel;
                                        UserItemViewModel vmu = ViewModelLocator.UserItemViewModel;
                                        List<double> latitudes = new List<double>();
                                        List<double> longitudes = new List<double>();
                                        int errorCount = 0;

                                        ObservableCollection<TeamItem> teams = await vmt.RetrieveTeams();
                                        // Old team pins are removed before the new list starts, so
                                        // a reload never leaves stale pins on the map.
                                        MapHelper.ClearPins(map, mapTeamPins);
                                        mapTeamPins = new List<MapPin>();

                                        if (teams.Count > 0)
                                        {
                                            // The dimmed button and the loaded flag mark the
                                            // toggle as on, so the next use takes the clearing
                                            // branch.
                                            findTeamButton.BackgroundColor = Color.DimGray;
                                            vm.IsMapTeamPinsLoaded = true;

                                            foreach (var team in teams)
                                            {
                                                // Null or empty member ids are dropped, and a team
                                                // left with none is skipped entirely.
                                                var memberIds = team.Members.Select(x => x.MemberId).Where(x => !string.IsNullOrEmpty(x)).ToList();
                                                if (memberIds?.Count > 0)
                                                {
                                                    var members = await vmu.RetrieveUsersByIds(memberIds);
                                                    foreach (var member in members)
                                                    {
                                                        var pin = new MapPin
                                                        {
                                                            Id = member.Id,
                                                            UserName = member.UserName,
                                                            UserFirstName = member.UserFirstName,
                                                            UserLastName = member.UserLastName
                                                        };
                                                        // For team page - show current user's position, and anyone else's last activity position
                                                        var userItem = (Global.CurrentUser != null && Global.CurrentUserId == member.Id ? Global.CurrentUser : member);
                                                        // For the signed-in user, Global.CurrentUser is used
                                                        // because it holds the position written by the
                                                        // position events rather than a stored copy.
                                                        var address = string.IsNullOrEmpty(userItem.GPSAddress) ? "Unknown Address" : userItem.GPSAddress;
                                                        var latitude = userItem.GPSLatitude;
                                                        var longitude = userItem.GPSLongitude;
                                                        var title = !string.IsNullOrEmpty(userItem.LastActivityDescription) ? userItem.UserStartStopPinDescription : "Unknown Activity";
                                                        // A member with latitude or longitude equal to 0 is
                                                        // counted as unlocated and gets no pin. For example,
                                                        // two members where one is at (0, 0) give one pin
                                                        // and errorCount 1, shown as "1 Member could not be
                                                        // located".
                                                        if (userItem != null && latitude != 0 && longitude != 0)
                                                        {
                                                            pin.Address = address;
                                                            pin.MapPosition = new Position(latitude, longitude);
                                                            pin.Title = title;
                                                            mapTeamPins.Add(pin);
                                                        }
                                                        else
                                                        {
                                                            errorCount += 1;
                                                        }
                                                    }
                                                    // Runs once per team over every pin collected so
                                                    // far, with RemoveOld set before each draw. The
                                                    // latitude and longitude lists grow with each pass,
                                                    // so the bounds cover all pins drawn up to that
                                                    // team.
                                                    await MapHelper.GenerateUserPinBitmapsAsync(mapTeamPins);
                                                    foreach (var pin in mapTeamPins)
                                                    {
                                                        pin.AlignCenter = true;
                                                        pin.RemoveOld = true;
                                                        MapHelper.DrawPinAt(map, pin);
                                                        latitudes.Add(pin.MapPosition.Latitude);
                                                        longitudes.Add(pin.MapPosition.Longitude);
                                                    }
                                                    // Fits the map only when not live tracking and at
                                                    // least two positions exist. Pins at latitudes -33.8
                                                    // and -33.9 and longitudes 151.1 and 151.3 centre on
                                                    // (-33.85, 151.2). If CalcDistance returns 20 km,
                                                    // the radius is 14 km. Identical positions are
                                                    // clamped to 0.1 km, giving a 0.07 km radius.
                                                    if (lm != null && !lm.IsLiveTracking && latitudes.Count > 1 && longitudes.Count > 1)
                                                    {
                                                        //Adjust map position to accomodate all pins
                                                        double minLatitude = latitudes.Min();
                                                        double maxLatitude = latitudes.Max();
                                                        double minLongitude = longitudes.Min();
                                                        double maxLongitude = longitudes.Max();
                                                        double midLatitude = (minLatitude + maxLatitude) / 2;
                                                        double midLongitude = (minLongitude + maxLongitude) / 2;
                                                        double distance = Math.Max(0.1, MapHelper.DistanceCalc.CalcDistance(minLatitude, minLongitude, maxLatitude, maxLongitude, MapHelper.DistanceUnit.Kilometers));
                                                        map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(midLatitude, midLongitude), Distance.FromKilometers(distance * 0.7)));
                                                    }
                                                    // errorCount builds up across teams, so each later
                                                    // team's message includes misses from earlier teams.
                                                    if (errorCount > 0)
                                                    {
                                                        string message = (errorCount == 1 ? "1 Member could not be located" : errorCount.ToString() + " Members could not be located");
                                                        ShowSlideUp(message);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no teams the loaded flag stays false, so the
                                            // next use tries the lookup again.
                                            ShowSlideUp("One or more teams required");
                                        }
                                    }
                                    finally
                                    {
                                        // The busy overlay is hidden even if retrieval throws; the
                                        // outer finally clears vm.IsBusy.
                                        HideBusy();
                                    }
                                }
                                else
                                {
                                    ShowSlideUp("No internet connection");
                                }
                            }
                            else
                            {
                                // Team pins are already shown, so this use turns the team view
                                // off.
                                MapHelper.ClearPins(map, mapTeamPins);
                                vm.IsMapTeamPinsLoaded = false;
                                HideBusy();
                                findTeamButton.BackgroundColor = Colors.TeamMemberPinBackgroundColor;
                            }
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
                // The button is bound only when the command is first created inside this null
                // check.
                findTeamButton.Command = FindTeamCommand;
            }
        }

        private void InitializeDataGrid()
        {
            // Every handler is removed before it is added, so running this again never subscribes
            // twice. Rows are sorted ascending by start time with the custom comparer, so the
            // view's last record is the latest start, which ScrollToLast relies on.
            CustomDataGrid.Initialize(dataGrid, false, true);
            dataGrid.QueryRowHeight -= OnDataGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnDataGridQueryRowHeight;
            dataGrid.Swiping -= OnDataGridSwiping;
            dataGrid.Swiping += OnDataGridSwiping;
            dataGrid.SwipeEnded -= OnDataGridSwipeEnded;
            dataGrid.SwipeEnded += OnDataGridSwipeEnded;
            dataGrid.SwipeStarted -= (OnDataGridSwipeStarted);
            dataGrid.SwipeStarted += (OnDataGridSwipeStarted);
            dataGrid.GridTapped -= OnDataGridTapped;
            dataGrid.GridTapped += OnDataGridTapped;
            dataGrid.SelectionChanged -= OnDataGridSelectionChanged;
            dataGrid.SelectionChanged += OnDataGridSelectionChanged;
            dataGrid.SortComparers.Clear();
            dataGrid.SortColumnDescriptions.Clear();
            dataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer { PropertyName = "TimesheetStartDateTime", Comparer = new TimesheetStartDateTimeComparer() });
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = "TimesheetStartDateTime", SortDirection = Syncfusion.Data.ListSortDirection.Ascending });
        }

        private void InitializeLocationServices()
        {
            // Takes the shared global instance and starts its service before reading LM, which the
            // rest of the page uses as lm.
            AppServiceManager = DependencyService.Get<IAppServiceManager>(DependencyFetchTarget.GlobalInstance);
            AppServiceManager.StartService();
            lm = AppServiceManager.LM;
        }

        private bool InitializeMap()
        {
            map.MapType = MapType.Street;

            //Sydney is arbitrary starting point in event no GPS data available
            double latitude = -33.867716;
            double longitude = 151.207699;

            if (Global.CurrentUser != null)
            {
                // A user at (0, 0) is treated as having no GPS data. The fallback is written back
                // into CurrentUser, so later reads such as team pins see a nonzero position.
                if (Global.CurrentUser.GPSLatitude == 0 && Global.CurrentUser.GPSLongitude == 0)
                {
                    Global.CurrentUser.GPSLatitude = latitude;
                    Global.CurrentUser.GPSLongitude = longitude;
                }
                else
                {
                    latitude = Global.CurrentUser.GPSLatitude;
                    longitude = Global.CurrentUser.GPSLongitude;
                }
            }

            if (Device.RuntimePlatform == Device.Android)
            {
                // The initial camera is set only on Android, at zoom 16. On iOS the map is placed
                // by later moves, and MapIsDrawn returns true at once there.
                map.InitialCameraUpdate = CameraUpdateFactory.NewPositionZoom(new Position(latitude, longitude), 16D);
            }
            mapBasePins = MapHelper.LoadBasePins();
            if (mapBasePins != null)
            {
                // currentPin is the base pin whose Id is "pin.png"; if none matches, position
                // updates leave the pins untouched.
                currentPin = mapBasePins.Where(x => x.Id == "pin.png").FirstOrDefault();
                if (currentPin != null)
                {
                    currentPin.Title = "Current Location";
                }
            }

            return true;
        }

        private void InitializeViewModel()
        {
            // Clearing ItemsSource when the list is null lets LoadGrid bind the list again once it
            // exists. The branch order gives a pending permission check priority, then a new
            // activity, then a retrieve, and otherwise just the load.
            vm = ViewModelLocator.TimesheetListActiveViewModel;
            if (vm.ActivityList == null)
            {
                dataGrid.ItemsSource = null;
            }

            if (isCheckingPermissions)
            {
                DoOnLoaded();
            }
            else
            {
                if (vm.RequiresNewActivity)
                {
                    StartNewActivity();
                }
                else if (vm.RequiresActivityRetrieve)
                {
                    RetrieveActivities();
                }
                else
                {
                    DoOnLoaded();
                }
            }
        }


        private void LoadGrid()
        {
            if (dataGrid != null && vm.ActivityList != null)
            {
                // The last list item becomes current; totals are recalculated only after an edit.
                vm.CurrentActivity = vm.ActivityList.LastOrDefault();
                if (vm.IsEditingActivity)
                {
                    vm.ActivityList.CalculateLevelsAndTotals();
                }
                // ItemsSource is set only when unbound, because later additions to the collection
                // reach the grid through the existing binding.
                if (dataGrid.ItemsSource == null)
                {
                    dataGrid.ItemsSource = vm.ActivityList;
                }
                GroupDataGrid();
            }
        }

        /// <summary>
        /// On iOS this returns true at once. Elsewhere it polls map.Region every 500 ms while
        /// retryAttempt runs from 1 to 19, which is 19 waits or about 9.5 s, then reports whether a
        /// region exists.
        /// </summary>
        public async Task<bool> MapIsDrawn()
        {
            if (map != null)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return true;
                }
                // Should be quick, but throttle it anyway
                int retryAttempt = 1;
                while (map != null && map.Region == null && retryAttempt < 20)
                {
                    await Task.Delay(500);
                    retryAttempt += 1;
                }
                return map.Region != null;
            }
            return false;
        }

        /// <summary>
        /// Records the position as the current track segment and moves currentPin there. A line
        /// from the previous segment is drawn only while live tracking and only once
        /// IsAllowLineSegments is true. OnCurrentPosition clears that flag, so the first tracked
        /// point after a fresh fix draws no line from a stale point. Any exception returns false.
        /// </summary>
        private bool MoveMapToPosition(PositionChangedEventArgs e, bool forceZoom = false)
        {
            try
            {
                if (map != null)
                {
                    var position = new Position(e.position.Latitude, e.position.Longitude);
                    var currentSegment = new TrackSegment()
                    {
                        isLiveTracking = e.isLiveTracking,
                        position = position,
                        isVisible = e.isVisible
                    };
                    vm.CurrentSegment = currentSegment;

                    if (currentPin != null)
                    {
                        currentPin.AlignCenter = true;
                        currentPin.CanAnimate = true;
                        // The map is not panned to the pin while team pins are shown, so the team
                        // framing stays in place.
                        currentPin.CanMoveMapToPin = !vm.IsMapTeamPinsLoaded; // only move when not showing team pins
                        currentPin.ForceZoom = forceZoom;
                        currentPin.Title = Global.CurrentUser.UserNameUI;
                        currentPin.Address = Global.CurrentUser.GPSAddress;
                        currentPin.MapPosition = position;
                        MapHelper.MovePinToPosition(map, currentPin);
                    }

                    if (vm.CurrentSegment != null && vm.CurrentSegment.isLiveTracking)
                    {
                        if (vm.IsAllowLineSegments)
                        {
                            MapHelper.DrawCurrentSegment(map, vm.PreviousSegment, vm.CurrentSegment);
                        }
                        vm.IsAllowLineSegments = true;
                    }

                    // The previous segment is updated whether or not tracking is on, ready for the
                    // next line.
                    vm.PreviousSegment = currentSegment;

                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void RetrieveActivities()
        {
            // Clears the bound collection before reloading so the grid empties first. Null
            // settings count as kilometres. DoOnLoaded is queued as a separate later main-thread
            // item.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (vm.ActivityList != null)
                {
                    vm.ActivityList.Clear();
                }
                _ = await vm.RetrieveActiveTimesheets();
                if (vm.SystemSettings == null || vm.SystemSettings.UsesKms)
                {
                    distanceUnit = "Kms:";
                }
                else
                {
                    distanceUnit = "Miles:";
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    DoOnLoaded();
                });
            });
        }

        private void ScrollToLast()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Waits 250 ms first when the latest activity is live-tracked and no edit is in
                // progress.
                if (!vm.IsEditingActivity && vm.CurrentActivity != null && vm.CurrentActivity.TimesheetIsLiveTrack)
                {
                    await Task.Delay(250);
                }
                if (vm.CurrentActivity != null && dataGrid.View != null && dataGrid.View.Records != null  && dataGrid.View.Records.Count > 0)
                {
                    // Because rows are sorted by start time, the last record is the latest
                    // activity. It becomes current, its modified flags are cleared, and it is made
                    // the only selected item.
                    var lastGroup = dataGrid.View.Records.LastOrDefault();
                    if (lastGroup != null)
                    {
                        var currentActivity = lastGroup.Data as TimesheetItem;
                        if (currentActivity != null)
                        {
                            vm.CurrentActivity = currentActivity;
                            if (!vm.IsEditingActivity)
                            {
                                vm.IsAddingActivity = false;
                                vm.IsSelectingCategory = false;
                                vm.CurrentActivity.IsModified = false;
                                vm.CurrentActivity.IsModifiedImage = false;
                                vm.ActivityList.DeselectAll();
                                vm.CurrentActivity.SetSelected(true);
                                // Selection mode is Single only for this programmatic selection;
                                // afterwards it goes back to None and CurrentItem is cleared.
                                dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
                                dataGrid.SelectedItems.Clear();
                                dataGrid.SelectedItems.Add(vm.CurrentActivity);
                                if (lastGroup != null)
                                {
                                    var group = lastGroup.Parent as Syncfusion.Data.Group;
                                    if (group != null)
                                    {
                                        // Row index is the group's start index plus the record's
                                        // place in the group plus 1. A group starting at 5 with
                                        // the record at index 2 scrolls to row 8.
                                        int recordIndex = group.Records.IndexOf(lastGroup);
                                        int groupStartIndex = GridIndexResolver.ResolveStartIndexOfGroup(dataGrid, group);
                                        await dataGrid.ScrollToRowIndex(groupStartIndex + recordIndex + 1, allowScrollAnimation, ScrollToPosition.Center);
                                        allowScrollAnimation = true;
                                    }
                                }
                                dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
                                dataGrid.CurrentItem = null;
                            }
                        }
                    }
                }
                // Cleared on every path, so an edit affects only this one load.
                vm.IsEditingActivity = false;
            });
        }

        private void ShowActivityStatus(string message = "")
        {
            // An explicit message is always shown. Otherwise "No activities today" is visible only
            // when vm or its list is null or the list is empty.
            if (!string.IsNullOrEmpty(message))
            {
                activityStatusLabel.Text = message;
                activityStatusLabel.IsVisible = true;
            }
            else
            {
                activityStatusLabel.Text = "No activities today";
                activityStatusLabel.IsVisible = vm == null || vm.ActivityList == null || vm.ActivityList.Count == 0;
            }
        }

        private void ShowAddressMessage(string message)
        {
            // Queued to the main thread so location event handlers can call it from any thread.
            Device.BeginInvokeOnMainThread(() => { addressLabel.Text = message; });
        }

        private void ShowAddressStatus()
        {
            // Offline mode takes priority over the permission state in the address label.
            if (Global.Network.IsInternetAvailable)
            {
                if (vm != null && vm.HasPermissionLocation)
                {
                    ShowAddressMessage("Waiting for address...");
                }
                else
                {
                    ShowAddressMessage("LOCATION SERVICES DISABLED");
                }
            }
            else
            {
                ShowAddressMessage("RUNNING IN OFFLINE MODE");
            }
        }

        /// <summary>
        /// Takes the unit from lm and resets the label to "Idle" until the next OnPositionChanged
        /// writes a distance. While tracking, the labels darken and the team button moves down from
        /// 32 to 48 to clear the visible label.
        /// </summary>
        private void ShowHideLiveTrackingInfo()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (lm.UsesKms)
                {
                    distanceUnit = "Kms:";
                }
                else
                {
                    distanceUnit = "Miles:";
                }
                liveTrackLabel.Text = distanceUnit + " Idle";
                liveTrackLabel.IsVisible = lm.IsLiveTracking;
                if (lm.IsLiveTracking)
                {
                    addressLabel.BackgroundColor = Colors.PrimaryDark;
                    liveTrackLabel.BackgroundColor = Colors.PrimaryDark;
                    findTeamButton.Margin = new Thickness(0, 48, 4, 0);
                }
                else
                {
                    addressLabel.BackgroundColor = Colors.PrimaryLight;
                    liveTrackLabel.BackgroundColor = Colors.PrimaryLight;
                    findTeamButton.Margin = new Thickness(0, 32, 4, 0);
                }
            });
        }

        private void ShowLocationMessage(string message)
        {
            HideMap();
            locationLabel.Text = message;
            locationLabel.IsVisible = true;
        }

        private async Task<bool> ShowMap()
        {
            // Fades the map in over 250 ms; this reverses the opacity 0 set by HideMap.
            await map.FadeTo(1, 250, Easing.CubicIn);
            return true;
        }

        private void ShowNetworkStatus()
        {
            // The wifi item appears only when the network object exists and reports no connection.
            mnuWifi.IsVisible = Global.Network != null && !Global.Network.IsInternetAvailable;
        }

        /// <summary>
        /// mapPageButton goes to panel 1 and activityPageButton to panel 0, so each panel shows the
        /// button for the other. Any other index is set on the rotator but shows buttons as for
        /// panel 0. The 750 ms wait happens only when the index actually changed.
        /// </summary>
        private async Task ShowPanel(int panelIndex)
        {
            bool change = rotator.SelectedIndex != panelIndex;
            rotator.SelectedIndex = panelIndex;
            switch (panelIndex)
            {
                case 0 : 
                    mapPageButton.IsVisible = true;
                    activityPageButton.IsVisible = false;
                    break;
                case 1 : 
                    mapPageButton.IsVisible = false;
                    activityPageButton.IsVisible = true;
                    break;
                default : 
                    mapPageButton.IsVisible = true;
                    activityPageButton.IsVisible = false;
                    break;
            }
            if (change) //allow time for UI to toggle
            {
                await Task.Delay(750);
            }
        }

        private void ShowPermissionsLabel()
        {
            permissionsLabel.IsVisible = true;
        }

        private void StartLiveTracking()
        {
            if (vm.HasPermissionLocation)
            {
                // The unit setting is copied to the device settings and to lm before tracking
                // starts, so reported distances use the same unit as the label.
                if (vm != null && vm.SystemSettings != null)
                {
                    Global.DeviceSettings.SetUsesKms(vm.SystemSettings.UsesKms);
                    lm.UsesKms = vm.SystemSettings.UsesKms;
                }
                lm.StartLiveTracking();
                ShowHideLiveTrackingInfo();
            }
        }

        /// <summary>
        /// Queues the permission check on the main thread and returns true before it completes.
        /// Without permission the map is hidden with a message.
        /// </summary>
        private bool StartLocationServices()
        {
            //Permissions are required for location tracking.
            Device.BeginInvokeOnMainThread(async () =>
            {
                vm.HasPermissionLocation = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>() == Plugin.Permissions.Abstractions.PermissionStatus.Granted;
                if (vm.HasPermissionLocation == false)
                {
                    ShowLocationMessage("Location services disabled." + Environment.NewLine + "Activities will not contain GPS data");
                    ShowPermissionsLabel();
                    ShowAddressStatus();
                }
                else
                {
                    // When not adding, startup events are subscribed and a position is requested;
                    // the result arrives through OnCurrentPosition, OnCurrentPositionFailed or
                    // OnCurrentPositionRefine. When adding, the fetch is skipped and the change
                    // events are subscribed directly.
                    if (!vm.IsAddingActivity)
                    {
                        if (lm != null)
                        {
                            SubscribeLocationStartupEvents();
                            ShowAddressStatus();
                            if (vm.HasPermissionLocation && !vm.IsAddingActivity)
                            {
                                await lm.GetCurrentPosition();
                            }
                        }
                    }
                    else
                    {
                        SubscribeLocationChangeEvents();
                        ShowAddressStatus();
                        vm.IsMapLoaded = true;
                        isMapDrawn = true;
                    }
                }
            });
            return true;
        }

        private void StartNewActivity()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Live-track categories are gated. A free user with 5 or more routes used is
                // stopped, and so is a device without location service or without a loaded map.
                // Each stop clears IsAddingActivity and rewires the buttons itself, because
                // DoOnLoaded will not run on that path.
                if (vm.CurrentCategory != null && vm.CurrentCategory.CategoryIsLiveTrack)
                {
                    if (!Global.HasSubscription && LocalSettings.AppRouteTracksUsed >= 5)
                    {
                        vm.IsAddingActivity = false;
                        await Task.Delay(500);
                        ShowSlideUp("Max. 5 routes available" + Environment.NewLine + "in free version", closeDelay: 0);
                        SubscribeEvents();
                        return;
                    }
                    if (!lm.IsLocationServiceAvailable || !vm.IsMapLoaded)
                    {
                        vm.IsAddingActivity = false;
                        await Task.Delay(250);
                        ShowSlideUp("No GPS available");
                        SubscribeEvents();
                        return;
                    }
                }

                if (vm.ActivityList == null)
                {
                    vm.ActivityList = new ObservableCollection<TimesheetItem>();
                }
                // A null category passes false for live tracking, so the activity starts
                // untracked.
                vm.CurrentActivity = await vm.StartActiveTimesheet(Global.CurrentUser, lm, false, vm.CurrentCategory?.CategoryIsLiveTrack == true);

                if (vm.CurrentActivity != null)
                {
                    // Untracked starts, or starts that cannot track, show panel 0. Existing rows
                    // are refreshed before the new one is added.
                    if (!vm.CurrentActivity.TimesheetIsLiveTrack || !lm.IsLocationServiceAvailable || !vm.IsMapLoaded)
                    {
                        await ShowPanel(0);
                    }
                    foreach (var activity in vm.ActivityList)
                    {
                        activity.RefreshUI();
                    }
                    // Added before DoOnLoaded so LoadGrid picks it as the last and current
                    // activity.
                    vm.ActivityList.Add(vm.CurrentActivity);
                    DoOnLoaded();
                    // Tracked starts then switch to panel 1 and begin live tracking after the list
                    // is loaded.
                    if (vm.CurrentActivity.TimesheetIsLiveTrack && lm.IsLocationServiceAvailable)
                    {
                        ShowHideLiveTrackingInfo();
                        await ShowPanel(1);
                        StartLiveTracking();
                    }
                }
            });
        }

        private void StartTimer()
        {
            // The network icon is refreshed on every call; the loop is started only once per view
            // model flag.
            ShowNetworkStatus();

            if (!vm.IsTimerStarted)
            {
                vm.IsTimerStarted = true;
                _ = Task.Run(async () =>
                {
                    var tick = true;
                    // tick is never changed, so the loop keeps running after the page disappears.
                    // Because it reads the vm field, it refreshes whichever view model is
                    // currently assigned.
                    while (tick)
                    {
                        await Task.Delay(1000);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (vm.ActivityList != null)
                            {
                                foreach (var timesheetItem in vm.ActivityList)
                                {
                                    timesheetItem.RefreshActivityUI();
                                }
                            }
                        });
                    }
                });
            }
        }

        private void SubscribeAppResume()
        {
            // Resume wiring exists only on iOS; UnsubscribeAppResume mirrors this check.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if ((Application.Current as App) != null)
                {
                    (Application.Current as App).OnResumeHandler += OnResume;
                }
            }
        }

        private void SubscribeEvents()
        {
            startButton.Clicked -= OnButtonClicked;
            startButton.Clicked += OnButtonClicked;
            mapPageButton.Clicked -= OnButtonClicked;
            mapPageButton.Clicked += OnButtonClicked;
            activityPageButton.Clicked -= OnButtonClicked;
            activityPageButton.Clicked += OnButtonClicked;
        }

        private void SubscribeLocationChangeEvents()
        {
            // Each handler is removed before it is added, so repeated calls keep a single
            // subscription.
            if (lm != null)
            {
                lm.OnAddressChanged -= OnAddressChanged;
                lm.OnAddressChanged += OnAddressChanged;
                lm.OnPositionChanged -= OnPositionChanged;
                lm.OnPositionChanged += OnPositionChanged;
                lm.OnLiveTrackStopped -= OnLiveTrackStopped;
                lm.OnLiveTrackStopped += OnLiveTrackStopped;
            }
        }

        private void SubscribeLocationStartupEvents()
        {
            if (lm != null)
            {
                lm.OnCurrentPosition -= OnCurrentPosition;
                lm.OnCurrentPosition += OnCurrentPosition;
                lm.OnCurrentPositionFailed -= OnCurrentPositionFailed;
                lm.OnCurrentPositionFailed += OnCurrentPositionFailed;
                lm.OnCurrentPositionRefine -= OnCurrentPositionRefine;
                lm.OnCurrentPositionRefine += OnCurrentPositionRefine;
            }
        }

        private void UnsubscribeAppResume()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                if ((Application.Current as App) != null)
                {
                    (Application.Current as App).OnResumeHandler -= OnResume;
                }
            }
        }

        private void UnsubscribeEvents()
        {
            startButton.Clicked -= OnButtonClicked;
            mapPageButton.Clicked -= OnButtonClicked;
            activityPageButton.Clicked -= OnButtonClicked;
        }

        private void UnSubscribeLocationChangeEvents()
        {
            if (lm != null)
            {
                lm.OnAddressChanged -= OnAddressChanged;
                lm.OnPositionChanged -= OnPositionChanged;
                // OnLiveTrackStopped stays attached while a category is being chosen, so the
                // tracking labels still reset if tracking stops then.
                if (vm != null && !vm.IsSelectingCategory)
                {
                    lm.OnLiveTrackStopped -= OnLiveTrackStopped;
                }
            }
        }

        private void UnSubscribeLocationStartupEvents()
        {
            if (lm != null)
            {
                lm.OnCurrentPosition -= OnCurrentPosition;
                lm.OnCurrentPositionFailed -= OnCurrentPositionFailed;
                lm.OnCurrentPositionRefine -= OnCurrentPositionRefine;
            }
        }

        /// <summary>
        /// Null args are ignored. The address parts are copied onto the current user, the pin's
        /// title and address are refreshed, and the label shows the full address.
        /// </summary>
        public void OnAddressChanged(object sender, AddressChangedEventArgs e)
        {
            if (e != null)
            {
                if (Global.CurrentUser != null)
                {
                    Global.CurrentUser.GPSAddress = e.currentAddress;
                    Global.CurrentUser.GPSSubThoroughFare = e.subThoroughfare;
                    Global.CurrentUser.GPSThoroughFare = e.thoroughfare;
                    Global.CurrentUser.GPSLocality = e.locality;
                    Global.CurrentUser.GPSAdminArea = e.adminArea;
                    Global.CurrentUser.GPSPostalCode = e.postalCode;
                    if (currentPin != null)
                    {
                        currentPin.Title = Global.CurrentUser.UserNameUI;
                        currentPin.Address = Global.CurrentUser.GPSAddress;
                        MapHelper.UpdatePinAddress(map, currentPin);
                    }
                }
                ShowAddressMessage(e.currentAddress);
            }
        }

        private async void OnButtonClicked(object sender, EventArgs e)
        {
            // One handler serves all three buttons, told apart by sender, and IsBusy ignores
            // repeat taps until the awaited navigation or panel change finishes.
            if (!vm.IsBusy)
            {
                vm.IsBusy = true;
                try
                {
                    if (sender == startButton)
                    {
                        // Builds a draft item with the default category and the current time,
                        // preselects that category in the list, and opens CategorySelectPage;
                        // nothing else is stored here.
                        var startDateTime = DateTime.Now;
                        vm.IsSelectingCategory = true;
                        vm.CurrentActivity = new TimesheetItem
                        {
                            UserId = Global.CurrentUserId,
                            CategoryId = Global.Default_Category_Id,
                            CategoryDescription = Global.Default_Category_Description,
                            TimesheetStartDateTime = startDateTime
                        };
                        vm.CurrentCategory = vm.CategoryList.Where(x => x.Id == vm.CurrentActivity.CategoryId).FirstOrDefault();
                        vm.CurrentCategory?.SetSelected(true);
                        await this.OpenPage(new CategorySelectPage());
                    }
                    if (sender == mapPageButton)
                    {
                        await ShowPanel(1);
                    }
                    if (sender == activityPageButton)
                    {
                        await ShowPanel(0);
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        protected async void OnConfirmDeleteTimesheet()
        {
            // The popup is hidden and the swipe reset before the delete. The view is then
            // refreshed, and the empty-list status updates if this was the last row.
            await CustomPopupPage.HidePopup();
            dataGrid.ResetSwipeOffset();
            await vm.DeleteActiveTimesheet(vm.CurrentActivity, lm);
            if (vm.IsEditingActivity)
            {
                vm.ActivityList.CalculateLevelsAndTotals();
            }
            if (dataGrid.View != null)
            {
                if (dataGrid.View.TopLevelGroup != null)
                {
                    dataGrid.View.TopLevelGroup.UpdateCaptionSummaries();
                }
                dataGrid.View.Refresh();
            }
            ShowActivityStatus();
        }

        protected async void OnConfirmRestartTimesheet()
        {
            await CustomPopupPage.HidePopup();
            // Applies the same route limit and GPS checks as StartNewActivity before restarting a
            // tracked activity.
            if (vm.CurrentActivity != null && vm.CurrentActivity.TimesheetIsLiveTrack)
            {
                if (!Global.HasSubscription && LocalSettings.AppRouteTracksUsed >= 5)
                {
                    vm.IsAddingActivity = false;
                    ShowSlideUp("Max. 5 routes available" + Environment.NewLine + "in free version", closeDelay: 0);
                    SubscribeEvents();
                    return;
                }
                if (!lm.IsLocationServiceAvailable || !vm.IsMapLoaded)
                {
                    vm.IsAddingActivity = false;
                    await Task.Delay(250);
                    ShowSlideUp("No GPS available");
                    SubscribeEvents();
                    return;
                }
            }

            vm.IsAddingActivity = true;
            // On success the new current activity is appended and grid, scroll and tracking are
            // updated. A false result is reported as a deleted category.
            if (await vm.RestartTimesheetActivity(lm))
            {
                if (vm.CurrentActivity != null)
                {
                    vm.ActivityList.Add(vm.CurrentActivity);
                    if (vm.CurrentActivity.TimesheetIsLiveTrack)
                    {
                        ShowHideLiveTrackingInfo();
                        await ShowPanel(1);
                        StartLiveTracking();
                    }
                    vm.CurrentActivity.RefreshUI();
                    LoadGrid();
                    ScrollToLast();
                    InAppRating.CheckRequestUserRating();
                }
            }
            else
            {
                vm.IsAddingActivity = false;
                await Task.Delay(250);
                ShowSlideUp("Can't restart a deleted category");
            }
        }

        protected async void OnConfirmStopTimesheet()
        {
            await CustomPopupPage.HidePopup();
            if (vm.CurrentActivity != null)
            {
                // After stopping, the track data held in memory is dropped and the row refreshed
                // on the main thread.
                await vm.StopActiveTimesheet(Global.CurrentUser, lm, vm.CurrentActivity, true);
                vm.CurrentActivity.IsModifiedTrack = false;
                vm.CurrentActivity.TimesheetTrack = null;
                vm.CurrentActivity.TimesheetTrackData = null;
                Device.BeginInvokeOnMainThread(() => { vm.CurrentActivity.RefreshUI();});
                InAppRating.CheckRequestUserRating();
            }
        }

        private void OnCurrentPosition(object sender, PositionChangedEventArgs e)
        {
            // Each fresh fix resets the segment and recentre flags and stores the coordinates on
            // the current user.
            Device.BeginInvokeOnMainThread(async () =>
            {
                isMapDrawn = false;
                vm.IsAllowLineSegments = false;
                vm.HasPositionChanged = false;
                if (e.position != null && Global.CurrentUser != null)
                {
                    Global.CurrentUser.GPSLatitude = e.position.Latitude;
                    Global.CurrentUser.GPSLongitude = e.position.Longitude;
                    if (currentPin != null)
                    {
                        currentPin.Title = Global.CurrentUser.UserNameUI;
                        currentPin.Address = Global.CurrentUser.GPSAddress;
                    }
                }

                // && binds before ||, so the test is (not fully shown and not loaded) or (hidden
                // and loaded). After HideMap, opacity 0 with IsMapLoaded false matches the first
                // clause, and the map is moved with forced zoom and faded in.
                if (map.Opacity != 1 && !vm.IsMapLoaded || map.Opacity == 0 && vm.IsMapLoaded)
                {
                    HideLocationLabel();
                    HidePermissionsLabel();
                    MoveMapToPosition(e, true);
                    _ = await ShowMap(); // move and show immediately for first position
                }
                // Move map again after it is drawn (workaround, as also does not move on drawing on Android)
                if (await MapIsDrawn())
                {
                    CenterMapWhenIdle(e, 10000);
                    lm.StartAddressListening();
                    lm.StartLocationListening();
                    ShowHideLiveTrackingInfo();
                    ShowAddressStatus();
                    SubscribeLocationChangeEvents();
                    vm.IsMapLoaded = true;
                    isMapDrawn = true;
                }
            });

        }

        private void OnCurrentPositionFailed(object sender, PositionChangedEventArgs e)
        {
            // Hides the map with a message but enables the start button, so activities can still
            // be recorded without GPS.
            ShowLocationMessage("Current location not available." + Environment.NewLine + "Recorded activities will not contain GPS data");
            ShowAddressMessage("CURRENT LOCATION NOT AVAILABLE");
            startButton.IsEnabled = true;
        }

        private void OnCurrentPositionRefine(object sender, PositionChangedEventArgs e)
        {
            // HideMap clears IsMapLoaded here, so the next OnCurrentPosition shows the map again.
            ShowLocationMessage("Acquiring GPS signal, please wait...");
        }

        private async void OnDataGridSwipeRightEdit(object sender, EventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    // Blocked while the grid is editing. IsEditingActivity makes the next load
                    // keep grouping and recalculate totals, and the swipe resets only after the
                    // page has opened.
                    if (vm.CurrentActivity != null && !dataGrid.IsEditing())
                    {
                        vm.IsEditingActivity = true;
                        vm.CurrentTimesheet = vm.CurrentActivity;
                        await this.OpenPage(new TimesheetItemPage(vm, vm.CurrentActivity, lm));
                        dataGrid.ResetSwipeOffset();
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        private void OnDataGridSwipeRightDelete(object sender, EventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    // ConfirmAndExecute is async void and not awaited, so IsBusy is released as
                    // soon as it yields, before the popup appears.
                    ConfirmAndExecute(UserAction.Deleting);
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        private void OnLiveTrackStopped(object sender, PositionChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(250);
                ShowHideLiveTrackingInfo();
            });
        }

        private void OnDataGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            if (dataGrid != null)
            {
                // Only caption summary rows are forced to 40 high, and Handled is set only when
                // the height actually changes.
                bool isCaptionSummaryRow = dataGrid.IsCaptionSummaryRow(e.RowIndex);
                if (!isCaptionSummaryRow)
                {
                    return;
                }

                if (e.Height != 40)
                {
                    e.Height = 40;
                    e.Handled = true;
                }
            }
        }

        private void OnDataGridSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // Mirrors the grid's selection changes into each TimesheetItem's own selected state.
            foreach (var item in e.AddedItems)
            {
                var timesheet = item as TimesheetItem;
                if (timesheet != null)
                {
                    timesheet.SetSelected(true);
                }
            }
            foreach (var item in e.RemovedItems)
            {
                var timesheet = item as TimesheetItem;
                if (timesheet != null)
                {
                    timesheet.SetSelected(false);
                }
            }
        }

        private void OnDataGridSwiping(object sender, Syncfusion.SfDataGrid.XForms.SwipingEventArgs e)
        {
            if (dataGrid != null)
            {
                vm.IsDataGridSwiping = true;
            }
        }

        private void OnDataGridTapped(object sender, GridTappedEventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    if (e.RowData != null)
                    {
                        var currentActivity = e.RowData as TimesheetItem;
                        if (currentActivity != null)
                        {
                            vm.CurrentActivity = currentActivity;
                            if (vm.CurrentActivity != null)
                            {
                                // A running activity prompts to stop, and a stopped one prompts to
                                // restart.
                                if (vm.CurrentActivity.ActiveTimesheetStarted)
                                {
                                    ConfirmAndExecute(UserAction.StopTimesheet);
                                }
                                else
                                {
                                    ConfirmAndExecute(UserAction.RestartTimesheet);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        private void OnDataGridSwipeStarted(object sender, Syncfusion.SfDataGrid.XForms.SwipeStartedEventArgs e)
        {
            // Swipes are cancelled while the grid is editing.
            e.Cancel = dataGrid.IsEditing();
        }

        private void OnDataGridSwipeEnded(object sender, Syncfusion.SfDataGrid.XForms.SwipeEndedEventArgs e)
        {
            vm.IsDataGridSwiping = false;
            // The swiped row becomes the current and selected activity, so the swipe actions act
            // on that row.
            if (!dataGrid.IsEditing())
            {
                var currentActivity = e.RowData as TimesheetItem;
                if (currentActivity != null)
                {
                    vm.CurrentActivity = currentActivity;
                    dataGrid.SelectedItem = currentActivity;
                }
            }
        }

        private async void OnGestureSettingsTapped(object sender, EventArgs e)
        {
            if (!isCheckingPermissions)
            {
                try
                {
                    // The flag stays set while the check is awaited, so an appearance during that
                    // time takes the lighter DoOnLoaded path.
                    isCheckingPermissions = true;
                    await vm.CheckUserPermissions();
                }
                finally
                {
                    isCheckingPermissions = false;
                }
            }
        }

        public void OnPositionChanged(object sender, PositionChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Setting this makes any pending idle recentre give up.
                vm.HasPositionChanged = true;  // Force abandon re-center logic

                if (e.position != null && Global.CurrentUser != null)
                {
                    Global.CurrentUser.GPSLatitude = e.position.Latitude;
                    Global.CurrentUser.GPSLongitude = e.position.Longitude;
                    if (currentPin != null)
                    {
                        currentPin.Title = Global.CurrentUser.UserNameUI;
                        currentPin.Address = Global.CurrentUser.GPSAddress;
                    }
                }

                // The map moves only after OnCurrentPosition has drawn it. After a 1 s wait, a
                // tracked distance of 3.14159 shows as "Kms: 3.14"; exceptions here are ignored.
                if (isMapDrawn && vm.IsMapLoaded)
                {
                    try
                    {
                        CancelMapCenter();
                        _ = MoveMapToPosition(e);
                        await Task.Delay(1000);
                        var distance = e.distanceTravelled;
                        if (vm.SystemSettings != null && lm != null)
                        {
                            lm.UsesKms = vm.SystemSettings.UsesKms;
                        }
                        if (lm.IsLiveTracking)
                        {
                            liveTrackLabel.Text = distanceUnit + " " + Math.Round(distance,2).ToString();
                        }
                    }
                    catch
                    {
                        ;
                    }
                }
            });
        }

        private void OnResume(object sender, EventArgs e)
        {
            // On iOS resume the appearing logic runs again without calling base.OnAppearing.
            DoOnAppearing();
        }
    }
}
