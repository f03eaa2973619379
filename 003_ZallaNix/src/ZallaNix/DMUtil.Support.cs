using System;
using System.ComponentModel;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	/// <summary>
	/// The ways to reach support: e-mail and web pages, and the user's e-mail address.
	/// </summary>
	public static partial class DMUtil
	{
		/// <summary>The product's name as the user finds it in Revit: its ribbon tab.</summary>
		public const string sMenuHelp = "AeroAquaBIM";

		const string sSupportEmail = "support@vendor.example";

		static TaskDialog NewTaskDialog( string sInstruction, string sContent )
		{
			TaskDialog td = new TaskDialog( sProduct );
			td.TitleAutoPrefix = false;
			td.MainInstruction = sInstruction;
			td.MainContent = sContent ?? "";
			return td;
		}

		/// <summary>
		/// Tells of a problem and offers to ask support for help by e-mail (subject and body prepared); sOtherButton, when
		/// given, is a second choice that just closes the dialog.
		/// </summary>
		public static void EmailTaskDialog( string sTitle, string sText, string sSubject, string sBody, string sOtherButton = null )
		{
			TaskDialog td = NewTaskDialog( sTitle, sText );
			td.AddCommandLink( TaskDialogCommandLinkId.CommandLink1, "Ask for help", "Drafts an e-mail to " + sSupportEmail );
			if( !string.IsNullOrEmpty( sOtherButton ) )
				td.AddCommandLink( TaskDialogCommandLinkId.CommandLink2, sOtherButton );
			td.CommonButtons = TaskDialogCommonButtons.Close;
			td.DefaultButton = TaskDialogResult.Close;
			if( td.Show() == TaskDialogResult.CommandLink1 )
				Email( sSubject, sBody );
		}

		/// <summary>As EmailTaskDialog, the e-mail also telling support which version runs where.</summary>
		public static void EmailDiagnosticTaskDialog( string sTitle, string sText, string sSubject, string sBody )
		{
			EmailTaskDialog( sTitle, sText, sSubject, sBody + "\n\n" + Version.Name + "\n" + Version.Build
				+ "\nOS: " + Environment.OSVersion + "\n.NET: " + Environment.Version );
		}

		/// <summary>Drafts an e-mail to support in the user's mail program.</summary>
		public static void Email( string sSubject, string sBody )
		{
			Browse( "mailto:" + sSupportEmail + "?subject=" + Uri.EscapeDataString( sSubject ?? "" )
				+ "&body=" + Uri.EscapeDataString( sBody ?? "" ) );
		}

		/// <summary>Opens a web page (or a mailto: link) with the user's default program.</summary>
		public static void Browse( string sUrl )
		{
			try
			{
				Process.Start( new ProcessStartInfo( sUrl ) { UseShellExecute = true } );
			}
			catch( Exception ex ) when( ex is Win32Exception || ex is InvalidOperationException || ex is PlatformNotSupportedException )
			{
				MessageBoxWarning( "Couldn't open " + sUrl + ":\n\n" + ex.Message );
			}
		}

		/// <summary>Asks for a folder, starting in sInitial; null when the user cancels.</summary>
		public static string PickFolder( string sTitle, string sInitial )
		{
			var dlg = new Microsoft.Win32.OpenFolderDialog { Title = sTitle };
			if( !string.IsNullOrEmpty( sInitial ) && System.IO.Directory.Exists( sInitial ) )
				dlg.InitialDirectory = sInitial;
			return dlg.ShowDialog() == true ? dlg.FolderName : null;
		}

		/// <summary>Asks for the user's e-mail address (a WPF window); false when the user cancels.</summary>
		public static bool GetEmailFromUserDialog( out string sEmail )
		{
			var box = new System.Windows.Controls.TextBox { MinWidth = 320, Margin = new System.Windows.Thickness( 0, 6, 0, 10 ) };
			var ok = new System.Windows.Controls.Button { Content = "OK", MinWidth = 75, IsDefault = true };
			var cancel = new System.Windows.Controls.Button { Content = "Cancel", MinWidth = 75, IsCancel = true, Margin = new System.Windows.Thickness( 6, 0, 0, 0 ) };
			var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
			buttons.Children.Add( ok );
			buttons.Children.Add( cancel );
			var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness( 10 ) };
			panel.Children.Add( new System.Windows.Controls.TextBlock { Text = "Your e-mail address, to start the AeroAquaBIM trial:" } );
			panel.Children.Add( box );
			panel.Children.Add( buttons );
			var window = new System.Windows.Window
			{
				Title = "AeroAquaBIM Trial",
				Content = panel,
				SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
				ResizeMode = System.Windows.ResizeMode.NoResize,
				WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
			};
			ok.Click += ( s, e ) => window.DialogResult = true;
			box.Loaded += ( s, e ) => box.Focus();

			bool bOk = window.ShowDialog() == true;
			sEmail = bOk ? box.Text.Trim() : "";
			return bOk;
		}
	}
}
