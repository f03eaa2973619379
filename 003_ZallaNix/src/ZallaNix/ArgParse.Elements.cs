using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;

namespace ZallaNix
{
	/// <summary>
	/// Reading the element tools' arguments: parameters by name, whole numbers, angles.
	/// </summary>
	internal static partial class ArgParse
	{
		/// <summary>
		/// The element's parameter named by a BuiltInParameter name (ALL_MODEL_MARK), a shared-parameter GUID, or its
		/// display name (case-insensitive when no exact match); null when it has none.
		/// </summary>
		public static Parameter ResolveParameterOnElement( Element element, string name )
		{
			if( element == null || string.IsNullOrWhiteSpace( name ) )
				return null;
			string n = name.Trim();
			if( Enum.TryParse( n, false, out BuiltInParameter bip ) && bip != BuiltInParameter.INVALID && !n.All( char.IsDigit ) && !n.StartsWith( "-" ) )
			{
				Parameter byBip = element.get_Parameter( bip );
				if( byBip != null )
					return byBip;
			}
			if( Guid.TryParse( n, out Guid guid ) )
			{
				Parameter byGuid = element.get_Parameter( guid );
				if( byGuid != null )
					return byGuid;
			}
			return element.LookupParameter( n )
				?? element.Parameters.Cast<Parameter>().FirstOrDefault( p => string.Equals( p.Definition?.Name, n, StringComparison.OrdinalIgnoreCase ) );
		}

		/// <summary>A whole number; true/false and yes/no read as 1/0.</summary>
		public static bool TryParseInteger( string text, out int value )
		{
			string s = ( text ?? "" ).Trim();
			if( int.TryParse( s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value ) )
				return true;
			if( double.TryParse( s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d ) && d % 1 == 0 && d >= int.MinValue && d <= int.MaxValue )
			{
				value = (int)d;
				return true;
			}
			bool? yes = ProjectSettingsShared.YesNo( s );
			value = yes == true ? 1 : 0;
			return yes.HasValue;
		}

		/// <summary>An angle given in degrees or in radians (one of the two), in radians; null when neither is given.</summary>
		public static double? ReadAngleRadians( JObject args, string degreesKey, string radiansKey, bool required = false )
		{
			JToken deg = args?[degreesKey], rad = args?[radiansKey];
			bool hasDeg = deg != null && deg.Type != JTokenType.Null, hasRad = rad != null && rad.Type != JTokenType.Null;
			if( hasDeg && hasRad )
				throw new McpException( -32602, "Pass " + degreesKey + " or " + radiansKey + ", not both.", new JObject { ["kind"] = "ConflictingArguments" } );
			if( !hasDeg && !hasRad )
			{
				if( required )
					throw new McpException( -32602, degreesKey + " or " + radiansKey + " is required.", new JObject { ["kind"] = "MissingAngle" } );
				return null;
			}
			if( hasRad )
			{
				double r = Number( rad, radiansKey );
				if( Math.Abs( r ) > 2 * Math.PI + 1e-9 )
					throw new McpException( -32602, radiansKey + " " + r.ToString( CultureInfo.InvariantCulture ) + " is more than a full turn: was a degrees value put in the radians field? Use " + degreesKey + ".",
						new JObject { ["kind"] = "AngleOutOfRange" } );
				return r;
			}
			return Number( deg, degreesKey ) * Math.PI / 180.0;
		}

		/// <summary>Refuses an angle given without its unit (the bare key), naming the two keys that carry one.</summary>
		public static void RejectUnitlessAngle( JObject args, string bareKey, string degreesKey, string radiansKey )
		{
			if( args?[bareKey] != null )
				throw new McpException( -32602, bareKey + " has no unit: pass " + degreesKey + " (e.g. 90) or " + radiansKey + " (e.g. 1.5708).",
					new JObject { ["kind"] = "UnitlessAngle" } );
		}
	}
}
