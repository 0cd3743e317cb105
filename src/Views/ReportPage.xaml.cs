/*
 * Builds a timesheet report for the current user from the shared timesheet list view model: a pie
 * chart of hours per category and a stacked column chart of hours per day and category, each with
 * total-hours, billable-hours and billable-amount labels. The constructor styles both charts once.
 * OnAppearing may first refetch timesheets, then DoOnLoaded filters the view model's source list
 * into TimesheetList and rebuilds both charts from it. The filter toolbar command opens
 * ReportFilterPage and sets IsFiltering, which OnAppearing checks before it refetches. The charts,
 * toolbar and filter page all work from the single view model instance taken from
 * ViewModelLocator.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Models;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using Syncfusion.Data.Extensions;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Shared view model from ViewModelLocator; its TimesheetListSource holds every fetched
        /// item and its TimesheetList holds only the items visible after filtering, which both
        /// chart loaders read.
        /// </summary>
        private TimesheetListViewModel vm;

        /// <summary>
        /// Initialise the class.
        /// </summary>
        public ReportPage(bool refreshLayout = false)
        {
            // Must run before the chart setup below, because those methods set properties on
            // pieChart and stackedChart, which the XAML declares.
            this.InitializeComponent();

            // Set fields
            this.RefreshLayout = refreshLayout;

            // Initialize
            this.InitializeCommands();
            // The view model is assigned here, before the page can appear, because OnAppearing and
            // DoOnLoaded read vm straight away.
            this.InitializeViewModel();
            // Titles, legends, axes and palettes are set once here; the data series are rebuilt on
            // every load by LoadPieChart and LoadStackedChart.
            this.InitializePieChart();
            this.InitializeStackedChart();


        }

        #region Base Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Refetch only if the page was built with refreshLayout and is not coming back from
            // the filter page. DoOnLoaded clears RefreshLayout, so any later appearance takes the
            // else branch and re-filters the data already held.
            if (this.RefreshLayout && !this.vm.IsFiltering)
            {
                // The fetch runs on the main thread after a 300 ms delay; DoOnLoaded runs only
                // once RetrieveTimesheets has completed, so the charts are built from the new
                // data.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Refresh the data.
                    await System.Threading.Tasks.Task.Delay(300);
                    await this.vm.RetrieveTimesheets(Global.CurrentUserId);


                    this.DoOnLoaded();
                });
            }
            else
            {
                // No refetch: the current source list is filtered again and the charts are
                // redrawn, for example with new settings from the filter page.
                this.DoOnLoaded();
            }


        }

        protected override void OnDisappearing()
        {
            // Paired with SubscribeEvents, which DoOnLoaded calls on each appearance, so
            // subscriptions do not build up across visits.
            this.UnsubscribeEvents();
            base.OnDisappearing();
        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Configure the toolbar items.
        /// </summary>
        private void ConfigureToolbarItems()
        {
            // The toolbar holds only the filter item; CreateToolbar builds it from the type list,
            // and it is then styled and shown.
            List<ToolbarItem> toolbarItems;

            List<ToolbarType> toolbarTypes = new List<ToolbarType>();

            toolbarTypes.Add(ToolbarType.mnuFilter);


            // Create the toolbar.
            toolbarItems = this.CreateToolbar(toolbarTypes, false);

            // The icon colour is read from the view model each time DoOnLoaded runs, so it follows
            // the current filter state after returning from the filter page.
            this.mnuFilter.IconColor = this.vm.GetFilterColor();
            this.mnuFilter.Order = ToolbarItemOrder.Primary;

            this.RefreshToolbar(toolbarItems);

        }

        /// <summary>
        /// Filtering must come before both chart loads, because the charts read TimesheetList and
        /// each item's IsVisible flag, which FilterTimesheets sets.
        /// </summary>
        private void DoOnLoaded()
        {
            // Clearing RefreshLayout means later appearances skip the delayed refetch, and
            // resetting IsFiltering closes the round trip that FilterCommand began.
            this.RefreshLayout = false;
            this.vm.IsFiltering = false;

            this.FilterTimesheets();
            this.LoadStackedChart();
            this.LoadPieChart();

            this.ConfigureToolbarItems();
            this.SubscribeEvents();
        }

        /// <summary>
        /// Function to filter the timesheet items (for use after data has been fetched from api).
        /// </summary>
        private void FilterTimesheets()
        {
            // Runs CalculateLevelsAndTotals on the full source list before the visibility pass, so
            // filtering starts from freshly calculated items.
            vm.TimesheetListSource.CalculateLevelsAndTotals(true);


            // Every item is hidden first, so only items that FilterTimesheet marks visible under
            // the current SystemSettings remain. Without this reset, items visible in an earlier
            // pass would stay visible.
            vm.TimesheetListSource.ToList().ForEach(x => { x.IsVisible = false; });
            vm.TimesheetListSource.ToList().ForEach(x => x.FilterTimesheet(vm.SystemSettings));

            // TimesheetList is replaced with a new collection of the visible items;
            // TimesheetListSource keeps every item and changes only in the IsVisible flags.
            this.vm.TimesheetList = vm.TimesheetListSource.Where(x => x.IsVisible).ToObservableCollection();

        }

        /// <summary>
        /// Initialise the commands.
        /// </summary>
        protected void InitializeCommands()
        {
            // The command is created only once, even if this method is called again.
            if (this.FilterCommand == null)
            {
                this.FilterCommand = new Command(async () =>
                {
                    // The IsBusy guard stops repeated taps from opening several filter pages while
                    // one open is still in progress.
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;
                        // IsFiltering tells OnAppearing not to refetch when this page appears
                        // again; DoOnLoaded then clears the flag.
                        this.vm.IsFiltering = true;

                        await this.OpenPage(new ReportFilterPage());

                        // IsBusy is cleared only after the OpenPage task completes, so the command
                        // can run again.
                        this.vm.IsBusy = false;
                    }
                });
            }
        }

        /// <summary>
        /// Initialise the Pie chart.
        /// </summary>
        private void InitializePieChart()
        {

            this.pieChart.Title.TextColor = Colors.PrimaryDark;
            this.pieChart.Title.Margin = new Thickness(0, 8, 0, 8);

            // The legend title text is also used as a length threshold in LoadPieChart: with a
            // single category whose name is shorter than this title, the label gets padded.
            Syncfusion.SfChart.XForms.ChartLegend legend = new Syncfusion.SfChart.XForms.ChartLegend()
            {
                Title = new Syncfusion.SfChart.XForms.ChartTitle() { Text = "Category Breakdown" },
                OverflowMode = Syncfusion.SfChart.XForms.ChartLegendOverflowMode.Scroll,
                DockPosition = Syncfusion.SfChart.XForms.LegendPlacement.Bottom,
                ToggleSeriesVisibility = true
            };

            this.pieChart.Legend = legend;


        }

        /// <summary>
        /// Initialise the Stacked chart.
        /// </summary>
        private void InitializeStackedChart()
        {
            // A custom palette of thirteen colours for the stacked series, the same list
            // LoadPieChart uses for its slices.
            var colorModel = new Syncfusion.SfChart.XForms.ChartColorModel()
            {
                Palette = Syncfusion.SfChart.XForms.ChartColorPalette.Custom,
                CustomBrushes = new Syncfusion.SfChart.XForms.ChartColorCollection() {
                    Color.FromHex("#5cbae6"),
                    Color.FromHex("#b6d957"),
                    Color.FromHex("#fac364"),
                    Color.FromHex("#8cd3ff"),
                    Color.FromHex("#d998cb"),
                    Color.FromHex("#f2d249"),
                    Color.FromHex("#93b9c6"),
                    Color.FromHex("#ccc5a8"),
                    Color.FromHex("#52bacc"),
                    Color.FromHex("#dbdb46"),
                    Color.FromHex("#98aafb"),
                    Color.DarkSalmon,
                    Colors.PrimaryLightest
                }
            };

            // One x-axis label per day, rotated -45 degrees.
            Syncfusion.SfChart.XForms.DateTimeAxis dateTimeAxis = new Syncfusion.SfChart.XForms.DateTimeAxis();
            dateTimeAxis.IntervalType = Syncfusion.SfChart.XForms.DateTimeIntervalType.Days;
            dateTimeAxis.Interval = 1;
            dateTimeAxis.LabelRotationAngle = -45;

            Syncfusion.SfChart.XForms.NumericalAxis numberAxis = new Syncfusion.SfChart.XForms.NumericalAxis();
            numberAxis.Title.Text = "Hours";

            this.stackedChart.ColorModel = colorModel;
            this.stackedChart.PrimaryAxis = dateTimeAxis;
            this.stackedChart.SecondaryAxis = numberAxis;

            this.stackedChart.Title.TextColor = Colors.PrimaryDark;
            this.stackedChart.Title.Margin = new Thickness(0, 0, 0, 16);


            // Like the pie legend, this title's length is the threshold LoadStackedChart compares
            // against when it decides to pad a single category label.
            Syncfusion.SfChart.XForms.ChartLegend legend = new Syncfusion.SfChart.XForms.ChartLegend()
            {
                Title = new Syncfusion.SfChart.XForms.ChartTitle() { Text = "Daily Breakdown" },
                OverflowMode = Syncfusion.SfChart.XForms.ChartLegendOverflowMode.Scroll,
                DockPosition = Syncfusion.SfChart.XForms.LegendPlacement.Bottom,
                ToggleSeriesVisibility = true
            };

            this.stackedChart.Legend = legend;
        }

        /// <summary>
        /// Initialise the view model.
        /// </summary>
        private void InitializeViewModel()
        {
            this.vm = ViewModelLocator.TimesheetListViewModel;
        }

        /// <summary>
        /// Function to load the chart with the timesheet data.
        /// </summary>
        private void LoadPieChart()
        {
           
            #region Everyday

            // LoadPieChart adds only one series, so removing index 0 clears the previous load
            // before the new series goes in.
            if (this.pieChart.Series.Count > 0)
            {
                // Remove the existing series.
                this.pieChart.Series.RemoveAt(0);
            }

            // Summarise by category, then create average, total, and count.
            var summarisedTimesheetList = this.vm.TimesheetList
                    .Where(x => x.UserId == Global.CurrentUserId && x.IsVisible)
                    .GroupBy(x => new { x.UserId, x.CategoryDescription, x.TimesheetIsBillable })
                    .Select(x => new TimesheetDailyHoursSummaryItem()
                    {
                        AverageHours = x.Average(y => y.TimesheetWorkedHoursMinsDecimal),
                        Count = x.Count(),
                        CategoryId = x.Select(y => y.CategoryId).FirstOrDefault(),
                        CategoryDescription = x.Select(y => y.CategoryDescription).FirstOrDefault(),
                        TimesheetIsBillable = x.Select(y => y.TimesheetIsBillable).FirstOrDefault(),
                        TotalHours = x.Sum(y => y.TimesheetWorkedHoursMinsDecimal),
                        TotalAmount = x.Sum(y => (float)y.TimesheetRate * y.TimesheetWorkedHoursMinsDecimal),
                        UserId = x.Select(y => y.UserId).FirstOrDefault()
                    }).OrderBy(x => x.UserId).ThenBy(x => x.TimesheetStartDate).ThenBy(x => x.CategoryDescription).ToList();

            // Groups whose total hours are zero or less are dropped, so no empty slices are drawn.
            summarisedTimesheetList = summarisedTimesheetList.Where(x => x.TotalHours > 0).ToList();

            int maxLength = 0;
            if (summarisedTimesheetList != null && summarisedTimesheetList.Count() > 0)
            {
                // Length of the longest category description, used in the padding check below.
                maxLength = summarisedTimesheetList.Select(x => x.CategoryDescription.Length).ToList().Max();
            }

            // With exactly one slice whose name is shorter than the legend title, the name is
            // padded with eight spaces on each side. For example, "Admin" (5 characters, below the
            // 18 of "Category Breakdown") becomes "        Admin        ". The Select changes the
            // summary items in place and only materialises them; these are new objects, so the
            // timesheets themselves are untouched.
            if (summarisedTimesheetList?.Count == 1 && maxLength < this.pieChart.Legend.Title.Text.Length)
            {
                summarisedTimesheetList.Select(x =>
                {
                    x.CategoryDescription = "        " + x.CategoryDescription + "        ";
                    return x;
                }).ToList();
            }

            if (summarisedTimesheetList != null)
            {
                var colorModel = new Syncfusion.SfChart.XForms.ChartColorModel()
                {
                    Palette = Syncfusion.SfChart.XForms.ChartColorPalette.Custom,
                    CustomBrushes = new Syncfusion.SfChart.XForms.ChartColorCollection() {
                    Color.FromHex("#5cbae6"),
                    Color.FromHex("#b6d957"),
                    Color.FromHex("#fac364"),
                    Color.FromHex("#8cd3ff"),
                    Color.FromHex("#d998cb"),
                    Color.FromHex("#f2d249"),
                    Color.FromHex("#93b9c6"),
                    Color.FromHex("#ccc5a8"),
                    Color.FromHex("#52bacc"),
                    Color.FromHex("#dbdb46"),
                    Color.FromHex("#98aafb"),
                    Color.DarkSalmon,
                    Colors.PrimaryLightest
                }
                };

                // Each slice is a category label with its total hours; the data markers set below
                // show each slice as a percentage.
                var pieSeries = new Syncfusion.SfChart.XForms.PieSeries()
                {
                    ItemsSource = summarisedTimesheetList,
                    XBindingPath = "CategoryDescription",
                    YBindingPath = "TotalHours",
                    ColorModel = colorModel,

                    ExplodeOnTouch = true,
                    EnableAnimation = true,
                    EnableTooltip = true,
                    IsVisibleOnLegend = true,
                };

                
                // Explode the largest category
                var i = 0;
                // Finds the slice with the most hours. Because the test is a strict greater-than,
                // ties go to the first one. For totals 3, 5, 5 the index is 1. For an empty list
                // the index stays -1 and ExplodeIndex is not set.
                var maximumValue = float.MinValue;
                var maximumIndex = -1;
                foreach (var stat in summarisedTimesheetList)
                {
                    if(maximumIndex < 0 || stat.TotalHours > maximumValue)
                    {
                        maximumValue = stat.TotalHours;
                        maximumIndex = i;
                    }
                    i += 1;
                }

                // Set the index.
                if(maximumIndex >= 0)
                {
                    pieSeries.ExplodeIndex = maximumIndex;
                }
                

                // Show the pie value.
                pieSeries.DataMarker = new Syncfusion.SfChart.XForms.ChartDataMarker() { ShowLabel = true };
                // Percentage labels are drawn inside the slices in WhiteSmoke text.
                pieSeries.DataMarker.LabelStyle.LabelPosition = Syncfusion.SfChart.XForms.DataMarkerLabelPosition.Inner;
                pieSeries.DataMarker.LabelStyle.TextColor = Color.WhiteSmoke;
                pieSeries.DataMarker.LabelContent = Syncfusion.SfChart.XForms.LabelContent.Percentage;

                this.pieChart.Series.Add(pieSeries);

                // The list holds only the current user, so this grouping gives at most one
                // summary. It is null when no positive-hour groups remain, and then the total
                // label stays hidden.
                var totalHoursSummary = summarisedTimesheetList
                    .GroupBy(x => new { x.UserId })
                    .Select(x => new TimesheetDailyHoursSummaryItem
                    {
                        AverageHours = x.Average(y => y.TotalHours),
                        Count = x.Count(),
                        TotalHours = x.Sum(y => y.TotalHours),
                        UserId = x.Select(y => y.UserId).FirstOrDefault()
                    }).OrderBy(x => x.UserId).FirstOrDefault();

                // Same as above but only for billable groups; it is null when nothing billable
                // remains, which hides the billable-hours and amount labels.
                var billableHoursSummary = summarisedTimesheetList.Where(x => x.TimesheetIsBillable)
                    .GroupBy(x => new { x.UserId })
                    .Select(x => new TimesheetDailyHoursSummaryItem
                    {
                        AverageHours = x.Average(y => y.TotalHours),
                        Count = x.Count(),
                        TimesheetIsBillable = x.Select(y => y.TimesheetIsBillable).FirstOrDefault(),
                        TotalHours = x.Sum(y => y.TotalHours),
                        TotalAmount = x.Sum(y => y.TotalAmount),
                        UserId = x.Select(y => y.UserId).FirstOrDefault()
                    }).OrderBy(x => x.UserId).FirstOrDefault();

                // All three labels are hidden first, so figures from an earlier load do not linger
                // when the new data has none.
                this.pieTotalHoursLabel.IsVisible = false;
                this.pieBillableHoursLabel.IsVisible = false;
                this.pieAmountLabel.IsVisible = false;

                if (totalHoursSummary != null)
                {
                    this.pieTotalHoursLabel.Text = "Total Hours: " + totalHoursSummary.TotalHours.ToString("0.00");
                    this.pieTotalHoursLabel.IsVisible = true;

                }

                if(billableHoursSummary != null)
                {
                    this.pieBillableHoursLabel.Text = "Billable Hours: " + billableHoursSummary.TotalHours.ToString("0.00");
                    if (totalHoursSummary != null)
                    {
                        // P2 formats the billable share as a percentage. For example, 6 billable
                        // hours out of 8 gives 0.75, shown as 75.00% in the current culture's
                        // percent format.
                        this.pieBillableHoursLabel.Text += string.Format(" ({0:P2})", billableHoursSummary.TotalHours / totalHoursSummary.TotalHours);
                    }

                    // C2 formats the summed rate-times-hours amount in the current culture's
                    // currency format.
                    this.pieAmountLabel.Text = string.Format("Billable Amount: {0:C2}", billableHoursSummary.TotalAmount);
                    this.pieAmountLabel.IsVisible = true;
                    this.pieBillableHoursLabel.IsVisible = true;
                }
            }
                      
            #endregion


        }

        /// <summary>
        /// Load the stacked chart
        /// </summary>
        private void LoadStackedChart()
        {
            // Every series is removed, because one series per category is added again below.
            this.stackedChart.Series.Clear();

            // Summarise by day, category, and timesheet level.
            var summarisedTimesheetList = this.vm.TimesheetList
                .Where(x => x.UserId == Global.CurrentUserId && x.IsVisible)
                .GroupBy(x => new { x.UserId, x.TimesheetStartDate, x.CategoryDescription, x.TimesheetIsBillable, x.TimesheetLevel })
                .Select(x => new TimesheetDailyHoursSummaryItem()
                {
                    AverageHours = x.Average(y => y.TimesheetWorkedHoursMinsDecimal),
                    Count = x.Count(),
                    CategoryId = x.Select(y => y.CategoryId).FirstOrDefault(),
                    CategoryDescription = x.Select(y => y.CategoryDescriptionUI).FirstOrDefault(),
                    TimesheetIsBillable = x.Select(y => y.TimesheetIsBillable).FirstOrDefault(),
                    TimesheetLevel = x.Select(y => y.TimesheetLevel).FirstOrDefault(),
                    TimesheetStartDate = x.Select(y => y.TimesheetStartDate).FirstOrDefault(),
                    TimesheetStartDateDescription = x.Select(y => y.TimesheetStartDate.ToShortDateString()).FirstOrDefault(),
                    TotalHours = x.Sum(y => y.TimesheetWorkedHoursMinsDecimal),
                    TotalAmount = x.Sum(y => (float)y.TimesheetRate * y.TimesheetWorkedHoursMinsDecimal),
                    UserId = x.Select(y => y.UserId).FirstOrDefault()
                }).OrderBy(x => x.UserId).ThenBy(x => x.TimesheetStartDate).ThenBy(x => x.CategoryDescription).ToList();

            // Rows with zero or negative total hours are dropped before the series are built.
            summarisedTimesheetList = summarisedTimesheetList.Where(x => x.TotalHours > 0).ToList();

            if (summarisedTimesheetList != null)
            {
                // Distinct category labels in sorted order; each one becomes one stacked series,
                // added to the chart in this order.
                var distinctCategoryList = summarisedTimesheetList.OrderBy(x => x.CategoryDescription).Select(x => x.CategoryDescription).Distinct().ToList();

                int maxLength = 0;
                if (distinctCategoryList != null && distinctCategoryList.Count() > 0)
                {
                    maxLength = distinctCategoryList.Select(x => x.Length).ToList().Max();
                }

                // Padding applies only when there is one category and its label is shorter than
                // "Daily Breakdown" (15 characters). For example, "Admin" is shown as "      Admin
                // ". Only the series Label changes; the summary items keep the unpadded text.
                bool showFlat = (distinctCategoryList?.Count == 1 && maxLength < this.stackedChart.Legend.Title.Text.Length);

                foreach (var category in distinctCategoryList)
                {
                    // This category's rows in date order, with larger totals first within a day;
                    // several rows can share a date when billable flag or level differs.
                    var summarisedTimesheetByCategory = summarisedTimesheetList
                        .Where(x => x.CategoryDescription == category)
                        .OrderBy(x => x.TimesheetStartDate)
                        .ThenByDescending(x => x.TotalHours)
                        .ToList();

                    var categoryDescription = category;

                    if (showFlat)
                    {
                        categoryDescription = "      " + categoryDescription + "      ";
                    }

                    var series = new Syncfusion.SfChart.XForms.StackingColumnSeries()
                    {
                        ItemsSource = summarisedTimesheetByCategory,
                        XBindingPath = "TimesheetStartDate",
                        YBindingPath = "TotalHours",
                        Label = categoryDescription,

                        EnableAnimation = true,
                        EnableTooltip = true,
                        IsVisibleOnLegend = true
                    };

                    // Value labels inside the columns appear only when the filter's visible-day
                    // range is at most ConstFilterDayRange.LAST_7_DAYS.
                    series.DataMarker = new Syncfusion.SfChart.XForms.ChartDataMarker() { ShowLabel = (this.vm.SystemSettings.FilterVisibleDays <= ConstFilterDayRange.LAST_7_DAYS)};
                    series.DataMarker.LabelStyle.LabelPosition = Syncfusion.SfChart.XForms.DataMarkerLabelPosition.Inner;
                    series.DataMarker.LabelStyle.TextColor = Color.WhiteSmoke;
                    series.DataMarker.LabelContent = Syncfusion.SfChart.XForms.LabelContent.YValue;

                    this.stackedChart.Series.Add(series);
                }

                // Totals for the stacked chart come from its own finer grouping, with the same
                // null-when-empty behaviour as in LoadPieChart.
                var totalHoursSummary = summarisedTimesheetList
                    .GroupBy(x => new { x.UserId })
                    .Select(x => new TimesheetDailyHoursSummaryItem
                    {
                        AverageHours = x.Average(y => y.TotalHours),
                        Count = x.Count(),
                        TotalHours = x.Sum(y => y.TotalHours),
                        UserId = x.Select(y => y.UserId).FirstOrDefault()
                    }).OrderBy(x => x.UserId).FirstOrDefault();

                var billableHoursSummary = summarisedTimesheetList.Where(x => x.TimesheetIsBillable)
                    .GroupBy(x => new { x.UserId })
                    .Select(x => new TimesheetDailyHoursSummaryItem
                    {
                        AverageHours = x.Average(y => y.TotalHours),
                        Count = x.Count(),
                        TimesheetIsBillable = x.Select(y => y.TimesheetIsBillable).FirstOrDefault(),
                        TotalHours = x.Sum(y => y.TotalHours),
                        TotalAmount = x.Sum(y => y.TotalAmount),
                        UserId = x.Select(y => y.UserId).FirstOrDefault()
                    }).OrderBy(x => x.UserId).FirstOrDefault();

                // Labels are reset to hidden before being filled again, as in LoadPieChart.
                this.stackedTotalHoursLabel.IsVisible = false;
                this.stackedBillableHoursLabel.IsVisible = false;
                this.stackedAmountLabel.IsVisible = false;

                if (totalHoursSummary != null)
                {
                    this.stackedTotalHoursLabel.Text = "Total Hours: " + totalHoursSummary.TotalHours.ToString("0.00");
                    this.stackedTotalHoursLabel.IsVisible = true;

                }

                if (billableHoursSummary != null)
                {
                    this.stackedBillableHoursLabel.Text = "Billable Hours: " + billableHoursSummary.TotalHours.ToString("0.00");
                    if (totalHoursSummary != null)
                    {
                        // Billable share of the total hours, formatted as a percentage as in the
                        // pie labels.
                        this.stackedBillableHoursLabel.Text += string.Format(" ({0:P2})", billableHoursSummary.TotalHours / totalHoursSummary.TotalHours);
                    }

                    this.stackedAmountLabel.Text = string.Format("Billable Amount: {0:C2}", billableHoursSummary.TotalAmount);
                    this.stackedAmountLabel.IsVisible = true;
                    this.stackedBillableHoursLabel.IsVisible = true;
                }

            }

        }

        #endregion

        #region Events

        /// <summary>
        /// Called at the end of DoOnLoaded on every appearance and paired with UnsubscribeEvents in
        /// OnDisappearing.
        /// </summary>
        private void SubscribeEvents()
        {
        }

        private void UnsubscribeEvents()
        {
        }

        /// <summary>
        /// Handle the page closing event.
        /// </summary>
        protected void OnPopupClosed(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Handle to the event when the tap event has been tapped on the control.
        /// </summary>
        private void OnTapGestureRecognizerTapped(object sender, EventArgs e)
        {
        }

        #endregion
    }
}
