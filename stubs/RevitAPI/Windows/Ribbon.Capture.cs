// Stand-in for Autodesk.Windows (AdWindows): what the ribbon capture and Edit Label read besides the tree:
// the ribbon is a WPF control, its active tab, its application-button text, merged contextual tabs, separators.
using System.Linq;

namespace Autodesk.Windows
{
    public partial class RibbonControl : System.Windows.Controls.Control
    {
        // The active tab is the one tab whose IsActive is set; making a tab active clears the others.
        public RibbonTab ActiveTab
        {
            get => Tabs.FirstOrDefault(t => t.IsActive);
            set { foreach (var t in Tabs) t.IsActive = ReferenceEquals(t, value); }
        }

        public string ApplicationMenuButtonText { get; set; } = "File";
    }

    public partial class RibbonTab
    {
        public bool IsMergedContextualTab { get; set; }
    }

    public partial class RibbonSeparator : RibbonItem
    {
    }
}
