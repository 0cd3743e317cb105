/*
 * Static helpers that act on the app's main page as a FlyoutPage with a FlyoutMenuPage flyout.
 * They can push a subscription-status refresh to the menu and the detail pages, trim a navigation
 * stack down to its top page, set the current user and rebuild the menu, and test the type of the
 * top detail page. SetMenuUser and PageOnTop cast the main page directly, so they throw if it is a
 * different page type.
 */
using System;
using System.Linq;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public static class NavigationHelper
    {
        public static void ApplySubscriptionStatus()
        {
            try
            {
                // The try/catch covers only the scheduling call. Exceptions thrown inside this
                // lambda happen later on the main thread and are not caught here.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                                             {
                                                                 var mainPage = Xamarin.Forms.Application.Current.MainPage as FlyoutPage;

                                                                 // The as-casts make this method do nothing when the
                                                                 // main page or the flyout is not of the expected
                                                                 // type.
                                                                 if (mainPage != null)
                                                                 {
                                                                 var menu = mainPage.Flyout as FlyoutMenuPage;

                                                                 if (menu != null)
                                                                 {
                                                                     menu.ApplySubscriptionStatus();
                                                                 }

                                                                 var detail = mainPage.Detail;

                                                                 if (detail != null)
                                                                 {
                                                                     // The stack is copied so the loop walks a fixed list
                                                                     // even if a page's refresh changes the navigation.
                                                                     var stack = detail.Navigation.NavigationStack.ToList();

                                                                     foreach (var item in stack)
                                                                     {
                                                                         // ActivityPage is tried first, and a page that
                                                                         // matches it is not also tried as a
                                                                         // CustomToolbarContentPage.
                                                                         var page = item as ActivityPage;

                                                                         if (page != null)
                                                                         {
                                                                             page.ApplySubscriptionStatus();
                                                                         }
                                                                         else
                                                                         {
                                                                             var page2 = item as CustomToolbarContentPage;

                                                                             if (page2 != null)
                                                                             {
                                                                                 page2.ApplySubscriptionStatus();
                                                                             }
                                                                         }
                                                                     }
                                                                 }
                                                          }
                                                             });
            }

            catch
            {
                Logger.TrackEvent("NavigationHelper.ApplyUpgrade", "Started Returning User",null);
               
            }
        }

        public static void ClearNavigationStack(this INavigation navigation)
        {
            if (navigation != null)
            {
                int count = navigation.NavigationStack.Count();

                if (count > 0)
                {
                    var stack = navigation.NavigationStack.ToList();

                    // All pages except the last (top) one are removed. For a stack [A, B, C],
                    // count is 3, so A and B are removed and C stays. A one-page stack is left
                    // unchanged.
                    foreach (var screen in stack.Take(count - 1))
                    {
                        navigation.RemovePage(screen);
                    }
                }
            }
        }

        public static void SetMenuUser(UserItem user)
        {
            var menu = (FlyoutMenuPage) ((FlyoutPage) Xamarin.Forms.Application.Current.MainPage).Flyout;

            // A null user leaves Global.CurrentUser as it was, but the menu is still rebuilt.
            if (user!=null)
            Global.CurrentUser = user;

            menu.BuildMenu();
        }

        public static Boolean PageOnTop(Type pageType)
        {
            var mainPage = (FlyoutPage) Xamarin.Forms.Application.Current.MainPage;

            // An empty detail stack counts as "not on top".
            if (mainPage.Detail.Navigation.NavigationStack.Count > 0)
            {
                var position = mainPage.Detail.Navigation.NavigationStack.Count - 1;
                var page = mainPage.Detail.Navigation.NavigationStack[position];

                // This is an exact type match, so a subclass of pageType gives false.
                return page?.GetType() == pageType;
            }

            return false;
        }
    }
}
