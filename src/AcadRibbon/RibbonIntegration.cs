/*
 * Adds a custom tab with three buttons to the AutoCAD ribbon and keeps their images in step with
 * the colour theme. Install builds at once when the ribbon exists, and otherwise waits for
 * ItemInitialized and builds once. Build subscribes to SystemVariableChanged so that a theme
 * switch reloads every image, and Uninstall detaches both handlers and removes the tab by id. The
 * three button fields are shared by Build, the theme handler and the activation command. Images
 * are loaded from embedded resources chosen by file name and theme.
 */
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadRibbon
{
    // Adds the MCP ribbon tab with a status button, an activation button and a help button.
    internal static class RibbonIntegration
    {
        const string TabId = "IXRORIX_MCP_TAB";
        const string WebsiteUrl = "https://vendor.example";
        const string HelpUrl = "https://www.vendor.example/help/cad-mcp";

        /// <summary>
        /// These fields let the theme handler and the activation command update the buttons after
        /// Build has run. They stay null until Build creates the buttons.
        /// </summary>
        static Autodesk.Windows.RibbonButton statusButton;
        static Autodesk.Windows.RibbonButton activationButton;
        static Autodesk.Windows.RibbonButton helpButton;

        // ================= Registration =====================================

        public static void Install()
        {
            // Early in startup the ribbon may not exist yet, so building is deferred to the first
            // ItemInitialized event.
            if (Autodesk.Windows.ComponentManager.Ribbon != null) Build();
            else Autodesk.Windows.ComponentManager.ItemInitialized += OnRibbonItemInitialized;
        }

        public static void Uninstall()
        {
            // Removing a handler that was never added is a no-op for these events, so Uninstall
            // can run whether or not Install or Build ran.
            Autodesk.Windows.ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            Application.SystemVariableChanged -= OnSystemVariableChanged;
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            // The loop runs backwards so that RemoveAt does not shift tabs that have not yet been
            // visited. Every tab with the matching id is removed.
            for (int x = ribbon.Tabs.Count - 1; x >= 0; x--)
            {
                if (ribbon.Tabs[x].Id == StringTables.StringTable.GetString631())
                    ribbon.Tabs.RemoveAt(x);
            }
        }

        static void OnRibbonItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs _)
        {
            // ItemInitialized can fire before the ribbon is set, so the handler stays subscribed
            // until it sees a ribbon. It then unsubscribes before building, so Build runs only
            // once from this path.
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            Autodesk.Windows.ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            Build();
        }

        // ================= Build ============================================

        static void Build()
        {
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            foreach (Autodesk.Windows.RibbonTab existing in ribbon.Tabs)
            {
                // Returning here also skips the SystemVariableChanged subscription below, so
                // repeated Build calls do not stack theme handlers.
                if (existing.Id == StringTables.StringTable.GetString631()) return; // idempotent across assembly reloads
            }

            // One row panel holds all three buttons, and each RibbonRowBreak starts a new row, so
            // the buttons are stacked vertically.
            var panelSource = new Autodesk.Windows.RibbonPanelSource { Title = StringTables.StringTable.GetString632() };
            var row = new Autodesk.Windows.RibbonRowPanel();

            statusButton = new Autodesk.Windows.RibbonButton
            {
                Text = StringTables.StringTable.GetString633(),
                ShowText = true,
                ShowImage = true,
                Image = Load(StringTables.StringTable.GetString634()),
                Size = Autodesk.Windows.RibbonItemSize.Standard,
                Orientation = Orientation.Horizontal,
                CommandHandler = new StatusCommand(),
            };
            SetHelp(statusButton, StringTables.StringTable.GetString633(), StringTables.StringTable.GetString635());
            row.Items.Add(statusButton);

            row.Items.Add(new Autodesk.Windows.RibbonRowBreak());
            // The text and image reflect the license state at build time. ActivationCommand
            // refreshes both after a successful activation.
            activationButton = new Autodesk.Windows.RibbonButton
            {
                Text = ActivationButtonText(),
                ShowText = true,
                ShowImage = true,
                Image = Load(ActivationButtonImageName()),
                Size = Autodesk.Windows.RibbonItemSize.Standard,
                Orientation = Orientation.Horizontal,
                CommandHandler = new ActivationCommand(),
            };
            SetHelp(activationButton, StringTables.StringTable.GetString636(), StringTables.StringTable.GetString637());
            row.Items.Add(activationButton);

            row.Items.Add(new Autodesk.Windows.RibbonRowBreak());
            helpButton = new Autodesk.Windows.RibbonButton
            {
                Text = StringTables.StringTable.GetString638(),
                ShowText = true,
                ShowImage = true,
                Image = Load(StringTables.StringTable.GetString639()),
                Size = Autodesk.Windows.RibbonItemSize.Standard,
                Orientation = Orientation.Horizontal,
                CommandHandler = new HelpCommand(),
            };
            SetHelp(helpButton, StringTables.StringTable.GetString638(), StringTables.StringTable.GetString640());
            row.Items.Add(helpButton);

            panelSource.Items.Add(row);

            var panel = new Autodesk.Windows.RibbonPanel { Source = panelSource };

            var tab = new Autodesk.Windows.RibbonTab { Title = StringTables.StringTable.Text285(), Id = StringTables.StringTable.GetString631() };
            tab.Panels.Add(panel);
            ribbon.Tabs.Add(tab);

            // Subscribed only after the tab is in place. Uninstall removes this handler.
            Application.SystemVariableChanged += OnSystemVariableChanged;
        }

        // Reloads the button images when the theme system variable changes.
        static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // All other system variables are ignored. Each image is reloaded through Load, which
            // reads the theme variable again.
            if (!string.Equals(e.Name, StringTables.StringTable.GetString641(), StringComparison.OrdinalIgnoreCase)) return;
            if (statusButton != null) statusButton.Image = Load(StringTables.StringTable.GetString634());
            if (activationButton != null) activationButton.Image = Load(ActivationButtonImageName());
            if (helpButton != null) helpButton.Image = Load(StringTables.StringTable.GetString639());
        }

        // Hover tooltip with a help link.
        static void SetHelp(Autodesk.Windows.RibbonButton button, string title, string text)
        {
            // Every button gets the same help Uri, both on the button and in its tooltip.
            var help = new Uri(StringTables.StringTable.GetString642());
            button.HelpSource = help;
            button.ToolTip = new Autodesk.Windows.RibbonToolTip
            {
                Title = title,
                Content = text,
                IsHelpEnabled = true,
                HelpSource = help,
            };
        }

        static string ActivationButtonText()
        {
            // There are three outcomes: not activated with an online check pending, not activated
            // otherwise, and activated.
            if (!License.IsActivated) return License.NeedsOnlineCheck ? StringTables.StringTable.GetString643() : StringTables.StringTable.GetString636();
            return StringTables.StringTable.GetString644();
        }

        static string ActivationButtonImageName()
        {
            return License.IsActivated ? StringTables.StringTable.GetString646() : StringTables.StringTable.GetString645();
        }

        static bool IsDarkTheme()
        {
            // A theme value of 0 means dark. Any failure to read or convert it is logged and falls
            // back to the non-dark image set.
            try { return Convert.ToInt32(Application.GetSystemVariable(StringTables.StringTable.GetString641())) == 0; }
            catch (Exception ex) { DiagnosticLog.LogError(StringTables.StringTable.GetString647(), ex); return false; }
        }

        static BitmapSource Load(string file)
        {
            string theme = IsDarkTheme() ? StringTables.StringTable.GetString649() : StringTables.StringTable.GetString648();
            // The resource name is built from a fixed prefix, the file name, a separator, the
            // theme suffix and an ending, all taken from the string table.
            string resource = StringTables.StringTable.GetString650() + file + StringTables.StringTable.Text337() + theme + StringTables.StringTable.Text259();
            using (var stream = typeof(RibbonIntegration).Assembly.GetManifestResourceStream(resource))
            {
                // A missing resource throws. Build and the theme handler do not catch it, so the
                // exception reaches their callers.
                if (stream == null)
                    throw new InvalidOperationException(StringTables.StringTable.GetString651() + resource);

                // OnLoad decodes the whole image now, so the stream can be disposed when the using
                // block ends.
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Stride is the bytes per row, with bytes per pixel rounded up. A 32-pixel-wide
                // image at 32 bpp gives (32+7)/8 = 4 bytes per pixel and a stride of 128; at 24
                // bpp the result is 3 bytes per pixel and a stride of 96.
                int stride = frame.PixelWidth * ((frame.Format.BitsPerPixel + 7) / 8);
                var pixels = new byte[stride * frame.PixelHeight];
                frame.CopyPixels(pixels, stride, 0);
                // The pixels are copied into a new bitmap at 96 DPI, so its size in
                // device-independent units equals its pixel size whatever DPI the file declared.
                var image = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, 96, 96,
                    frame.Format, frame.Palette, pixels, stride);
                // Freezing makes the bitmap immutable, so WPF can use it from any thread.
                image.Freeze();
                return image;
            }
        }

        // ================= Click handlers ====================================

        private class StatusCommand : System.Windows.Input.ICommand
        {
            /// <summary>
            /// The event is never raised and CanExecute is always true, so the button is always
            /// enabled.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter) { Ixrorix.AcadMcp.AcadStatusCommands.ShowStatus(); }
        }

        private class ActivationCommand : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                // When already activated, the click only shows the usage window, and any error it
                // throws is logged.
                if (License.IsActivated)
                {
                    try { new UsageStatusWindow().ShowDialog(); }
                    catch (Exception ex) { DiagnosticLog.LogError(StringTables.StringTable.CachedText792(), ex); }
                    return;
                }
                // When an online check is pending, the click starts an asynchronous check instead
                // of asking for a key.
                if (License.NeedsOnlineCheck)
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc =
                        Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage(StringTables.StringTable.CachedText793());
                    License.IsActivatedAsync().ContinueWith(delegate (System.Threading.Tasks.Task<bool> task)
                    {
                        // Only a task that ran to completion and returned true counts as success.
                        // The && short-circuit means Result is never read from a faulted or
                        // cancelled task, where reading it would throw.
                        bool ok = task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && task.Result;
                        try
                        {
                            // Editor output and button updates are routed through the dispatcher
                            // instead of running directly on the continuation.
                            CommandDispatcher.InvokeOnDispatcher(delegate {
                                // A result message is written either way, but the button is
                                // refreshed only on success.
                                if (doc != null) doc.Editor.WriteMessage(ok ? StringTables.StringTable.CachedText803() : StringTables.StringTable.CachedText802());
                                if (ok && activationButton != null)
                                {
                                    activationButton.Text = ActivationButtonText();
                                    activationButton.Image = Load(ActivationButtonImageName());
                                }
                                return true;
                            }, 15000);
                        }
                        catch (Exception ex) { DiagnosticLog.LogError(StringTables.StringTable.CachedText801(), ex); }
                    });
                    // Returning here keeps the key dialog from opening while the check is still in
                    // flight.
                    return;
                }
                // ShowDialog returns a nullable bool, and only an explicit true counts as
                // accepted. The button is refreshed only if the license also reports activated
                // afterwards.
                bool? accepted = new LicenseKeyWindow().ShowDialog();
                if (accepted == true && License.IsActivated && activationButton != null)
                {
                    activationButton.Text = ActivationButtonText();
                    activationButton.Image = Load(ActivationButtonImageName());
                }
            }
        }

        private class HelpCommand : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                try
                {
                    // UseShellExecute hands the target to the Windows shell, which opens it with
                    // its default handler. Any failure is logged and not rethrown.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = StringTables.StringTable.CachedText794(),
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogError(StringTables.StringTable.CachedText795(), ex);
                }
            }
        }
    }
}
