/*
 * Map pin face of a team member: a coloured badge with the member's initials, rendered to a
 * bitmap (IViewToBitmap) for the team map.
 */
using System.Linq;
using TimesheetExpress.Helpers;
using Xamarin.Forms;

namespace TimesheetExpress.ViewCustom
{
    public class UserPinView : ContentView
    {
        public UserPinView(MapPin pin)
        {
            var initials = new[] { pin.UserFirstName, pin.UserLastName }
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(0, 1).ToUpperInvariant());
            var text = string.Concat(initials);

            WidthRequest = 40;
            HeightRequest = 40;
            Content = new Frame
            {
                BackgroundColor = Colors.TeamMemberPinBackgroundColor,
                CornerRadius = 20,
                Padding = 0,
                Content = new Label
                {
                    Text = string.IsNullOrEmpty(text) ? pin.UserName : text,
                    TextColor = Colors.TeamMemberPinTextColor,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }
            };
        }
    }
}
