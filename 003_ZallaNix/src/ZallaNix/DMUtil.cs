using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ZallaNix
{
	/// <summary>
	/// Shared helpers: the product's settings in the registry, and its install folder.
	/// </summary>
	public static partial class DMUtil
	{
		// HKCU\Software\DorleRa Software\AeroAquaBIM holds the user's settings; the feature flags live under the
		// company key, shared by every DorleRa product.
		const string sRegKey = @"Software\DorleRa Software\AeroAquaBIM";
		const string sRegSharedKey = @"Software\DorleRa Software";

		// Where the registry can't be opened, values written this session are kept here, so a setting
		// reads back what was set; a value never set reads as absent.
		static readonly ConcurrentDictionary<string, object> dictSession = new ConcurrentDictionary<string, object>( StringComparer.OrdinalIgnoreCase );

		static object RegGet( string sKeyPath, string sName )
		{
			try
			{
				using( RegistryKey key = Registry.CurrentUser.OpenSubKey( sKeyPath ) )
					return key?.GetValue( sName );
			}
			catch( Exception )
			{
				return dictSession.TryGetValue( sKeyPath + "\\" + sName, out object value ) ? value : null;
			}
		}

		static void RegSet( string sName, object value )
		{
			try
			{
				using( RegistryKey key = Registry.CurrentUser.CreateSubKey( sRegKey ) )
					key.SetValue( sName, value );
			}
			catch( Exception )
			{
				dictSession[ sRegKey + "\\" + sName ] = value;
			}
		}

		public static string RegGetStr( string sName )
		{
			return RegGet( sRegKey, sName )?.ToString() ?? "";
		}

		/// <summary>A value the installer wrote for every user (HKLM); "" when absent.</summary>
		public static string RegGetLMStr( string sName )
		{
			try
			{
				using( RegistryKey key = Registry.LocalMachine.OpenSubKey( sRegKey ) )
					return key?.GetValue( sName )?.ToString() ?? "";
			}
			catch( Exception )
			{
				return "";
			}
		}

		public static bool RegGetBool( string sName, bool bDefault )
		{
			object value = RegGet( sRegKey, sName );
			if( value == null )
				return bDefault;
			if( value is int i )
				return i != 0;
			string s = value.ToString().Trim();
			if( int.TryParse( s, out int n ) )
				return n != 0;
			return bool.TryParse( s, out bool b ) ? b : bDefault;
		}

		/// <summary>A value under the company key, shared by every DorleRa product (the feature flags).</summary>
		public static object RegGetShared( string sName )
		{
			return RegGet( sRegSharedKey, sName );
		}

		public static void RegPut( string sName, bool bValue )
		{
			RegSet( sName, bValue ? 1 : 0 );
		}

		public static void RegPut( string sName, string sValue )
		{
			RegSet( sName, sValue ?? "" );
		}

		/// <summary>The path of a file shipped with the add-in, relative to its folder.</summary>
		public static string InstallFilePath( string sRelativePath )
		{
			string sDir = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ) ?? "";
			return Path.Combine( sDir, sRelativePath.Replace( '\\', Path.DirectorySeparatorChar ) );
		}

		/// <summary>Creates (if needed) the user's customization folder for the product and returns it.</summary>
		public static string CreateCustomizationFolder( string sProduct )
		{
			string sPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments ), "DorleRa Software", sProduct );
			Directory.CreateDirectory( sPath );
			return sPath;
		}

		/// <summary>The singular or plural form for a count: MakePlural(1, "table", "tables") is "table".</summary>
		public static string MakePlural( long count, string sSingular, string sPlural )
		{
			return count == 1 ? sSingular : sPlural;
		}

		/// <summary>
		/// A scope in which worksharing answers (who owns an element, whether it was checked out) are
		/// remembered instead of asked again; they are forgotten when the outermost scope ends.
		/// </summary>
		public sealed class WorkeshareCaches : IDisposable
		{
			[ThreadStatic] static int iDepth;
			[ThreadStatic] static Dictionary<long, bool> dictCheckedOut;

			public WorkeshareCaches()
			{
				if( iDepth++ == 0 )
					dictCheckedOut = new Dictionary<long, bool>();
			}

			/// <summary>The answers of the open scope; null outside any.</summary>
			internal static Dictionary<long, bool> CheckedOut => dictCheckedOut;

			public void Dispose()
			{
				if( iDepth > 0 && --iDepth == 0 )
					dictCheckedOut = null;
			}
		}
	}
}
