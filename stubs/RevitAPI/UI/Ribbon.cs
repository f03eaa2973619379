// Stand-in for Revit's ribbon API (Autodesk.Revit.UI): the tabs and panels an add-in adds, their push buttons and
// pulldowns, contextual help, and the ThemeChanged event. The ribbon is kept in memory; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { None, ContextId, ChmFile, Url }

    public partial class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; set; }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        internal ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data)
        {
            Image = data.Image;
            LargeImage = data.LargeImage;
        }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class PulldownButton : RibbonButton
    {
        readonly List<PushButton> _buttons = new();
        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (buttonData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("buttonData");
            if (_buttons.Any(b => b.Name == buttonData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The pulldown already has a button named " + buttonData.Name + ".", "buttonData");
            var button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }

        /// <summary>
        /// The separator is not recorded in this stub, so GetItems never lists it; Revit adds a
        /// separator line between the pulldown's buttons.
        /// </summary>
        public void AddSeparator() { }
        public IList<PushButton> GetItems() => _buttons.ToList();
    }

    public partial class RibbonPanel
    {
        readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) { Name = name; Title = name; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Only push and pulldown button data become items in this stub, and any other data throws;
        /// Revit's AddItem also accepts split buttons, radio button groups, combo boxes and text
        /// boxes.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            if (_items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel already has an item named " + itemData.Name + ".", "itemData");
            RibbonItem item = itemData switch
            {
                PushButtonData push => new PushButton(push),
                PulldownButtonData pulldown => new PulldownButton(pulldown),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of item can't be added to a panel.", "itemData"),
            };
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// This stub keeps no separator, so nothing appears between items in GetItems; Revit draws
        /// a separator on the panel at this point.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public partial class UIApplication
    {
        // The add-in tabs of the ribbon, by name, with their panels in order.
        internal readonly Dictionary<string, List<RibbonPanel>> RibbonTabs = new(StringComparer.Ordinal);

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
    }

    public partial class UIControlledApplication
    {
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged { add => UIApplication.ThemeChanged += value; remove => UIApplication.ThemeChanged -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty.", "tabName");
            if (UIApplication.RibbonTabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.", "tabName");
            UIApplication.RibbonTabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName == null || !UIApplication.RibbonTabs.TryGetValue(tabName, out var panels))
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab named " + tabName + ".", "tabName");
            if (string.IsNullOrEmpty(panelName) || panels.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already has a panel named " + panelName + ".", "panelName");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ThemeChangedEventArgs : RevitAPIEventArgs
    {
        internal ThemeChangedEventArgs() { }
    }
}
