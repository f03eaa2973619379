using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	/// <summary>
	/// Messages and questions through Revit's task dialogs, the document's folder, and the other helpers the
	/// commands and dialogs share.
	/// </summary>
	public static partial class DMUtil
	{
		const string sProduct = "AeroAquaBIM";

		static void Show( string sInstruction, string sContent, TaskDialogIcon icon )
		{
			TaskDialog td = new TaskDialog( sProduct );
			td.TitleAutoPrefix = false;
			td.MainIcon = icon;
			td.MainInstruction = sInstruction ?? "";
			td.MainContent = sContent ?? "";
			td.CommonButtons = TaskDialogCommonButtons.Close;
			td.Show();
		}

		public static void MessageBox( string sMessage )
		{
			Show( "", sMessage, TaskDialogIcon.TaskDialogIconNone );
		}

		public static void MessageBox( string sInstruction, string sContent )
		{
			Show( sInstruction, sContent, TaskDialogIcon.TaskDialogIconNone );
		}

		public static void MessageBoxInfo( string sInstruction, string sContent )
		{
			Show( sInstruction, sContent, TaskDialogIcon.TaskDialogIconInformation );
		}

		public static void MessageBoxWarning( string sMessage )
		{
			Show( "", sMessage, TaskDialogIcon.TaskDialogIconWarning );
		}

		public static void MessageBoxError( string sMessage )
		{
			Show( "", sMessage, TaskDialogIcon.TaskDialogIconError );
		}

		/// <summary>
		/// A question answered with command links: 1 for the first link, 2 for the second, 3 for the third;
		/// 0 when cancelled. bCancel adds a Cancel button.
		/// </summary>
		static int DoTaskDialog( string sInstruction, string sContent, string[] links, int iDefault, bool bCancel )
		{
			TaskDialog td = new TaskDialog( sProduct );
			td.TitleAutoPrefix = false;
			td.MainInstruction = sInstruction ?? "";
			td.MainContent = sContent ?? "";
			for( int i = 0; i < links.Length; i++ )
				td.AddCommandLink( TaskDialogCommandLinkId.CommandLink1 + i, links[ i ] );
			td.CommonButtons = bCancel ? TaskDialogCommonButtons.Cancel : TaskDialogCommonButtons.None;
			td.AllowCancellation = bCancel;
			if( iDefault >= 1 && iDefault <= links.Length )
				td.DefaultButton = TaskDialogResult.CommandLink1 + ( iDefault - 1 );
			TaskDialogResult result = td.Show();
			int iLink = (int)result - (int)TaskDialogResult.CommandLink1 + 1;
			return iLink >= 1 && iLink <= links.Length ? iLink : 0;
		}

		public static int DoTaskDialog( string sInstruction, string sContent, string sLink1, bool bCancel )
		{
			return DoTaskDialog( sInstruction, sContent, new[] { sLink1 }, 1, bCancel );
		}

		public static int DoTaskDialog( string sInstruction, string sContent, string sLink1, string sLink2, int iDefault, bool bCancel = true )
		{
			return DoTaskDialog( sInstruction, sContent, new[] { sLink1, sLink2 }, iDefault, bCancel );
		}

		public static int DoTaskDialog( string sInstruction, string sContent, string sLink1, string sLink2, string sLink3, int iDefault, bool bCancel )
		{
			return DoTaskDialog( sInstruction, sContent, new[] { sLink1, sLink2, sLink3 }, iDefault, bCancel );
		}

		/// <summary>The folder of the document's file; "" for a document never saved.</summary>
		public static string GetDirectoryPath( Document doc )
		{
			string sPath = doc?.PathName;
			if( string.IsNullOrEmpty( sPath ) )
				return "";
			try
			{
				return Path.GetDirectoryName( sPath ) ?? "";
			}
			catch( ArgumentException )
			{
				return "";
			}
		}

		/// <summary>A number stored as text (invariant culture); 0 when it is absent or isn't one.</summary>
		public static double RegGetDouble( string sName )
		{
			return double.TryParse( RegGetStr( sName ), NumberStyles.Float, CultureInfo.InvariantCulture, out double d ) ? d : 0.0;
		}

		/// <summary>
		/// Orders names as a person reads them: the digits in a name compare as numbers, so "Type 2" comes
		/// before "Type 10"; the rest compares as text, ignoring case.
		/// </summary>
		public sealed class NaturalComparer : IComparer<string>, IDisposable
		{
			public int Compare( string a, string b )
			{
				if( ReferenceEquals( a, b ) )
					return 0;
				if( a == null )
					return -1;
				if( b == null )
					return 1;

				int i = 0, j = 0;
				while( i < a.Length && j < b.Length )
				{
					if( char.IsDigit( a[ i ] ) && char.IsDigit( b[ j ] ) )
					{
						int iStart = i, jStart = j;
						while( i < a.Length && char.IsDigit( a[ i ] ) ) i++;
						while( j < b.Length && char.IsDigit( b[ j ] ) ) j++;
						string sA = a.Substring( iStart, i - iStart ).TrimStart( '0' );
						string sB = b.Substring( jStart, j - jStart ).TrimStart( '0' );
						int iCompare = sA.Length != sB.Length ? sA.Length.CompareTo( sB.Length ) : string.CompareOrdinal( sA, sB );
						if( iCompare != 0 )
							return iCompare;
					}
					else
					{
						int iCompare = string.Compare( a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase );
						if( iCompare != 0 )
							return iCompare;
						i++;
						j++;
					}
				}
				int iRest = ( a.Length - i ).CompareTo( b.Length - j );
				return iRest != 0 ? iRest : string.Compare( a, b, StringComparison.Ordinal );
			}

			public void Dispose()
			{
			}
		}
	}
}
