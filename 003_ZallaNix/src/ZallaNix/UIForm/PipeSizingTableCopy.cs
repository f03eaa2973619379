using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Dialog behind 'Copy Table' in the Pipe Size Settings dialog: pick a name and the system
	/// type/segment to copy the selected table to.
	/// </summary>
	public partial class PipeSizingTableCopy : Window
	{
		private readonly PipeSizingTableCopyViewModel vm;

		public PipeSizingTableCopy(PipeSizingTableCopyViewModel vm)
		{
			InitializeComponent();
			this.vm = vm;
			DataContext = vm;
			WPFUtil.SetRevitAsOwner(this);
			// Deferred to Loaded so the box can take focus. The name is preselected for typing
			// over.
			Loaded += (s, e) =>
			{
				textName.Focus();
				textName.SelectAll();
			};
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// The dialog stays open while there is a problem.
			string problem = vm.Problem();
			if (problem != null)
			{
				DMUtil.MessageBoxWarning(problem);
				return;
			}
			DialogResult = true;
		}
	}
}
