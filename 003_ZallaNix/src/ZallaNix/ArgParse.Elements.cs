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
	/// Reading the element tools' arguments: element ids, parameters by name, points and vectors in the
	/// document's length unit, named lengths, angles.
	/// </summary>
	internal static partial class ArgParse
	{
		/// <summary>The named array of element ids (numbers, or numeric strings), at least one.</summary>
		public static List<long> RequireElementIds( JObject args, string key )
		{
			JToken tok = args?[key];
			if( !( tok is JArray arr ) || arr.Count == 0 )
				throw new McpException( -32602, key + " is required: an array of at least one element id.",
					new JObject { ["kind"] = "MissingElementIds" } );
			return ReadIdList( arr, key );
		}

		/// <summary>A list of element ids, or an empty list when the argument is absent.</summary>
		public static List<long> ReadIdList( JToken tok, string key = "elementIds" )
		{
			var ids = new List<long>();
			if( tok == null || tok.Type == JTokenType.Null )
				return ids;
			if( !( tok is JArray arr ) )
				throw new McpException( -32602, key + " must be an array of element ids.", new JObject { ["kind"] = "BadElementIds" } );
			for( int i = 0; i < arr.Count; i++ )
			{
				JToken t = arr[i];
				if( t.Type == JTokenType.Integer )
					ids.Add( t.Value<long>() );
				else if( t.Type == JTokenType.String && long.TryParse( t.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v ) )
					ids.Add( v );
				else
					throw new McpException( -32602, key + "[" + i + "] '" + t + "' is not an element id (a whole number).",
						new JObject { ["kind"] = "BadElementIds" } );
			}
			return ids;
		}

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

		/// <summary>
		/// A point {x, y[, z]} in the document's length unit (a number, or text with its unit). z, when not given, is
		/// zFallback or defaultZ; requireZ refuses a point without one. Null when absent and not required.
		/// </summary>
		public static XYZ ReadPoint( JToken tok, string name, bool required = false, double defaultZ = 0, bool allowZ = true,
			bool requireZ = false, bool checkRange = false, double? zFallback = null, bool imperialInches = false )
		{
			if( tok == null || tok.Type == JTokenType.Null )
			{
				if( required )
					throw new McpException( -32602, name + " is required: a point {x, y" + ( requireZ ? ", z" : "" ) + "} in the document's length unit.",
						new JObject { ["kind"] = "MissingPoint" } );
				return null;
			}
			if( !( tok is JObject o ) )
				throw new McpException( -32602, name + " must be a point {x, y" + ( requireZ ? ", z" : "[, z]" ) + "}.", new JObject { ["kind"] = "BadPoint" } );
			double x = Coordinate( o["x"], name + ".x", true ).Value;
			double y = Coordinate( o["y"], name + ".y", true ).Value;
			double? z = Coordinate( o["z"], name + ".z", requireZ );
			var p = new XYZ( x, y, z ?? zFallback ?? defaultZ );
			if( checkRange && ( Math.Abs( p.X ) > 1e6 || Math.Abs( p.Y ) > 1e6 || Math.Abs( p.Z ) > 1e6 ) )
				throw new McpException( -32602, name + " lies more than a million feet from the origin; check its unit.",
					new JObject { ["kind"] = "PointOutOfRange" } );
			return p;
		}

		/// <summary>A vector {x, y[, z]} (unitless directions and lengths in the document's unit); z defaults to 0.</summary>
		public static XYZ ReadVector( JObject tok, string name, bool required = false, bool zeroAllowed = true, bool requireZ = false )
		{
			if( tok == null )
			{
				if( required )
					throw new McpException( -32602, name + " is required: a vector {x, y, z}.", new JObject { ["kind"] = "MissingVector" } );
				return null;
			}
			double x = Coordinate( tok["x"], name + ".x", false ) ?? 0;
			double y = Coordinate( tok["y"], name + ".y", false ) ?? 0;
			double z = Coordinate( tok["z"], name + ".z", requireZ ) ?? 0;
			var v = new XYZ( x, y, z );
			if( !zeroAllowed && v.IsZeroLength() )
				throw new McpException( -32602, name + " must not be the zero vector.", new JObject { ["kind"] = "ZeroVector" } );
			return v;
		}

		// A coordinate: a number in the document's length unit, or text carrying its own unit.
		static double? Coordinate( JToken tok, string name, bool required )
		{
			if( tok == null || tok.Type == JTokenType.Null )
			{
				if( required )
					throw new McpException( -32602, name + " is required.", new JObject { ["kind"] = "BadPoint" } );
				return null;
			}
			if( tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float )
				return McpUnits.ForInput().Length.ToInternal( tok.Value<double>() );
			if( McpUnits.TryParseBareNumber( tok.ToString(), out double bare ) )
				return McpUnits.ForInput().Length.ToInternal( bare );
			if( McpUnits.TryParseLengthText( tok.ToString(), out double ft ) )
				return ft;
			throw new McpException( -32602, name + ": '" + tok + "' is not a length (a number in " + McpUnits.LengthSymbol + ", or text with its unit).",
				new JObject { ["kind"] = "BadLength" } );
		}

		/// <summary>
		/// A length named stem: stem in the document's length unit (or text with its unit), stemFeet or stemMeters;
		/// null when none is given. Giving more than one is refused.
		/// </summary>
		public static double? ReadNamedLength( JObject o, string stem )
		{
			if( o == null )
				return null;
			JToken plain = o[stem], feet = o[stem + "Feet"], meters = o[stem + "Meters"];
			int given = ( plain != null && plain.Type != JTokenType.Null ? 1 : 0 ) + ( feet != null && feet.Type != JTokenType.Null ? 1 : 0 )
				+ ( meters != null && meters.Type != JTokenType.Null ? 1 : 0 );
			if( given > 1 )
				throw new McpException( -32602, "Pass one of " + stem + ", " + stem + "Feet or " + stem + "Meters, not several.",
					new JObject { ["kind"] = "ConflictingArguments" } );
			if( feet != null && feet.Type != JTokenType.Null )
				return Number( feet, stem + "Feet" );
			if( meters != null && meters.Type != JTokenType.Null )
				return Number( meters, stem + "Meters" ) / 0.3048;
			return given == 0 ? (double?)null : Coordinate( plain, stem, true );
		}

		static double Number( JToken tok, string name )
		{
			if( ( tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float ) )
				return tok.Value<double>();
			if( McpUnits.TryParseBareNumber( tok.ToString(), out double v ) )
				return v;
			throw new McpException( -32602, name + " must be a number.", new JObject { ["kind"] = "BadNumber" } );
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
