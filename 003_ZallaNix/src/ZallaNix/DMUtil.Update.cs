using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZallaNix
{
	/// <summary>
	/// What the update check needs: a download, whole-number settings, and reading a number as C's atoi does.
	/// </summary>
	public static partial class DMUtil
	{
		/// <summary>Downloads a file to sLocalFile (a new temporary file when ""); its path, or "" when it couldn't be had.</summary>
		public static string DownloadFile( string sUrl, string sLocalFile )
		{
			try
			{
				byte[] data;
				using( var http = new HttpClient { Timeout = TimeSpan.FromSeconds( 15 ) } )
					data = http.GetByteArrayAsync( sUrl ).GetAwaiter().GetResult();

				string sPath = sLocalFile != "" ? sLocalFile : Path.GetTempFileName();
				File.WriteAllBytes( sPath, data );
				return sPath;
			}
			catch( Exception ex ) when( ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException
										|| ex is IOException || ex is UnauthorizedAccessException )
			{
				return "";
			}
		}

		/// <summary>The whole number a text starts with (after blanks and a sign); 0 when it starts with none.</summary>
		public static int atoi( string s )
		{
			if( s == null )
				return 0;
			int i = 0;
			while( i < s.Length && char.IsWhiteSpace( s[ i ] ) )
				i++;
			int iStart = i;
			if( i < s.Length && ( s[ i ] == '-' || s[ i ] == '+' ) )
				i++;
			while( i < s.Length && s[ i ] >= '0' && s[ i ] <= '9' )
				i++;
			return int.TryParse( s.Substring( iStart, i - iStart ), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n ) ? n : 0;
		}

		public static long RegGetLong( string sName )
		{
			object value = RegGet( sRegKey, sName );
			if( value is long l )
				return l;
			if( value is int i )
				return i;
			return long.TryParse( value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n ) ? n : 0;
		}

		public static void RegPut( string sName, long lValue )
		{
			RegSet( sName, lValue );
		}
	}
}
