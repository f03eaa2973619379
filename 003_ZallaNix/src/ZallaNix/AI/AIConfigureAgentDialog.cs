using System.Windows;

namespace ZallaNix.AI
{
    /// <summary>The Configure AI Agent dialog the AI panel's button opens (a WPF window; the capture tools
    /// find it by this type name).</summary>
    internal class AIConfigureAgentDialog : Window
    {
    }
}
