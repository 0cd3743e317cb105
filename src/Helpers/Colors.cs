/*
 * Holds the app's colour palette as static Color values and lets Color.Accent be replaced at
 * runtime. Static fields are initialised top to bottom when the class is initialised, so aliases
 * such as BarBackgroundColor = PrimaryLight copy the struct value once. Reassigning PrimaryLight
 * later leaves those aliases unchanged, while MenuBadgeColor, being a property, reads
 * SecondaryLight on every call.
 */
using System.Reflection;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public static class Colors
    {
        public static Color MenuBadgeColor
        {
            get
            {
                return SecondaryLight;
            }
        }

        /// <summary>
        /// The Xamarin.Forms Color class in Accent property has a "private set" implementation,
        /// so we use Reflection to overwrite the Accent's Color at runtime.
        /// </summary>
        /// <param name="newAccentColor"></param>
        public static void ApplyAccentColor(Color newAccentColor)
        {
            // If either the property or its setter lookup comes back null, the method does nothing
            // and reports no error.
            var accentProperty = typeof(Color).GetRuntimeProperty("Accent");
            // Accent is static, so the object passed as the Invoke target is not used; only code
            // that reads Color.Accent after this call sees the new colour.
            accentProperty?.SetMethod?.Invoke(Color.Accent, new object[] { newAccentColor });
        }

        public static Color AppLaunchIconColor = Color.White;

        public static Color Black = Color.Black;

        /// <summary>
        /// Base palette: many fields below copy these by value, so these must stay declared above
        /// them.
        /// </summary>
        public static Color PrimaryLight = Color.FromHex("#3e4e71");

        public static Color PrimaryLightest = Color.FromHex("#5b6886");

        public static Color PrimaryDark = Color.FromHex("#293b62");

        public static Color SecondaryLight = Color.FromHex("#f3b446"); 

        public static Color SecondaryDark = Color.FromHex("#d6931e");

        public static Color SecondaryLightest = Color.FromHex("#f9c44c");

        /// <summary>
        /// Moving an alias above its source would copy a default Color value instead, because
        /// initialisers run in declaration order.
        /// </summary>
        public static Color BarBackgroundColor = PrimaryLight;

        public static Color BarTextColor = Color.White;

        public static Color BusyTextColor = Color.DimGray;

        public static Color ButtonAlertColor = Color.Tomato;

        public static Color ButtonColor = SecondaryLight;

        public static Color ButtonColorSecondary = Color.LightBlue;

        public static Color EntryBorderDarkFocusedColor = Color.DimGray;

        public static Color EntryBorderDarkUnfocusedColor = Color.Gray;

        public static Color EntryBorderLightFocusedColor = Color.White;

        public static Color EntryBorderLightUnfocusedColor = Color.WhiteSmoke;

        public static Color FieldEntryTextColor = Color.Black;

        public static Color FieldLabelTextColor = Color.DarkGray;

        public static Color FieldHyperlinkDarkColor = Color.DimGray;

        public static Color FieldHyperlinkLightColor = Color.WhiteSmoke;

        public static Color FieldTextColor = Color.DimGray;

        public static Color DrawerMenuBackgroundColor = Color.WhiteSmoke;

        public static Color DrawerMenuHeaderBackgroundColor = PrimaryDark;

        public static Color DrawerMenuHeaderTextColor = Color.White;

        public static Color DrawerMenuTextColor = Color.DimGray;

        public static Color FormBackgroundColor = Color.WhiteSmoke;

        public static Color FormBackgroundColorLight = Color.White;

        public static Color FormHeadingTextColor = Color.DimGray;

        public static Color LabelTextColorLight = Color.WhiteSmoke;

        public static Color ListBackgroundColor = Color.WhiteSmoke;

        /// <summary>
        /// Eight-digit hex puts alpha first, so this is PrimaryLightest's colour made partly
        /// transparent.
        /// </summary>
        public static Color ListGroupBackgroundColor = Color.FromHex("#bb5b6886");

        public static Color ListGroupTextColor = Color.White;

        public static Color ListGroupUnderlineColor = Color.LightGray;

        public static Color ListItemBackgroundColor = Color.White;

        /// <summary>
        /// The low alpha prefixes make these selection tints faint overlays; 33 is slightly more
        /// opaque than 22.
        /// </summary>
        public static Color ListItemSelectedActivityColor = Color.FromHex("#22d3d3d3");

        public static Color ListItemSelectedColor = Color.FromHex("#33d3d3d3");

        public static Color ListItemIconColor = PrimaryLightest;

        public static Color ListItemTextColor = Color.DimGray;

        public static Color ListItemOutlineColor = Color.Transparent;

        public static Color ListSubGroupBackgroundColor = Color.White;

        public static Color ListSubGroupTextColor = Color.DarkGray;

        public static Color IconAlertColor = Color.Tomato;

        public static Color MessageIncomingColor = Color.LightGray;

        public static Color MessageOutgoingColor = Color.FromHex("#7586ae");

        public static Color PlaceHolderTextColor = Color.LightGray;

        public static Color PopupBackgroundColor = Color.White;

        public static Color PopupButtonTextColor = PrimaryLight;

        public static Color PopupHeaderBackgroundColor = Color.White;

        public static Color PopupHeaderTextColor = Color.DimGray;

        public static Color PopupTextColor = Color.DimGray;

        /// <summary>
        /// Two-step alias: this copies ListItemIconColor, which already holds PrimaryLightest, so
        /// both must be declared earlier; WorkdayItem uses it for the enabled reminder icon.
        /// </summary>
        public static Color ReminderEnabledIconColor = ListItemIconColor;

        public static Color ReminderDisabledIconColor = Color.Silver;

        public static Color SlideDownBackgroundColor = Color.Transparent;

        public static Color SlideDownBackgroundInnerColor = Color.White;

        public static Color SlideDownDragBackgroundColor = PrimaryLightest;

        public static Color SlideDownDragIconColor = Color.White;

        public static Color SlideDownDragTextColor = Color.White;

        public static Color SlideUpBackgroundColor = PrimaryDark;

        public static Color SlideUpTextColor = Color.White;

        /// <summary>
        /// Summary status colours run from Tomato for pending through Orange for submitted to Green
        /// for approved.
        /// </summary>
        public static Color StatusSummaryPendingColor = Color.Tomato;

        public static Color StatusSummarySubmittedColor = Color.Orange;

        public static Color StatusSummaryApprovedColor = Color.Green;

        public static Color SyncAlertColor = Color.Tomato;

        public static Color TabHeaderBackgroundColor = Color.WhiteSmoke;

        public static Color TabHeaderIndicatorColor = PrimaryDark;

        public static Color TabHeaderIconColor = Color.LightGray;

        public static Color TabHeaderSelectionColor = Color.DimGray;

        public static Color TabHeaderTitleFontColor = Color.LightGray;

        public static Color TeamMemberPinBackgroundColor = PrimaryLightest;

        public static Color TeamMemberPinTextColor = Color.White;

        /// <summary>
        /// Timer text takes SecondaryLight's value as it was at class initialisation, the same as
        /// ButtonColor and, through the MenuBadgeColor property, the badge.
        /// </summary>
        public static Color TimerTextColor = SecondaryLight;

        public static Color TimerIconStopColor = Color.Red;

        public static Color TimerIconStartColor = Color.DarkSeaGreen;

        public static Color ToolbarIconColor = Color.White;

        public static Color Transparent = Color.Transparent;
    }
}
