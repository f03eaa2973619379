using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>The trial notice a dialog shows while the product runs on a trial licence; a capture of the
    /// dialog hides it.</summary>
    internal class TrialBanner : Control
    {
    }
}
