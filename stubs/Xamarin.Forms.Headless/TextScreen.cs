// Stand-in for the Android renderer's screen: prints what a renderer would show (the current page, its
// toolbar, its named elements with their text or value, the rows of its lists and grids, the top popup, a
// pending alert, action sheet or prompt, device notifications and browser openings) and reads the user's
// commands: tap, type, pick, swipe, hold, toolbar, menu, answer, back, wait, show, quit.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Syncfusion.ListView.XForms;
using Syncfusion.SfAutoComplete.XForms;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfNumericUpDown.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TabView;

namespace Xamarin.Forms.Headless
{
    public static class TextScreen
    {
        static int openedShown;
        static int noticesShown;

        public static string Render()
        {
            var sb = new StringBuilder();
            var page = Driver.CurrentPage;
            sb.AppendLine($"== {page.GetType().Name} \"{page.Title}\"");
            var tools = page.ToolbarItems.Where(Driver.Shown).Select(t => t.IsEnabled ? t.Text : "(" + t.Text + ")").ToList();
            if (tools.Count > 0) sb.AppendLine("toolbar: " + string.Join(" | ", tools));
            RenderElements(sb, page, "  ");
            var popup = Driver.TopPopup;
            if (popup != null)
            {
                sb.AppendLine($"-- popup {popup.GetType().Name}");
                RenderElements(sb, popup, "  ");
            }
            foreach (var a in HeadlessForms.Alerts) sb.AppendLine($"!! alert \"{a.Title}\": {a.Message} [{a.Accept}] [{a.Cancel}]");
            foreach (var s in HeadlessForms.Sheets) sb.AppendLine($"!! sheet \"{s.Title}\": [{string.Join("] [", s.Buttons)}] [{s.Cancel}] [{s.Destruction}]");
            foreach (var p in HeadlessForms.Prompts) sb.AppendLine($"!! prompt \"{p.Title}\": {p.Message}");
            foreach (var n in HeadlessForms.Notices.Skip(noticesShown)) sb.AppendLine("** notification: " + n);
            noticesShown = HeadlessForms.Notices.Count;
            foreach (var u in Xamarin.Essentials.Launcher.Opened.Skip(openedShown)) sb.AppendLine("** browser: " + u);
            openedShown = Xamarin.Essentials.Launcher.Opened.Count;
            return sb.ToString();
        }

        static void RenderElements(StringBuilder sb, Page page, string indent)
        {
            foreach (var e in Driver.Tree(page).Skip(1))
            {
                if (string.IsNullOrEmpty(e.StyleId) || e is Page) continue;
                var line = Describe(e);
                if (line != null) sb.AppendLine(indent + e.StyleId + ": " + line);
                if (e is SfDataGrid grid)
                {
                    var rows = Driver.Rows(grid);
                    for (int i = 0; i < rows.Count; i++) sb.AppendLine($"{indent}  [{i}] {Driver.RowText(grid, rows[i])}");
                }
                else if (e is SfListView list)
                {
                    var rows = Driver.Rows(list);
                    for (int i = 0; i < rows.Count; i++) sb.AppendLine($"{indent}  [{i}] {ItemText(list.ItemTemplate, rows[i])}");
                }
                else if (e is SfChart chart)
                {
                    foreach (var s in chart.Series)
                        sb.AppendLine($"{indent}  series {s.GetType().Name}: " + string.Join(", ",
                            ((s.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                                .Select(x => Driver.Value(x, s.XBindingPath) + "=" + Driver.Value(x, s.YBindingPath))));
                }
            }
        }

        // The text of an item as its template shows it: the template's labels, bound to the item.
        static string ItemText(DataTemplate template, object item)
        {
            if (template?.CreateContent() is View view)
            {
                view.BindingContext = item;
                var texts = Driver.Tree(view).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t));
                return string.Join(" | ", texts);
            }
            return item?.ToString();
        }

        static string Describe(Element e)
        {
            string flag = e is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
            switch (e)
            {
                case Label l: return l.Text + flag;
                case Button b: return "[" + b.Text + "]" + flag;
                case Entry en: return "\"" + (en.IsPassword && !string.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : en.Text) + "\"" + flag;
                case Editor ed: return "\"" + ed.Text + "\"" + flag;
                case SfCheckBox box: return (box.IsChecked == true ? "[x] " : box.IsChecked == null ? "[-] " : "[ ] ") + box.Text + flag;
                case Switch sw: return (sw.IsToggled ? "on" : "off") + flag;
                case CheckBox cb: return (cb.IsChecked ? "[x]" : "[ ]") + flag;
                case Picker p: return "<" + Driver.Display(p.SelectedItem, p) + "> of " + Count((IEnumerable)p.ItemsSource ?? p.Items) + flag;
                case DatePicker d: return d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + flag;
                case TimePicker t: return t.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + flag;
                case SfSegmentedControl s: return Segments(s.ItemsSource as IEnumerable, s.SelectedIndex) + flag;
                case SfTabView tabs: return Segments(tabs.Items.Select(x => x.Title), tabs.SelectedIndex);
                case SfNumericUpDown n: return Driver.Format(n.Value) + flag;
                case SfAutoComplete a: return "\"" + a.Text + "\" selected: " + string.Join(", ", ((a.SelectedItem as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>()).Select(x => Driver.Value(x, a.DisplayMemberPath))) + flag;
                case Image i: return i.Source == null ? "(no image)" : "(image)";
                case GoogleMaps.Map m: return m.Opacity == 0 ? "(hidden)" : string.Concat(m.Pins.Select(p => FormattableString.Invariant(
                    $"pin {p.Label} at {p.Position.Latitude:0.0000},{p.Position.Longitude:0.0000}; "))) + m.Polylines.Count + " route lines";
                case SfDataGrid _:
                case SfListView _: return "";
                default: return null;
            }
        }

        static int Count(IEnumerable items) => items?.Cast<object>().Count() ?? 0;

        static string Segments(IEnumerable items, int selected) =>
            string.Join(" ", (items?.Cast<object>() ?? Enumerable.Empty<object>()).Select((x, i) => i == selected ? "<" + x + ">" : x?.ToString()));

        /// <summary>Reads commands (one a line) until quit or the end of input, printing the screen after each.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            string pending = null;
            bool ended = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    Volatile.Write(ref pending, line);
                    while (Volatile.Read(ref pending) != null) Thread.Sleep(10);
                }
                ended = true;
            }) { IsBackground = true };
            reader.Start();

            Driver.Settle();
            output.Write(Render());
            while (true)
            {
                HeadlessForms.Loop.RunUntil(() => Volatile.Read(ref pending) != null || ended, int.MaxValue);
                var line = Volatile.Read(ref pending);
                if (line == null) return;
                Volatile.Write(ref pending, null);
                output.WriteLine("> " + line);
                if (!Execute(line.Trim(), output)) return;
                output.Write(Render());
            }
        }

        static bool Execute(string line, TextWriter output)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            string rest = line.Substring(parts[0].Length).Trim();
            try
            {
                switch (parts[0])
                {
                    case "tap": Driver.Tap(rest); break;
                    case "type": Driver.Type(parts[1], parts.Length > 2 ? parts[2] : ""); break;
                    case "pick": Driver.Pick(parts[1], int.Parse(parts[2])); break;
                    case "swipe": Driver.Swipe(parts[1], int.Parse(parts[2])); break;
                    case "hold": Driver.Hold(parts[1], int.Parse(parts[2])); break;
                    case "toolbar": Driver.TapToolbar(rest); break;
                    case "menu": Driver.Menu(rest); break;
                    case "answer": Driver.Answer(rest); break;
                    case "back": Driver.Back(); break;
                    case "wait": Driver.Wait(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture))); break;
                    case "show": Driver.Settle(); break;
                    case "quit": return false;
                    default: output.WriteLine("?? commands: tap NAME|TEXT, type NAME TEXT, pick NAME ROW, swipe NAME ROW, hold NAME ROW, toolbar TEXT, menu TEXT, answer TEXT, back, wait SECONDS, show, quit"); break;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("?? " + e.Message);
            }
            return true;
        }
    }
}
