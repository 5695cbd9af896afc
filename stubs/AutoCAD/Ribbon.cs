// Stands in for AutoCAD's ribbon (AdWindows, Autodesk.Windows) here: plain items that keep what is set on them.
// No ribbon is created here, as WPF does not run, so ComponentManager.Ribbon stays null.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; private set; }

        /// <summary>
        /// Nothing in this stub raises this event, unlike AutoCAD, which raises it as ribbon items
        /// are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }

    public class RibbonItemEventArgs : EventArgs
    {
    }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public class RibbonTabCollection : Collection<RibbonTab>
    {
    }

    public class RibbonTab
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonPanelCollection : Collection<RibbonPanel>
    {
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public class RibbonItem
    {
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public enum RibbonItemSize
    {
        /// <summary>
        /// Only Standard is defined in this stub, while AutoCAD's enum also has Large.
        /// </summary>
        Standard
    }

    public class RibbonButton : RibbonItem
    {
        public string Text { get; set; }

        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        public ImageSource Image { get; set; }

        public RibbonItemSize Size { get; set; }

        public Orientation Orientation { get; set; }

        public ICommand CommandHandler { get; set; }

        public Uri HelpSource { get; set; }

        public object ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }

        public object Content { get; set; }

        public bool IsHelpEnabled { get; set; }

        public Uri HelpSource { get; set; }
    }
}
