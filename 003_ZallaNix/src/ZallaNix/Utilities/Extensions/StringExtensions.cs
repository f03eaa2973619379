namespace ZallaNix.Utilities.Extensions
{
	/// <summary>
	/// Text helpers for messages and tool tips.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>The text with its first letter upper case (a note that starts a line).</summary>
		public static string CapitalizeFirstLetter( this string s )
		{
			if( string.IsNullOrEmpty( s ) )
				return s;
			return char.ToUpper( s[ 0 ] ) + s.Substring( 1 );
		}
	}
}
