/*
 * Asks the user to rate the app in the store. After an activity is stopped or restarted the
 * question comes only until the user answers "Later" once in this run (Global.AppRatingDeferred);
 * the menu's Rate Us entry always asks.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public static class InAppRating
    {
        const string StoreAddress = "market://details?id=com.xamarin.timesheetexpress";

        public static async void CheckRequestUserRating(bool showAlways = false)
        {
            if (!showAlways && Global.AppRatingDeferred)
                return;

            var page = Application.Current?.MainPage;
            if (page == null)
                return;

            if (await page.DisplayAlert("Rate Timesheet Express", "Enjoying Timesheet Express? Please take a moment to rate it in the store.", "Rate Now", "Later"))
                await Launcher.TryOpenAsync(new Uri(StoreAddress));
            else
                Global.AppRatingDeferred = true;
        }
    }
}
