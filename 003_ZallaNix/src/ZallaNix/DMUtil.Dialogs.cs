using System;
using System.ComponentModel;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	/// <summary>
	/// Messages and questions through Revit's task dialogs, and the ways to reach support: e-mail and web pages.
	/// </summary>
	public static partial class DMUtil
	{
		/// <summary>The product's name as the user finds it in Revit: its ribbon tab.</summary>
		public const string sMenuHelp = "AeroAquaBIM";

		const string sSupportEmail = "support@vendor.example";

		static TaskDialog NewTaskDialog( string sInstruction, string sContent )
		{
			TaskDialog td = new TaskDialog( "AeroAquaBIM" );
			td.TitleAutoPrefix = false;
			td.MainInstruction = sInstruction;
			td.MainContent = sContent ?? "";
			return td;
		}

		public static void MessageBox( string sText )
		{
			NewTaskDialog( sText, "" ).Show();
		}

		/// <summary>A message with details the user can expand.</summary>
		public static void MessageBox( string sText, string sDetails )
		{
			TaskDialog td = NewTaskDialog( sText, "" );
			td.ExpandedContent = sDetails ?? "";
			td.Show();
		}

		public static void MessageBoxWarning( string sText )
		{
			TaskDialog td = NewTaskDialog( sText, "" );
			td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
			td.Show();
		}

		/// <summary>Asks with one choice besides Cancel (bCancel); 1 when it is chosen, 0 otherwise.</summary>
		public static int DoTaskDialog( string sTitle, string sText, string sButton1, bool bCancel )
		{
			return DoTaskDialog( sTitle, sText, new[] { sButton1 }, 1, bCancel );
		}

		/// <summary>Asks with two choices; the chosen one's number (1 or 2), or 0 when the dialog is cancelled or closed.</summary>
		public static int DoTaskDialog( string sTitle, string sText, string sButton1, string sButton2, int iDefault, bool bCancel = false )
		{
			return DoTaskDialog( sTitle, sText, new[] { sButton1, sButton2 }, iDefault, bCancel );
		}

		public static int DoTaskDialog( string sTitle, string sText, string sButton1, string sButton2, string sButton3, int iDefault, bool bCancel )
		{
			return DoTaskDialog( sTitle, sText, new[] { sButton1, sButton2, sButton3 }, iDefault, bCancel );
		}

		static int DoTaskDialog( string sTitle, string sText, string[] arButtons, int iDefault, bool bCancel )
		{
			TaskDialog td = NewTaskDialog( sTitle, sText );
			for( int i = 0; i < arButtons.Length; i++ )
				td.AddCommandLink( TaskDialogCommandLinkId.CommandLink1 + i, arButtons[ i ] );
			td.CommonButtons = bCancel ? TaskDialogCommonButtons.Cancel : TaskDialogCommonButtons.None;
			if( iDefault >= 1 && iDefault <= arButtons.Length )
				td.DefaultButton = TaskDialogResult.CommandLink1 + ( iDefault - 1 );

			TaskDialogResult result = td.Show();
			if( result >= TaskDialogResult.CommandLink1 && result < TaskDialogResult.CommandLink1 + arButtons.Length )
				return result - TaskDialogResult.CommandLink1 + 1;
			return 0;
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
