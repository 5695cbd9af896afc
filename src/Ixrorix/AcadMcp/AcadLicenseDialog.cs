/*
 * Builds a small WPF window in code that takes a license key, passes it to
 * AcadLicense.ActivateAsync and shows the outcome. The window closes with DialogResult true only
 * on success. Any other result keeps it open with a message and the buttons enabled again, and
 * Cancel closes it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixrorix.AcadMcp
{
    internal class AcadLicenseDialog : Window
    {
        private readonly TextBox _keyBox;
        private readonly TextBlock _statusText;
        private readonly Button _activateButton;
        private readonly Button _cancelButton;

        public AcadLicenseDialog()
        {
            Title = "Ixrorix — Activate License";
            Width = 420;
            // The width is fixed while the height follows the content, so the window grows when
            // the status line appears.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // Owned by the AutoCAD main window, so the dialog stays on top of AutoCAD.
            try
            {
                IntPtr acadHwnd = AcadApplication.MainWindow.Handle;
                // AutoCAD's main window is a Win32 handle, not a WPF Window, so ownership is set
                // through WindowInteropHelper.
                new WindowInteropHelper(this).Owner = acadHwnd;
            }
            catch { /* non-fatal: falls back to a standalone window */ }

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock
            {
                Text = "Enter the license key you received when you purchased Ixrorix.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });

            _keyBox = new TextBox { Padding = new Thickness(4), FontSize = 13 };
            root.Children.Add(_keyBox);

            // Starts collapsed, taking no space, until ShowStatus makes it visible.
            _statusText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
                Foreground = System.Windows.Media.Brushes.Firebrick,
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_statusText);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
            };

            // IsCancel lets Escape trigger this button.
            _cancelButton = new Button { Content = "Cancel", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            _cancelButton.Click += (s, e) => { DialogResult = false; Close(); };

            // IsDefault makes Enter in the key box start activation.
            _activateButton = new Button { Content = "Activate", Width = 90, IsDefault = true };
            _activateButton.Click += ActivateButton_Click;

            buttons.Children.Add(_cancelButton);
            buttons.Children.Add(_activateButton);
            root.Children.Add(buttons);

            Content = root;
        }

        /// <summary>
        /// Must be async void to serve as an event handler; the await resumes on the UI thread, so
        /// the controls can be changed afterwards.
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = _keyBox.Text.Trim();
            if (licenseKey.Length == 0)
            {
                ShowStatus("Please enter a license key.");
                return;
            }

            // Disabling both buttons stops Enter or Escape from starting a second activation or
            // closing the window mid-request.
            _activateButton.IsEnabled = false;
            _cancelButton.IsEnabled = false;
            ShowStatus("Checking license…", isError: false);

            AcadLicense.ActivationResult result = await AcadLicense.ActivateAsync(licenseKey);
            switch (result)
            {
                case AcadLicense.ActivationResult.Success:
                    // Setting DialogResult requires the window to have been shown with ShowDialog;
                    // WPF throws otherwise.
                    DialogResult = true;
                    Close();
                    break;
                case AcadLicense.ActivationResult.InvalidKey:
                    ShowStatus("That license key doesn't look right. Please check it and try again.");
                    break;
                case AcadLicense.ActivationResult.AlreadyUsedElsewhere:
                    ShowStatus("This license key is already activated on another computer.");
                    break;
                // Covers NetworkError and any value not matched above.
                default:
                    ShowStatus("Couldn't reach the license server. Check your internet connection and try again.");
                    break;
            }

            // A successful window is already closed, so only failures re-enable the buttons for
            // another try.
            if (result != AcadLicense.ActivationResult.Success)
            {
                _activateButton.IsEnabled = true;
                _cancelButton.IsEnabled = true;
            }
        }

        private void ShowStatus(string message, bool isError = true)
        {
            _statusText.Text = message;
            // Errors default to red; the progress message passes isError false to show grey.
            _statusText.Foreground = isError ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.DimGray;
            _statusText.Visibility = Visibility.Visible;
        }
    }
}
