/*
 * Builds a dialog that shows the license status: activations used against the maximum, how long
 * ago the license was last checked, and how much offline time is left. All of these values are
 * read from static License properties. UpdateLabels fills the three info lines once in the
 * constructor. When the window has loaded, CheckOnlineAsync calls License.IsActivatedAsync,
 * redraws the labels, and reports whether LastCheckedUtc moved forward. The check button goes
 * through OnRefreshClick instead, which awaits License.Refresh and redraws the labels.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AcadRibbon {
    internal class UsageStatusWindow : System.Windows.Window {
        private readonly System.Windows.Controls.TextBlock activationsText;

        private readonly System.Windows.Controls.TextBlock lastCheckedText;

        private readonly System.Windows.Controls.TextBlock offlineText;

        private readonly System.Windows.Controls.TextBlock checkStatusText;

        private readonly System.Windows.Controls.Button checkButton;

        public UsageStatusWindow() {
            base.Title = StringTables.StringTable.Text315();
            this.Width = 440;
            base.SizeToContent = System.Windows.SizeToContent.Height;
            base.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            base.ResizeMode = System.Windows.ResizeMode.NoResize;
            base.ShowInTaskbar = false;
            // Uses the same icon resource key as the license-key dialog. OnLoad is needed because
            // the stream is disposed right after the image is decoded.
            try {
                using (Stream manifestResourceStream = typeof(UsageStatusWindow).Assembly.GetManifestResourceStream(StringTables.StringTable.Text311())) {
                    if (manifestResourceStream != null) {
                        base.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(manifestResourceStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    }
                }
            }
            catch {
            }
            // Parents the dialog to the AutoCAD main window, so CenterOwner has a window to center
            // on. If getting the handle fails, the dialog opens unowned.
            try {
                System.IntPtr mainWindowHandle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                new System.Windows.Interop.WindowInteropHelper(this).Owner = mainWindowHandle;
            }
            catch {
            }
            StackPanel stackPanel = new StackPanel()
            {
                Margin = new System.Windows.Thickness(16)
            };
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock()
            {
                Text = StringTables.StringTable.Text316(),
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 14,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            // The three lines appear in this order: activations, last check, offline time. They
            // start empty, and UpdateLabels fills them.
            this.activationsText = AddInfoLine(stackPanel);
            this.lastCheckedText = AddInfoLine(stackPanel);
            this.offlineText = AddInfoLine(stackPanel);
            // Stays empty until CheckOnlineAsync writes its progress or result text into it.
            this.checkStatusText = new System.Windows.Controls.TextBlock()
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Foreground = System.Windows.Media.Brushes.Gray
            };
            stackPanel.Children.Add(this.checkStatusText);
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock()
            {
                Text = StringTables.StringTable.Text317(),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            });
            StackPanel buttonPanel = new StackPanel()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 14, 0, 0)
            };
            this.checkButton = new System.Windows.Controls.Button()
            {
                Content = StringTables.StringTable.Text318(),
                Width = 100,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            };
            this.checkButton.Click += new System.Windows.RoutedEventHandler(this.OnRefreshClick);
            // Because it is both IsDefault and IsCancel, pressing Enter or Esc closes the window.
            System.Windows.Controls.Button closeButton = new System.Windows.Controls.Button()
            {
                Content = StringTables.StringTable.Text319(),
                Width = 90,
                IsDefault = true,
                IsCancel = true
            };
            closeButton.Click += new System.Windows.RoutedEventHandler(this.OnCloseClick);
            buttonPanel.Children.Add(this.checkButton);
            buttonPanel.Children.Add(closeButton);
            stackPanel.Children.Add(buttonPanel);
            base.Content = stackPanel;
            // The stored values are shown right away. The online check is deferred to the Loaded
            // event, so the window can appear before any network work starts.
            this.UpdateLabels();
            this.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
        }

        /// <summary>
        /// Appends a wrapping line to the panel in call order and returns it, so its text can be
        /// set later.
        /// </summary>
        private static System.Windows.Controls.TextBlock AddInfoLine(System.Windows.Controls.StackPanel panel) {
            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock()
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(textBlock);
            return textBlock;
        }

        /// <summary>
        /// LastCheckedUtc is captured before the call and compared afterwards, and only a strictly
        /// later value shows the success text. For example, 10:00 before and 10:05 after counts as
        /// a completed check. If IsActivatedAsync throws, the error is logged, the labels are still
        /// redrawn, the other text is shown, and the button is re-enabled.
        /// </summary>
        private async Task CheckOnlineAsync() {
            this.checkButton.IsEnabled = false;
            this.checkStatusText.Text = StringTables.StringTable.CachedText785();
            DateTime lastCheckedUtc = global::App.Licensing.License.LastCheckedUtc;
            try {
                await global::App.Licensing.License.IsActivatedAsync();
            }
            catch (Exception ex) {
                DiagnosticLog.LogError(StringTables.StringTable.CachedText786(), ex);
            }
            this.UpdateLabels();
            this.checkStatusText.Text = (global::App.Licensing.License.LastCheckedUtc > lastCheckedUtc ? StringTables.StringTable.CachedText788() : StringTables.StringTable.CachedText787());
            this.checkButton.IsEnabled = true;
        }

        /// <summary>
        /// The remaining count is clamped at zero. For example, 3 used of 2 allowed shows 0
        /// remaining, not -1. When ActivationsUsed is null, a separate text without numbers is
        /// used.
        /// </summary>
        private void UpdateLabels() {
            int? activationsUsed = global::App.Licensing.License.ActivationsUsed;
            int maxActivations = global::App.Licensing.License.MaxActivations;
            this.activationsText.Text = (activationsUsed.HasValue ? string.Format(StringTables.StringTable.Text321(), activationsUsed.GetValueOrDefault(), maxActivations, Math.Max(0, maxActivations - activationsUsed.GetValueOrDefault())) : StringTables.StringTable.Text320());
            // Picks the largest whole unit, truncating toward zero. For example, 90 seconds shows
            // as 1 minute, and 23h59m shows as 23 hours. Anything under a minute, including a
            // negative span from a timestamp in the future, uses the first text.
            TimeSpan sinceLastCheck = DateTime.UtcNow - global::App.Licensing.License.LastCheckedUtc;
            this.lastCheckedText.Text = string.Concat(StringTables.StringTable.Text322(), (sinceLastCheck.TotalMinutes < 1 ? StringTables.StringTable.Text326() : (sinceLastCheck.TotalHours < 1 ? string.Format(StringTables.StringTable.Text325(), (int)sinceLastCheck.TotalMinutes) : (sinceLastCheck.TotalDays < 1 ? string.Format(StringTables.StringTable.Text324(), (int)sinceLastCheck.TotalHours) : string.Format(StringTables.StringTable.Text323(), (int)sinceLastCheck.TotalDays)))), StringTables.StringTable.Text327());
            TimeSpan? offlineTimeLeft = global::App.Licensing.License.OfflineTimeLeft;
            // A null offline allowance uses its own text, and the date calculation below is
            // skipped.
            if (!offlineTimeLeft.HasValue) {
                this.offlineText.Text = StringTables.StringTable.Text91();
                return;
            }
            TimeSpan timeLeft = offlineTimeLeft.GetValueOrDefault();
            // Local time is used, so the end of the offline period is displayed in the user's time
            // zone.
            DateTime offlineUntil = DateTime.Now + timeLeft;
            // Whole days are rounded up. For example, 1.2 days shows as 2, together with the end
            // date. Less than one day, including zero or negative time, uses a fixed text.
            this.offlineText.Text = (timeLeft.TotalDays >= 1 ? string.Format(StringTables.StringTable.Text329(), (int)Math.Ceiling(timeLeft.TotalDays), offlineUntil) : StringTables.StringTable.Text328());
        }

        /// <summary>
        /// Unlike CheckOnlineAsync, this handler neither disables the button nor updates the check
        /// status line. It only awaits Refresh and then re-reads the labels.
        /// </summary>
        private async void OnRefreshClick(object sender, System.Windows.RoutedEventArgs e) {
            await global::App.Licensing.License.Refresh();
            this.UpdateLabels();
        }

        private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Runs the online check each time the window raises Loaded.
        /// </summary>
        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
            await this.CheckOnlineAsync();
        }
    }
}
