// Stand-in for Plugin.Iconize (Xam.Plugin.Iconize): icon font modules registered with Iconize.With, toolbar
// items and images that carry an icon key and colour (no glyph drawing headless), and the navigation page.
// The app's own font module (Plugin.Iconize.Fonts.TimesheetExpressIconsModule) builds on IconModule.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public interface IIcon
    {
        string Key { get; }
        char Character { get; }
    }

    public class Icon : IIcon
    {
        public Icon(string key, char character)
        {
            Key = key;
            Character = character;
        }

        public string Key { get; }
        public char Character { get; }
    }

    public interface IIconModule
    {
        string FontFamily { get; }
        string FontName { get; }
        string FontPath { get; }
        ICollection<string> Keys { get; }
        ICollection<IIcon> Characters { get; }
        IIcon GetIcon(string key);
        bool HasIcon(string key);
    }

    public class IconModule : IIconModule
    {
        readonly Dictionary<string, IIcon> icons = new Dictionary<string, IIcon>();

        public IconModule(string fontFamily, string fontName, string fontPath, IEnumerable<IIcon> icons)
        {
            FontFamily = fontFamily;
            FontName = fontName;
            FontPath = fontPath;
            foreach (var icon in icons)
            {
                this.icons[icon.Key] = icon;
            }
        }

        public string FontFamily { get; }
        public string FontName { get; }
        public string FontPath { get; }
        public ICollection<string> Keys => icons.Keys;
        public ICollection<IIcon> Characters => icons.Values;

        public IIcon GetIcon(string key) => key != null && icons.TryGetValue(key, out var icon) ? icon : null;

        public bool HasIcon(string key) => GetIcon(key) != null;
    }

    public static class IconExtensions
    {
        public static void Add(this IList<IIcon> icons, string key, char character) => icons.Add(new Icon(key, character));
    }

    public static class Iconize
    {
        public static IList<IIconModule> Modules { get; } = new List<IIconModule>();

        public static void With(IIconModule module)
        {
            if (!Modules.Contains(module))
            {
                Modules.Add(module);
            }
        }

        public static IIcon FindIconForKey(string key) => Modules.Select(m => m.GetIcon(key)).FirstOrDefault(i => i != null);
    }

    public class IconToolbarItem : ToolbarItem
    {
        public static readonly BindableProperty IconColorProperty =
            BindableProperty.Create(nameof(IconColor), typeof(Color), typeof(IconToolbarItem), Color.Default);

        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(IconToolbarItem), true);

        public Color IconColor
        {
            get => (Color)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        /// <summary>
        /// Only stored here: nothing in this stub reads it, so a false value leaves the item in
        /// ToolbarItems.
        /// </summary>
        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }
    }

    public class IconImage : Image
    {
        public static readonly BindableProperty IconProperty =
            BindableProperty.Create(nameof(Icon), typeof(string), typeof(IconImage));

        public static readonly BindableProperty IconColorProperty =
            BindableProperty.Create(nameof(IconColor), typeof(Color), typeof(IconImage), Color.Default);

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Color IconColor
        {
            get => (Color)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }
    }

    /// <summary>
    /// A plain NavigationPage in this stub, whereas the plugin's page is what shows IconToolbarItem
    /// glyphs in the toolbar, which nothing here does.
    /// </summary>
    public class IconNavigationPage : NavigationPage
    {
        public IconNavigationPage()
        {
        }

        public IconNavigationPage(Page root) : base(root)
        {
        }
    }
}
