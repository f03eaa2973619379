using Newtonsoft.Json.Linq;

namespace ZallaNix
{
	/// <summary>
	/// Reading the values the project-settings tools take.
	/// </summary>
	internal static partial class ProjectSettingsShared
	{
		/// <summary>A value's text: a string as given, a number in invariant form.</summary>
		public static string ValueText( JToken tok )
		{
			if( tok == null || tok.Type == JTokenType.Null )
				return null;
			if( tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer )
				return tok.ToObject<double>().ToString( System.Globalization.CultureInfo.InvariantCulture );
			return tok.ToString().Trim();
		}

		/// <summary>Yes / no in the forms people write it; null when it is neither.</summary>
		public static bool? YesNo( string s )
		{
			switch( ( s ?? "" ).Trim().ToLowerInvariant() )
			{
				case "true": case "yes": case "y": case "on": case "1":
					return true;
				case "false": case "no": case "n": case "off": case "0":
					return false;
				default:
					return null;
			}
		}
	}
}
