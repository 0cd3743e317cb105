/*
 * Configures Syncfusion circular and linear progress bars with fixed styles, and shows, hides and
 * advances them. The circular Initialize variants differ only in colours, ring radii and whether
 * the bar is indeterminate; all of them leave the bar hidden at zero, so Show must be called to
 * make it appear. The circular Show and Hide queue their work on the main thread, while the linear
 * Show and Hide change properties directly on the calling thread. The linear bar is advanced in
 * steps by Show(part, totalParts) and reset by Hide.
 */
using System;
using TimesheetExpress.Helpers;
using Xamarin.Forms;
using Syncfusion.XForms.ProgressBar;

namespace TimesheetExpress.Extensions
{
    public static class ProgressBarExtensions
    {
        /// <summary>
        /// Thin indeterminate ring: indicator and track both span radius 0.4 to 0.45 over a full 0
        /// to 360 circle, with a transparent track and a 500 ms cycle.
        /// </summary>
        public static void Initialize(this SfCircularProgressBar progressBar)
        {
            if (progressBar != null)
            {
                progressBar.IndeterminateAnimationDuration = 500;
                progressBar.IndeterminateIndicatorWidth = 0.5;
                progressBar.IsIndeterminate = true;
                progressBar.IsVisible = false;
                progressBar.Progress = 0;
                progressBar.ProgressColor = Colors.PrimaryLight;
                progressBar.TrackColor = Color.Transparent;
                progressBar.StartAngle = 0;
                progressBar.EndAngle = 360;
                progressBar.IndicatorInnerRadius = 0.4;
                progressBar.IndicatorOuterRadius = 0.45;
                progressBar.TrackInnerRadius = 0.4;
                progressBar.TrackOuterRadius = 0.45;
            }
        }

        /// <summary>
        /// Differs from Initialize only in the white indicator colour.
        /// </summary>
        public static void InitializeDarkTheme(this SfCircularProgressBar progressBar)
        {
            if (progressBar != null)
            {
                progressBar.IndeterminateAnimationDuration = 500;
                progressBar.IndeterminateIndicatorWidth = 0.5;
                progressBar.IsIndeterminate = true;
                progressBar.IsVisible = false;
                progressBar.Progress = 0;
                progressBar.ProgressColor = Color.White;
                progressBar.TrackColor = Color.Transparent;
                progressBar.StartAngle = 0;
                progressBar.EndAngle = 360;
                progressBar.IndicatorInnerRadius = 0.4;
                progressBar.IndicatorOuterRadius = 0.45;
                progressBar.TrackInnerRadius = 0.4;
                progressBar.TrackOuterRadius = 0.45;
            }
        }

        /// <summary>
        /// Determinate ring with a full light gray disc as track (radius 0 to 1) and the indicator
        /// as an outer band from 0.87 to 1; progress changes animate over 300 ms.
        /// </summary>
        public static void InitializeDeterminate(this SfCircularProgressBar progressBar)
        {
            if (progressBar != null)
            {
                progressBar.AnimationDuration = 300;
                progressBar.IsIndeterminate = false;
                progressBar.IsVisible = false;
                progressBar.Progress = 0;
                progressBar.ProgressColor = Colors.PrimaryLightest;
                progressBar.TrackColor = Color.LightGray;
                progressBar.StartAngle = 0;
                progressBar.EndAngle = 360;
                progressBar.IndicatorInnerRadius = 0.87;
                progressBar.IndicatorOuterRadius = 1;
                progressBar.TrackInnerRadius = 0;
                progressBar.TrackOuterRadius = 1;
            }
        }

        /// <summary>
        /// Indeterminate variant with a WhiteSmoke disc track and a band from 0.9 to 1; it sets no
        /// animation duration or indicator width, so the bar keeps its existing values for those.
        /// </summary>
        public static void InitializeIndeterminate(this SfCircularProgressBar progressBar)
        {
            if (progressBar != null)
            {
                progressBar.IsIndeterminate = true;
                progressBar.IsVisible = false;
                progressBar.Progress = 0;
                progressBar.ProgressColor = Color.FromHex("#662dc9d7");
                progressBar.TrackColor = Color.WhiteSmoke;
                progressBar.StartAngle = 0;
                progressBar.EndAngle = 360;
                progressBar.IndicatorInnerRadius = 0.9;
                progressBar.IndicatorOuterRadius = 1;
                progressBar.TrackInnerRadius = 0;
                progressBar.TrackOuterRadius = 1;
            }
        }

        /// <summary>
        /// Queued on the main thread; besides hiding the bar, it resets Progress to 0 and the range
        /// to 0 to 100, so the next use starts from an empty bar.
        /// </summary>
        public static void Hide(this SfCircularProgressBar progressBar)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (progressBar.IsVisible)
                {
                    progressBar.IsVisible = false;
                }

                progressBar.Progress = 0;
                progressBar.Minimum = 0;
                progressBar.Maximum = 100;
            });
        }

        /// <summary>
        /// The label is looked up by name from the bar, defaulting to progressBarLabel; a missing
        /// label is ignored, and a null or empty message blanks the text.
        /// </summary>
        public static void Show(this SfCircularProgressBar progressBar, string message = "", string labelName = "progressBarLabel")
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                var label = progressBar.FindByName<Label>(labelName);

                if (label != null)
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        label.Text = "";
                    }
                    else
                    {
                        label.Text = message;
                    }
                }

                if (!progressBar.IsVisible)
                {
                    progressBar.IsVisible = true;
                }
            });
        }

        public static void Initialize(this SfLinearProgressBar progressBar)
        {
            if (progressBar != null)
            {
                // Four gradient range colours cover 0 to 25, 25 to 50, 50 to 75 and 75 to 100, so
                // the fill colour shifts as progress rises; the bar starts at zero with a
                // transparent track.
                RangeColorCollection rangeColors = new RangeColorCollection
                {
                    new RangeColor
                    {
                        Color = Color.FromHex("992dc9d7"),
                        IsGradient = true,
                        Start = 0,
                        End = 25
                    },
                    new RangeColor
                    {
                        Color = Color.FromHex("BB2dc9d7"),
                        IsGradient = true,
                        Start = 25,
                        End = 50
                    },
                    new RangeColor
                    {
                        Color = Color.FromHex("DD2dc9d7"),
                        IsGradient = true,
                        Start = 50,
                        End = 75
                    },
                    new RangeColor
                    {
                        Color = Color.FromHex("FF2dc9d7"),
                        IsGradient = true,
                        Start = 75,
                        End = 100
                    }
                };

                progressBar.Progress = 0;
                progressBar.CornerRadius = 4;
                progressBar.ProgressColor = Colors.PrimaryDark;
                progressBar.TrackColor = Color.Transparent;
                progressBar.RangeColors = rangeColors;
            }
        }

        public static void Hide(this SfLinearProgressBar progressBar)
        {
            // Inside one batch the bar resets to zero with no animation and ends visible, so it
            // empties at once instead of animating back.
            progressBar.BatchBegin();
            progressBar.IsVisible = false;
            progressBar.AnimationDuration = 0;
            progressBar.Progress = 0;
            progressBar.IsVisible = true;
            progressBar.BatchCommit();
        }

        public static void Show(this SfLinearProgressBar progressBar, int part, int totalParts)
        {
            // A hidden bar is shown from zero, so a new run does not start from stale progress.
            if (!progressBar.IsVisible)
            {
                progressBar.IsVisible = true;
                progressBar.Progress = 0;
            }

            progressBar.AnimationDuration = Indicators.AnimationDuration;

            // With two parts, part 1 snaps to 0 at once and any other part animates to 100 over
            // 350 ms.
            if (totalParts == 2)
            {
                if (part == 1)
                {
                    progressBar.AnimationDuration = 0;
                    progressBar.Progress = 0;
                }
                else
                {
                    progressBar.AnimationDuration = 350;
                    progressBar.Progress = 100;
                }
            }
            else
            {
                // Otherwise progress is part / totalParts as a percentage: part 1 of 4 gives 25
                // over 400 ms, and part 3 of 4 gives 75 over 150 ms.
                if (part == 1)
                {
                    progressBar.AnimationDuration = 400;
                }
                else
                {
                    progressBar.AnimationDuration = 150;
                }

                progressBar.Progress = ((double)part / ((double)totalParts) * 100);
            }
        }
    }
}
