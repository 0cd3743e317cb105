// Stand-in for the user's finger on the Android screen: finds what is shown (the top Rg popup, else the
// current page) and does what a tap, typing, a row pick, a swipe, a long press, the toolbar, the flyout
// menu, an alert answer or the back button would do, on the UI thread, then lets the UI loop settle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plugin.Iconize;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.Data;
using Syncfusion.ListView.XForms;
using Syncfusion.SfAutoComplete.XForms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfNumericUpDown.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Syncfusion.SfRotator.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TabView;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Headless
{
    public static class Driver
    {
        static UiLoop Loop => HeadlessForms.Loop;

        /// <summary>Top modal, else MainPage; FlyoutPage -> Flyout if IsPresented else Detail; NavigationPage -> CurrentPage.</summary>
        public static Page CurrentPage
        {
            get
            {
                var app = Application.Current;
                Page p = app.NavigationProxy.ModalStack.LastOrDefault() ?? app.MainPage;
                while (true)
                {
                    if (p is FlyoutPage f) p = f.IsPresented ? f.Flyout : f.Detail;
                    else if (p is IPageContainer<Page> c && c.CurrentPage != null) p = c.CurrentPage;
                    else return p;
                }
            }
        }

        public static PopupPage TopPopup => PopupNavigation.Instance.PopupStack.LastOrDefault();

        /// <summary>What the user sees and touches: the top popup, else the current page.</summary>
        public static Page Screen => (Page)TopPopup ?? CurrentPage;

        /// <summary>Shown elements in tree order: invisible ones and the hidden panels of tabs and rotators are left out.</summary>
        public static IEnumerable<Element> Tree(Element root)
        {
            if (root is VisualElement v && !v.IsVisible) yield break;
            yield return root;
            foreach (var c in Children(root))
                foreach (var d in Tree(c)) yield return d;
        }

        static IEnumerable<Element> Children(Element e)
        {
            if (e is SfTabView tabs)
            {
                var item = tabs.Items.ElementAtOrDefault(tabs.SelectedIndex);
                return item?.Content != null ? new Element[] { item.Content } : new Element[0];
            }
            if (e is SfRotator rotator)
            {
                var item = ((rotator.ItemsSource as IEnumerable) ?? rotator.Items).OfType<SfRotatorItem>().ElementAtOrDefault(rotator.SelectedIndex);
                return item?.ItemContent != null ? new Element[] { item.ItemContent } : new Element[0];
            }
            return ((IElementController)e).LogicalChildren;
        }

        /// <summary>By x:Name, StyleId or AutomationId, or by the text of a button or label, on the screen.
        /// Looks for the element on the screen; while it is not there (a message over it, a popup still coming) the app runs a few seconds more, as a user would wait.</summary>
        public static T Find<T>(string id) where T : Element
        {
            T hit = null;
            Loop.RunUntil(() => (hit = Tree(Screen).OfType<T>().FirstOrDefault(e => e.StyleId == id || e.AutomationId == id)
                ?? Tree(Screen).OfType<T>().FirstOrDefault(e => (e as Button)?.Text == id || (e as Label)?.Text == id || (e as SfCheckBox)?.Text == id)) != null, 5000);
            return hit ?? throw new InvalidOperationException($"no {typeof(T).Name} '{id}' on {Screen.GetType().Name} '{Screen.Title}'");
        }

        public static void Tap(string id)
        {
            var e = Find<Element>(id);
            if (e is Button b)
            {
                if (!b.IsEnabled) throw new InvalidOperationException($"'{id}' is disabled");
                b.SendPressed(); b.SendReleased(); b.SendClicked();
            }
            else if (e is SfCheckBox box) box.SendTapped();
            else if (e is SfPullToRefresh pull) pull.SendPulled();
            else if (e is Switch sw) sw.IsToggled = !sw.IsToggled;
            else if (e is CheckBox cb) cb.IsChecked = !cb.IsChecked;
            else if (e is View v && TapGesture(v) is TapGestureRecognizer t) t.SendTapped(v);
            else throw new InvalidOperationException($"'{id}' is not tappable ({e.GetType().Name})");
            Settle();
        }

        static TapGestureRecognizer TapGesture(View v)
        {
            for (Element e = v; e is View view; e = e.Parent)
                if (view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer t) return t;
            return null;
        }

        public static void TapToolbar(string text)
        {
            ToolbarItem item = null;
            Loop.RunUntil(() => (item = CurrentPage.ToolbarItems.FirstOrDefault(t => (t.Text == text || t.AutomationId == text) && Shown(t))) != null, 5000);
            if (item == null) throw new InvalidOperationException($"no toolbar item '{text}' on {CurrentPage.GetType().Name}");
            if (!item.IsEnabled) throw new InvalidOperationException($"toolbar item '{text}' is disabled");
            ((IMenuItemController)item).Activate();
            Settle();
        }

        public static bool Shown(ToolbarItem item) => !(item is IconToolbarItem icon) || icon.IsVisible;

        /// <summary>Opens the flyout menu and taps the entry whose text is given.</summary>
        public static void Menu(string text)
        {
            var flyout = (FlyoutPage)Application.Current.MainPage;
            flyout.IsPresented = true;
            var grid = Tree(flyout.Flyout).OfType<SfDataGrid>().First();
            object row = null;
            Loop.RunUntil(() => (row = Rows(grid).FirstOrDefault(r => RowText(grid, r).Contains(text))) != null, 5000);
            if (row == null) throw new InvalidOperationException($"no menu entry '{text}'");
            grid.SendTapped(row);
            Settle();
        }

        public static void Type(string id, string text)
        {
            var e = Find<Element>(id);
            switch (e)
            {
                case InputView input: input.Text = text; if (e is Entry entry) entry.SendCompleted(); break;
                case Picker picker: picker.SelectedIndex = Items(picker).FindIndex(x => x == text); break;
                case DatePicker date: date.Date = DateTime.Parse(text, CultureInfo.InvariantCulture); break;
                case TimePicker time: time.Time = TimeSpan.Parse(text, CultureInfo.InvariantCulture); break;
                case Switch sw: sw.IsToggled = bool.Parse(text); break;
                case SfCheckBox box: box.IsChecked = bool.Parse(text); break;
                case SfNumericUpDown number: number.Value = double.Parse(text, CultureInfo.InvariantCulture); break;
                case SfAutoComplete auto: auto.Text = text; break;
                default: throw new InvalidOperationException($"'{id}' takes no text ({e.GetType().Name})");
            }
            Settle();
        }

        static List<string> Items(Picker picker) =>
            picker.ItemsSource == null ? picker.Items.ToList()
                : picker.ItemsSource.Cast<object>().Select(x => picker.ItemDisplayBinding == null ? x?.ToString() : Display(x, picker)).ToList();

        public static string Display(object item, Picker picker)
        {
            var path = (picker.ItemDisplayBinding as Binding)?.Path;
            return path == null ? item?.ToString() : item?.GetType().GetProperty(path)?.GetValue(item)?.ToString();
        }

        /// <summary>Taps row `row` (0-based, as the screen numbers them) of a grid or list, or picks item `row` of a segmented control, tab view, rotator, picker or auto-complete.</summary>
        public static void Pick(string id, int row)
        {
            var e = Find<Element>(id);
            switch (e)
            {
                case SfDataGrid grid: Loop.RunUntil(() => Rows(grid).Count > row, 5000); grid.SendTapped(Rows(grid)[row]); break;
                case SfListView list: Loop.RunUntil(() => Rows(list).Count > row, 5000); list.SendItemTapped(Rows(list)[row]); break;
                case ListView list: list.NotifyRowTapped(row, cell: null); break;
                case SfSegmentedControl segments: segments.SelectedIndex = row; break;
                case SfTabView tabs: tabs.SelectedIndex = row; break;
                case SfRotator rotator: rotator.SelectedIndex = row; break;
                case Picker picker: picker.SelectedIndex = row; break;
                case SfAutoComplete auto: auto.SendPick(((IEnumerable)auto.DataSource).Cast<object>().ElementAt(row)); break;
                default: throw new InvalidOperationException($"'{id}' has no rows ({e.GetType().Name})");
            }
            Settle();
        }

        /// <summary>Swipes a row of a grid or list open, showing its swipe actions.</summary>
        public static void Swipe(string id, int row)
        {
            var e = Find<Element>(id);
            bool done = e switch
            {
                SfDataGrid grid => grid.SendSwipe(Rows(grid)[row]),
                SfListView list => list.SendSwipe(Rows(list)[row]),
                _ => throw new InvalidOperationException($"'{id}' has no rows to swipe ({e.GetType().Name})"),
            };
            if (!done) throw new InvalidOperationException($"row {row} of '{id}' does not swipe");
            Settle();
        }

        /// <summary>Long-presses a row of a grid or list.</summary>
        public static void Hold(string id, int row)
        {
            var e = Find<Element>(id);
            if (e is SfDataGrid grid) grid.SendLongPressed(Rows(grid)[row]);
            else if (e is SfListView list) list.SendItemHolding(Rows(list)[row]);
            else throw new InvalidOperationException($"'{id}' has no rows ({e.GetType().Name})");
            Settle();
        }

        /// <summary>Rows as shown: group captions (Group) and records, in display order; collapsed groups hide their records.</summary>
        public static List<object> Rows(SfDataGrid grid)
        {
            var rows = new List<object>();
            if (grid.View?.TopLevelGroup == null || grid.View.Groups.Count == 0)
                rows.AddRange(grid.View?.Records.Select(r => r.Data) ?? Enumerable.Empty<object>());
            else
                foreach (var g in grid.View.Groups) AddGroup(rows, g);
            return rows;
        }

        static void AddGroup(List<object> rows, Group group)
        {
            rows.Add(group);
            if (!group.IsExpanded) return;
            foreach (var g in group.Groups) AddGroup(rows, g);
            rows.AddRange(group.Records.Select(r => r.Data));
        }

        public static List<object> Rows(SfListView list) =>
            list.DataSource?.DisplayItems?.Cast<object>().ToList() ?? (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

        /// <summary>A row as text: a group's key, or the record's column values (the grid's columns, else its first properties).</summary>
        public static string RowText(SfDataGrid grid, object row)
        {
            if (row is Group g) return "[" + g.Key + "] (" + g.ItemsCount + ")";
            var names = grid.Columns.Count > 0 ? grid.Columns.Select(c => c.MappingName) : AutoColumns(row);
            return string.Join(" | ", names.Select(n => Value(row, n)).Where(v => !string.IsNullOrEmpty(v)));
        }

        static IEnumerable<string> AutoColumns(object row) =>
            row.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0 && p.Name.EndsWith("UI")).Select(p => p.Name).Take(4)
                .DefaultIfEmpty(row.GetType().GetProperties().FirstOrDefault(p => p.PropertyType == typeof(string))?.Name ?? "");

        public static string Value(object item, string path)
        {
            try { return Format(item?.GetType().GetProperty(path)?.GetValue(item)); } catch (Exception) { return ""; }
        }

        public static string Format(object value) => value switch
        {
            null => "",
            DateTime d => d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>Answers the pending alert (by its accept or cancel text), action sheet (by a button's text) or prompt (with the text).</summary>
        public static void Answer(string text)
        {
            if (HeadlessForms.Alerts.Count > 0)
            {
                var a = HeadlessForms.Alerts[0];
                if (text != a.Accept && text != a.Cancel) throw new InvalidOperationException($"the alert offers '{a.Accept}' and '{a.Cancel}'");
                HeadlessForms.Alerts.RemoveAt(0);
                a.SetResult(text == a.Accept && a.Accept != null);
            }
            else if (HeadlessForms.Sheets.Count > 0)
            {
                var s = HeadlessForms.Sheets[0];
                HeadlessForms.Sheets.RemoveAt(0);
                s.SetResult(text);
            }
            else if (HeadlessForms.Prompts.Count > 0)
            {
                var p = HeadlessForms.Prompts[0];
                HeadlessForms.Prompts.RemoveAt(0);
                p.SetResult(text);
            }
            else throw new InvalidOperationException("nothing to answer");
            Settle();
        }

        /// <summary>Hardware back: closes the top popup, else the top modal, else pops the current navigation page.</summary>
        public static void Back()
        {
            var popup = TopPopup;
            var top = Application.Current.NavigationProxy.ModalStack.LastOrDefault();
            if (popup != null) { if (!popup.SendBackButtonPressed()) _ = PopupNavigation.Instance.PopAsync(); }
            else if (top == null) Application.Current.MainPage.SendBackButtonPressed();
            else if (!top.SendBackButtonPressed()) _ = top.Navigation.PopModalAsync();
            Settle();
        }

        /// <summary>Runs the UI loop for the given time (timers, background work, delays).</summary>
        public static void Wait(TimeSpan time)
        {
            var end = DateTime.UtcNow + time;
            Loop.RunUntil(() => DateTime.UtcNow >= end, (int)time.TotalMilliseconds + 1000);
        }

        /// <summary>Runs the UI loop until it has been idle for a moment (or at most a few seconds), as a user would wait for the screen to calm down.</summary>
        public static void Settle(int quietMs = 400, int maxMs = 8000)
        {
            var start = DateTime.UtcNow;
            var quietSince = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < maxMs)
            {
                if (Loop.RunPending() > 0) quietSince = DateTime.UtcNow;
                else if ((DateTime.UtcNow - quietSince).TotalMilliseconds >= quietMs) return;
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
