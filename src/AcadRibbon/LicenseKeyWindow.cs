/*
 * Builds a modal license-key dialog entirely in code and runs the activation check. When Activate
 * is clicked, the trimmed key is passed to License.ValidateKeyAsync, and the result is reported
 * either in a message box or in an inline status line. A successful check sets DialogResult to
 * true and closes the window. Cancel sets it to false. Setting DialogResult requires the window to
 * be shown with ShowDialog, so callers learn the outcome from that return value. Both buttons are
 * disabled while validation is pending.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AcadRibbon {
    internal class LicenseKeyWindow : System.Windows.Window {
        private readonly System.Windows.Controls.TextBox keyTextBox;

        private readonly System.Windows.Controls.TextBlock statusText;

        private readonly System.Windows.Controls.Button activateButton;

        private readonly System.Windows.Controls.Button cancelButton;

        public LicenseKeyWindow() {
            base.Title = StringTables.StringTable.Text310();
            this.Width = 420;
            // The width is fixed, and the height follows the content, so the window grows when the
            // status line becomes visible or wraps.
            base.SizeToContent = System.Windows.SizeToContent.Height;
            base.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            base.ResizeMode = System.Windows.ResizeMode.NoResize;
            base.ShowInTaskbar = false;
            // If the icon resource is missing, the default icon stays. Any decoding error is
            // swallowed. OnLoad decodes the whole image at once, which is needed because the using
            // block disposes the stream right afterwards.
            try {
                using (Stream manifestResourceStream = typeof(LicenseKeyWindow).Assembly.GetManifestResourceStream(StringTables.StringTable.Text311())) {
                    if (manifestResourceStream != null) {
                        base.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(manifestResourceStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    }
                }
            }
            catch {
            }
            // Makes the AutoCAD main window the owner, so that CenterOwner centers the dialog over
            // it. If getting the handle fails, the dialog still opens, just without an owner.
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
                Text = StringTables.StringTable.Text312(),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            this.keyTextBox = new System.Windows.Controls.TextBox()
            {
                Padding = new System.Windows.Thickness(4),
                FontSize = 13
            };
            stackPanel.Children.Add(this.keyTextBox);
            // The status line starts collapsed, so it takes no space until ShowStatus first makes
            // it visible.
            this.statusText = new System.Windows.Controls.TextBlock()
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 8),
                Foreground = System.Windows.Media.Brushes.Firebrick,
                Visibility = System.Windows.Visibility.Collapsed
            };
            stackPanel.Children.Add(this.statusText);
            StackPanel buttonPanel = new StackPanel()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            };
            // Because IsCancel is set, pressing Esc also triggers this button, which goes through
            // OnCancelClick and sets DialogResult to false.
            this.cancelButton = new System.Windows.Controls.Button()
            {
                Content = StringTables.StringTable.Text313(),
                Width = 90,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                IsCancel = true
            };
            this.cancelButton.Click += new System.Windows.RoutedEventHandler(this.OnCancelClick);
            // Because IsDefault is set, pressing Enter in the key box starts activation.
            this.activateButton = new System.Windows.Controls.Button()
            {
                Content = StringTables.StringTable.Text314(),
                Width = 90,
                IsDefault = true
            };
            this.activateButton.Click += new System.Windows.RoutedEventHandler(this.OnActivateClick);
            buttonPanel.Children.Add(this.cancelButton);
            buttonPanel.Children.Add(this.activateButton);
            stackPanel.Children.Add(buttonPanel);
            base.Content = stackPanel;
        }

        private async void OnActivateClick(object sender, System.Windows.RoutedEventArgs e) {
            // Surrounding whitespace is trimmed, so a key made only of spaces is rejected here
            // without calling the validator.
            string str = this.keyTextBox.Text.Trim();
            if (str.Length == 0) {
                this.ShowStatus(StringTables.StringTable.CachedText777(), true);
                return;
            }
            // Both buttons stay disabled while the await is pending, so the key cannot be
            // submitted twice and the dialog cannot be cancelled in the middle of a check.
            this.activateButton.IsEnabled = false;
            this.cancelButton.IsEnabled = false;
            this.ShowStatus(StringTables.StringTable.CachedText778(), false);
            global::App.Licensing.License.ValidationResult result = await global::App.Licensing.License.ValidateKeyAsync(str);
            if (result == global::App.Licensing.License.ValidationResult.Active) {
                int? activationsUsed = global::App.Licensing.License.ActivationsUsed;
                // When ActivationsUsed has a value, the message is formatted with that count and
                // MaxActivations, for example 2 and 3. Otherwise a fixed message without numbers
                // is shown.
                System.Windows.MessageBox.Show(this, (activationsUsed.HasValue ? string.Format(StringTables.StringTable.CachedText780(), activationsUsed.GetValueOrDefault(), global::App.Licensing.License.MaxActivations) : StringTables.StringTable.CachedText779()), StringTables.StringTable.Text285(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                this.DialogResult = true;
                this.Close();
                return;
            }
            else if (result == global::App.Licensing.License.ValidationResult.Inactive) {
                this.ShowStatus(StringTables.StringTable.CachedText781(), true);
            }
            else if (result == global::App.Licensing.License.ValidationResult.LimitReached) {
                // The activation limit number is placed between two string-table fragments.
                this.ShowStatus(string.Concat(StringTables.StringTable.CachedText782(), global::App.Licensing.License.MaxActivations.ToString(), StringTables.StringTable.CachedText783()), true);
            }
            else {
                // Covers every result other than Active, Inactive and LimitReached.
                this.ShowStatus(StringTables.StringTable.CachedText784(), true);
            }
            // Only the failure paths reach this point, because the success path has already closed
            // the window.
            this.activateButton.IsEnabled = true;
            this.cancelButton.IsEnabled = true;
        }

        /// <summary>
        /// Error messages are red and progress messages are gray. isError defaults to true, so a
        /// call without the flag shows an error.
        /// </summary>
        private void ShowStatus(string message, bool isError = true) {
            this.statusText.Text = message;
            this.statusText.Foreground = (isError ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.DimGray);
            this.statusText.Visibility = System.Windows.Visibility.Visible;
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
            this.DialogResult = false;
            this.Close();
        }
    }
}
