using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
    /// <summary>The Configure AI Agent dialog the AI panel's button opens (a WPF window; the capture tools
    /// find it by this type name): each agent with its status; Configure sets up the one picked and shows
    /// the outcome.</summary>
    internal partial class AIConfigureAgentDialog : Window
    {
        public AIConfigureAgentDialog()
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            ShowStatus(0);
        }

        // The agents in cmd_AI_ConfigureAgent.Hosts' order, each with its status read now.
        private void ShowStatus(int iSelected)
        {
            agentList.ItemsSource = cmd_AI_ConfigureAgent.Hosts
                .Select(host => cmd_AI_ConfigureAgent.Status(host, cmd_AI_ConfigureAgent.ConfigPath(host)))
                .Select(status => new { status.Label, status.Detail }).ToList();
            agentList.SelectedIndex = iSelected;
        }

        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            int iHost = agentList.SelectedIndex;
            if (iHost < 0) return;
            McpHost host = cmd_AI_ConfigureAgent.Hosts[iHost];
            McpConfigureResult result = cmd_AI_ConfigureAgent.Configure(host, cmd_AI_ConfigureAgent.ConfigPath(host), cmd_AI_ConfigureAgent.ShimPath);
            outcomeHeadline.Text = result.Headline;
            outcomeDetail.Text = result.Detail;
            outcome.Visibility = Visibility.Visible;
            ShowStatus(iHost);
        }

        private void Window_Closing(object sender, CancelEventArgs e) => WPFUtil.SavePlacement(this, "");
        private void Window_SourceInitialized(object sender, EventArgs e) => WPFUtil.LoadPlacement(this, "", true);
    }
}
