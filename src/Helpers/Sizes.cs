/*
 * Platform-dependent layout constants. Each getter checks Device.RuntimePlatform, and some iOS
 * values are split further by App.IsSmallDevice. Values are recomputed on every read rather than
 * cached.
 */
using TimesheetExpress.Views;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public static class Sizes
    {
        /// <summary>
        /// iOS small devices get 40 and other iOS devices get 50. Other platforms get 40.
        /// </summary>
        public static double AppLaunchIconSize
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.IsSmallDevice)
                    {
                        return 40;
                    }
                    else
                    {
                        return 50;
                    }
                }
                else
                {
                    return 40;
                }
            }
        }

        /// <summary>
        /// Every branch returns 40, so neither the platform nor the device size changes the result.
        /// </summary>
        public static double AppLaunchIconSizeSmall
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.IsSmallDevice)
                    {
                        return 40;
                    }
                    else
                    {
                        return 40;
                    }
                }
                else
                {
                    return 40;
                }
            }
        }

        public static double AppLaunchIconSizeRotator => 30;

        /// <summary>
        /// Only larger iOS devices get the Medium named size. Small iOS devices and other platforms
        /// get Small.
        /// </summary>
        public static double AppLaunchSubtitleFontSize
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.IsSmallDevice)
                    {
                        return Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    }
                    else
                    {
                        return Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    }
                }
                else
                {
                    return Device.GetNamedSize(NamedSize.Small, typeof(Label));
                }
            }
        }

        /// <summary>
        /// Every branch returns the Medium named size for Label.
        /// </summary>
        public static double AppLaunchTitleFontSize
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.IsSmallDevice)
                    {
                        return Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    }
                    else
                    {
                        return Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    }
                }
                else
                {
                    return Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                }
            }
        }

        /// <summary>
        /// The number converts implicitly to a uniform Thickness, so 32 becomes 32 on all four
        /// sides.
        /// </summary>
        public static Thickness ButtonCornerRadius
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return 32;
                }
                else
                {
                    return 6;
                }
            }
        }

        public static double ButtonHeight => 50;
        public static double ButtonHeightSmall => 45;

        /// <summary>
        /// iOS gets 16 here, while the double variant below gives iOS 8. Other platforms get 4 in
        /// both.
        /// </summary>
        public static float EditCornerRadius
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return 16;
                }
                else
                {
                    return 4;
                }
            }
        }

        public static double EditCornerRadiusAsDouble
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return 8;
                }
                else
                {
                    return 4;
                }
            }
        }

        /// <summary>
        /// iOS small devices get 180 and other iOS devices get 250. Other platforms get 180.
        /// </summary>
        public static double MenuHeaderHeight
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.IsSmallDevice)
                    {
                        return 180;
                    }
                    else
                    {
                        return 250;
                    }
                }
                else
                {
                    return 180;
                }
            }
        }
    }
}
