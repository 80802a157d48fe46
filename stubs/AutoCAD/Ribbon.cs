// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.Windows: the ribbon keeps its tabs, panels and items and
// draws nothing. These are the only types of this assembly with WPF-typed members.
using System;
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The ribbon; null until one is set.</summary>
        public static RibbonControl Ribbon { get; set; }

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>What the host does when it creates a ribbon item: raises ItemInitialized.</summary>
        public static void OnItemInitialized()
        {
            var handler = ItemInitialized;
            if (handler != null)
            {
                // The sender is null and the arguments carry no item in this stub, unlike AutoCAD,
                // whose ItemInitialized arguments give the ribbon item that was created.
                handler(null, new RibbonItemEventArgs());
            }
        }
    }

    public class RibbonItemEventArgs : EventArgs
    {
    }

    public class RibbonControl
    {
        public RibbonControl() { Tabs = new RibbonTabCollection(); }
        public RibbonTabCollection Tabs { get; private set; }
        public RibbonTab ActiveTab { get; set; }
    }

    public class RibbonTabCollection : Collection<RibbonTab> { }

    public class RibbonPanelCollection : Collection<RibbonPanel> { }

    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonTab
    {
        public RibbonTab() { Panels = new RibbonPanelCollection(); }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// IsActive and RibbonControl.ActiveTab are plain properties here that do not update each
        /// other, unlike AutoCAD, where making a tab active also makes it the ribbon's active tab.
        /// </summary>
        public bool IsActive { get; set; }
        public RibbonPanelCollection Panels { get; private set; }
    }

    public class RibbonPanel
    {
        public RibbonPanel() { IsVisible = true; }
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; }
    }

    public class RibbonPanelSource
    {
        public RibbonPanelSource() { Items = new RibbonItemCollection(); }
        public string Title { get; set; }
        public RibbonItemCollection Items { get; private set; }
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public string KeyTip { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public bool IsToolTipEnabled { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public RibbonButton() { }
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }

    public class RibbonListButton : RibbonButton
    {
        public RibbonListButton() { Items = new RibbonItemCollection(); }
        public RibbonItemCollection Items { get; private set; }
        public bool IsSplit { get; set; }
    }

    public class RibbonSplitButton : RibbonListButton
    {
        public RibbonSplitButton() { }
    }

    public class RibbonToolTip
    {
        public RibbonToolTip() { }
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public System.Windows.Media.ImageSource ExpandedImage { get; set; }
        public bool IsHelpEnabled { get; set; }
    }

    public enum RibbonItemSize
    {
        Large = 1,
    }
}
