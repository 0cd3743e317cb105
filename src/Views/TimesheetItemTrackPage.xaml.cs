/*
 * Shows one timesheet entry on a Google map, with start and stop pins and, when the entry has one,
 * its recorded GPS track. The constructor keeps the view model and entry and picks the start and
 * stop pin templates from the helper's base pins. Each time the page appears, LoadMap clears and
 * redraws the pins and moves the camera. LoadTrack then queues the track download and drawing on
 * the main thread, and enables the map controls once that attempt ends. A tap toggles the map
 * between street and hybrid, guarded by the view model's IsBusy flag.
 */
using Binateq.GpsTrackFilter;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using static TimesheetExpress.Helpers.MapHelper;

using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimesheetItemTrackPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Provides the selected team member, track download, system settings and the IsBusy flag
        /// used by the tap handler.
        /// </summary>
        private ViewModels.TimesheetListViewModel vm;

        /// <summary>
        /// Stays null if LoadBasePins returns null, and then neither pin template is set.
        /// </summary>
        private List<Helpers.MapPin> mapPins;

        /// <summary>
        /// Pin templates that LoadMap reuses and overwrites on every appearance; each is null when
        /// no base pin has the matching Id.
        /// </summary>
        private Helpers.MapPin startPin;
        private Helpers.MapPin stopPin;

        /// <summary>
        /// LoadTrack replaces this entry's TimesheetTrack with the downloaded points.
        /// </summary>
        private Models.TimesheetItem thisTimesheet;

        public TimesheetItemTrackPage(ViewModels.TimesheetListViewModel vm, Models.TimesheetItem timesheetItem, bool hasBackButton = true)
        {
            InitializeComponent();

            InitializeViewModel(vm, timesheetItem);

            NavigationPage.SetHasBackButton(this, hasBackButton);

            if (Device.RuntimePlatform == Device.iOS) {
                mapIconContainer.HorizontalOptions = LayoutOptions.Start;
            }
        }

        /// <summary>
        /// LoadMap runs first because it clears all pins, and LoadTrack only queues its drawing for
        /// later on the main thread.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            LoadMap();
            LoadTrack();

            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        private void InitializeViewModel(ViewModels.TimesheetListViewModel viewModel, Models.TimesheetItem timesheet)
        {
            vm = viewModel;

            thisTimesheet = timesheet;

            mapPins = Helpers.MapHelper.LoadBasePins();
            if (mapPins != null) {
                // Templates are found by their image-file Id here, once, so LoadMap can later set
                // Id to the user id without breaking this lookup.
                startPin = mapPins.Where(x => x.Id == "start_pin.png").FirstOrDefault();
                stopPin = mapPins.Where(x => x.Id == "stop_pin.png").FirstOrDefault();
            }
        }

        private void LoadMap()
        {
            if (thisTimesheet != null) {
                string startAddress = thisTimesheet.TimesheetStartAddress;
                string stopAddress = thisTimesheet.TimesheetStopAddress;

                Position vStartPos = new Position(thisTimesheet.TimesheetStartLatitude, thisTimesheet.TimesheetStartLongitude);
                Position vStopPos = new Position(thisTimesheet.TimesheetStopLatitude, thisTimesheet.TimesheetStopLongitude);

                // Only the exact point (0,0) counts as missing; (0, 12.5) is still valid.
                bool vStartPosValid = vStartPos.Latitude != 0 || vStartPos.Longitude != 0;
                bool vStopPosValid = vStopPos.Latitude != 0 || vStopPos.Longitude != 0;

                // The team member chosen in the view model wins; otherwise the current user is
                // used only if they own the entry, else both stay empty.
                string userId = "";
                string userName = "";
                if (vm.CurrentTeamMember != null) {
                    userId = vm.CurrentTeamMember.MemberId;
                    userName = vm.CurrentTeamMember.MemberName;
                } else if (Global.CurrentUser != null && Global.CurrentUserId == thisTimesheet.UserId) {
                    userId = Global.CurrentUser.Id;
                    userName = Global.CurrentUser.UserName;
                }

                try {
                    if (map != null) {
                        // Clearing first keeps repeated appearances from stacking duplicate pins.
                        map.Pins.Clear();

                        if (vStartPosValid) {
                            startPin.Address = startAddress;
                            startPin.AlignCenter = false;
                            startPin.Id = userId;
                            startPin.RemoveOld = true;
                            // Only the start pin carries the entry's description.
                            startPin.Description = thisTimesheet.TimesheetDescription;
                            startPin.MapPosition = vStartPos;
                            startPin.Title = thisTimesheet.TimesheetStartPinDescription;
                            startPin.UserName = userName;

                            Helpers.MapHelper.DrawPinAt(map, startPin);
                        }
                        if (vStopPosValid) {
                            stopPin.Address = stopAddress;
                            stopPin.AlignCenter = false;
                            stopPin.Id = userId;
                            stopPin.RemoveOld = true;
                            stopPin.MapPosition = vStopPos;
                            stopPin.Title = thisTimesheet.TimesheetStopPinDescription;
                            stopPin.UserName = userName;

                            Helpers.MapHelper.DrawPinAt(map, stopPin);
                        }
                        if (vStartPosValid && vStopPosValid) {
                            // Min and max of two points give the corners of their bounding box, so
                            // the distance below is simply the distance between the two pins.
                            double minLatitude = Math.Min(vStartPos.Latitude, vStopPos.Latitude);
                            double maxLatitude = Math.Max(vStartPos.Latitude, vStopPos.Latitude);
                            double minLongitude = Math.Min(vStartPos.Longitude, vStopPos.Longitude);
                            double maxLongitude = Math.Max(vStartPos.Longitude, vStopPos.Longitude);

                            // Example: start (10,20) and stop (12,24) give the centre (11,22).
                            double finalLat = (minLatitude + maxLatitude) / 2;
                            double finalLong = (minLongitude + maxLongitude) / 2;

                            double distance = Helpers.MapHelper.DistanceCalc.CalcDistance(minLatitude, minLongitude, maxLatitude, maxLongitude, DistanceUnit.Kilometers);

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // The radius is 0.7 times the pin distance, and each pin sits at
                                // half that distance from the centre. A 10 km gap gives a 7 km
                                // radius with the pins 5 km out, leaving margin on both sides.
                                map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(finalLat, finalLong), Distance.FromKilometers(distance * 0.7)), false);

                                // Opacity is set to 1 only after the camera move plus a 100 ms
                                // pause.
                                await System.Threading.Tasks.Task.Delay(100);
                                map.Opacity = 1;
                            });
                        } else if (vStartPosValid && !vStopPosValid) {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                map.MoveToRegion(MapSpan.FromCenterAndRadius(vStartPos, Distance.FromMeters(325)), false);

                                await System.Threading.Tasks.Task.Delay(100);
                                map.Opacity = 1;
                            });
                        } else if (!vStartPosValid && vStopPosValid) {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                map.MoveToRegion(MapSpan.FromCenterAndRadius(vStopPos, Distance.FromMeters(325)), false);

                                await System.Threading.Tasks.Task.Delay(100);
                                map.Opacity = 1;
                            });
                        }
                    }
                } catch (Exception) { }
            }
        }

        /// <summary>
        /// The response is Base64 of UTF-8 JSON holding a list of Location points. Any failure in
        /// download, decoding, parsing or drawing shows "Invalid Track Data". SetMapState runs
        /// after either outcome.
        /// </summary>
        private void LoadTrack()
        {
            if (thisTimesheet != null && thisTimesheet.TimesheetHasTrack) {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The label shows progress until a description replaces it.
                    trackInfoContainer.IsVisible = true;
                    trackInfoLabel.Text = "Loading map...";

                    try {
                        string vResponse = await vm.RetrieveTimesheetTrackData(thisTimesheet.UserId, thisTimesheet.TimesheetTrackId);

                        byte[] vData = Convert.FromBase64String(vResponse);
                        string vTrackJson = Encoding.UTF8.GetString(vData, 0, vData.Length);

                        IEnumerable<Location> vTrack = JsonConvert.DeserializeObject<IEnumerable<Location>>(vTrackJson);

                        // Without system settings, distances are not shown in kilometres.
                        bool vUsesKms = vm.SystemSettings != null ? vm.SystemSettings.UsesKms : false;

                        thisTimesheet.TimesheetTrack = vTrack;

                        string trackDescription = Helpers.MapHelper.DrawTrackOnMap(map, thisTimesheet, vTrack, vUsesKms, true);
                        // An empty description leaves "Loading map..." on screen.
                        if (!string.IsNullOrEmpty(trackDescription)) {
                            trackInfoLabel.Text = trackDescription;
                        }
                    } catch {
                        trackInfoLabel.Text = "Invalid Track Data";
                    }

                    SetMapState();
                });
            }
        }

        /// <summary>
        /// Turns on every gesture and map control; it is called only at the end of LoadTrack, so
        /// entries without a track never reach it.
        /// </summary>
        private void SetMapState()
        {
            map.UiSettings.CompassEnabled = true;
            map.UiSettings.MapToolbarEnabled = true;
            map.UiSettings.RotateGesturesEnabled = true;
            map.UiSettings.ScrollGesturesEnabled = true;
            map.UiSettings.TiltGesturesEnabled = true;
            map.UiSettings.ZoomControlsEnabled = true;
            map.UiSettings.ZoomGesturesEnabled = true;
        }

        private void SubscribeEvents()
        {
        }

        private void UnsubscribeEvents()
        {
        }

        /// <summary>
        /// Skips the tap while the view model is busy, and the finally block always clears IsBusy
        /// again. Any type other than Street switches back to Street.
        /// </summary>
        private void OnGestureRecognizerTapped(object sender, EventArgs e)
        {
            if (!vm.IsBusy) {
                try {
                    vm.IsBusy = true;

                    if (map.MapType == MapType.Street) {
                        map.MapType = MapType.Hybrid;
                        // A white icon on hybrid imagery and the list-item colour on the street
                        // map.
                        mapIcon.IconColor = Color.White;
                    } else {
                        map.MapType = MapType.Street;
                        mapIcon.IconColor = Helpers.Colors.ListItemIconColor;
                    }
                } finally {
                    vm.IsBusy = false;
                }
            }
        }
    }
}
