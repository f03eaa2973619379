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
	/// Reading ids, lengths, points and vectors. Lengths and coordinates come in the call's length unit (ft or m,
	/// what the tools report); a length may also be text with its own unit ("10' - 6\"", "300 mm").
	/// </summary>
	internal static partial class ArgParse
	{
		/// <summary>An id list: an array of whole numbers (a single number is a list of one); empty when absent.</summary>
		public static List<long> ReadIdList( JToken tok )
		{
			var ids = new List<long>();
			if( tok == null || tok.Type == JTokenType.Null )
				return ids;
			IEnumerable<JToken> items = tok is JArray arr ? arr : new[] { tok };
			foreach( JToken t in items )
			{
				if( t.Type == JTokenType.Integer )
					ids.Add( t.Value<long>() );
				else if( t.Type == JTokenType.String && long.TryParse( t.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed ) )
					ids.Add( parsed );
				else
					throw new McpException( -32602, "'" + t + "' is not an element id (a whole number).",
						new JObject { ["kind"] = "BadElementId" } );
			}
			return ids;
		}

		/// <summary>args[key]: a non-empty id list.</summary>
		public static List<long> RequireElementIds( JObject args, string key )
		{
			List<long> ids = ReadIdList( args?[key] );
			if( ids.Count == 0 )
				throw new McpException( -32602, key + " is required: an array of element ids.",
					new JObject { ["kind"] = "MissingArgument", ["argument"] = key } );
			return ids;
		}

		/// <summary>
		/// The length named <paramref name="stem"/> in feet: stem (a number in the call's unit, or text with a unit),
		/// stemFeet or stemMeters; null when none is given.
		/// </summary>
		public static double? ReadNamedLength( JObject o, string stem )
		{
			if( o == null )
				return null;
			JToken feet = o[stem + "Feet"], meters = o[stem + "Meters"], bare = o[stem];
			int given = ( IsGiven( feet ) ? 1 : 0 ) + ( IsGiven( meters ) ? 1 : 0 ) + ( IsGiven( bare ) ? 1 : 0 );
			if( given == 0 )
				return null;
			if( given > 1 )
				throw new McpException( -32602, "Pass one of " + stem + ", " + stem + "Feet or " + stem + "Meters.",
					new JObject { ["kind"] = "ConflictingArguments" } );
			if( IsGiven( feet ) )
				return Number( feet, stem + "Feet" );
			if( IsGiven( meters ) )
				return Number( meters, stem + "Meters" ) / 0.3048;
			return Length( bare, stem );
		}

		/// <summary>
		/// A point {x, y, z?} in the call's length unit, in feet; null when absent and not required. z is
		/// <paramref name="zFallback"/> (else <paramref name="defaultZ"/>) when left out; <paramref name="requireZ"/>
		/// asks for it, <paramref name="allowZ"/> false refuses it. <paramref name="imperialInches"/> reads an imperial
		/// call's numbers as inches.
		/// </summary>
		public static XYZ ReadPoint( JToken tok, string name, bool required = false, double defaultZ = 0, bool checkRange = false,
			bool allowZ = true, bool requireZ = false, double? zFallback = null, bool imperialInches = false )
		{
			if( tok == null || tok.Type == JTokenType.Null )
			{
				if( required )
					throw new McpException( -32602, name + " is required: {x, y" + ( allowZ ? ", z" : "" ) + "} in " + McpUnits.LengthSymbol + ".",
						new JObject { ["kind"] = "MissingArgument", ["argument"] = name } );
				return null;
			}
			if( !( tok is JObject o ) )
				throw new McpException( -32602, name + " must be an object {x, y" + ( allowZ ? ", z" : "" ) + "}.",
					new JObject { ["kind"] = "BadPoint" } );
			if( o["x"] == null || o["y"] == null )
				throw new McpException( -32602, name + " needs x and y.", new JObject { ["kind"] = "BadPoint" } );
			if( o["z"] != null && !allowZ )
				throw new McpException( -32602, name + " is a 2D point: pass x and y only.", new JObject { ["kind"] = "BadPoint" } );
			if( o["z"] == null && requireZ )
				throw new McpException( -32602, name + " needs z.", new JObject { ["kind"] = "BadPoint" } );
			double scale = imperialInches && !McpUnits.ForInput().Length.Metric ? 1.0 / 12.0 : 1.0;
			double x = Coordinate( o["x"], name + ".x", scale );
			double y = Coordinate( o["y"], name + ".y", scale );
			double z = o["z"] != null ? Coordinate( o["z"], name + ".z", scale ) : ( zFallback ?? defaultZ );
			var p = new XYZ( x, y, z );
			if( checkRange && ( Math.Abs( x ) > MaxCoordinate || Math.Abs( y ) > MaxCoordinate || Math.Abs( z ) > MaxCoordinate ) )
				throw new McpException( -32602, name + " lies more than " + McpUnits.LenText( MaxCoordinate ) + " from the origin, beyond what Revit draws.",
					new JObject { ["kind"] = "PointOutOfRange" } );
			return p;
		}

		/// <summary>Revit keeps the model within 20 miles of its origin.</summary>
		const double MaxCoordinate = 20 * 5280;

		/// <summary>
		/// A vector {x, y, z?} in the call's length unit (for an offset) or unitless (for a direction); null when absent
		/// and not required. A zero vector is refused unless <paramref name="zeroAllowed"/>.
		/// </summary>
		public static XYZ ReadVector( JObject o, string name, bool required = false, bool zeroAllowed = false,
			bool requireZ = false, bool signed = true, bool defaultZ = true )
		{
			if( o == null )
			{
				if( required )
					throw new McpException( -32602, name + " is required: {x, y, z}.", new JObject { ["kind"] = "MissingArgument", ["argument"] = name } );
				return null;
			}
			if( o["x"] == null && o["y"] == null && o["z"] == null )
				throw new McpException( -32602, name + " needs x, y or z.", new JObject { ["kind"] = "BadVector" } );
			if( o["z"] == null && ( requireZ || !defaultZ ) )
				throw new McpException( -32602, name + " needs z.", new JObject { ["kind"] = "BadVector" } );
			double x = o["x"] != null ? Coordinate( o["x"], name + ".x", 1 ) : 0;
			double y = o["y"] != null ? Coordinate( o["y"], name + ".y", 1 ) : 0;
			double z = o["z"] != null ? Coordinate( o["z"], name + ".z", 1 ) : 0;
			if( !signed && ( x < 0 || y < 0 || z < 0 ) )
				throw new McpException( -32602, name + " takes no negative part.", new JObject { ["kind"] = "BadVector" } );
			var v = new XYZ( x, y, z );
			if( !zeroAllowed && v.GetLength() < 1e-12 )
				throw new McpException( -32602, name + " must not be zero.", new JObject { ["kind"] = "BadVector" } );
			return v;
		}

		static bool IsGiven( JToken t ) => t != null && t.Type != JTokenType.Null;

		static double Number( JToken t, string name )
		{
			if( t.Type == JTokenType.Integer || t.Type == JTokenType.Float )
				return t.Value<double>();
			if( t.Type == JTokenType.String && double.TryParse( t.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d ) )
				return d;
			throw new McpException( -32602, name + " must be a number (got '" + t + "').", new JObject { ["kind"] = "BadNumber" } );
		}

		/// <summary>A length: a number in the call's unit, or text with its own unit.</summary>
		static double Length( JToken t, string name )
		{
			if( t.Type == JTokenType.Integer || t.Type == JTokenType.Float )
				return McpUnits.ForInput().Length.ToInternal( t.Value<double>() );
			string s = t.Type == JTokenType.String ? t.Value<string>().Trim() : null;
			if( s != null && double.TryParse( s, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare ) )
				return McpUnits.ForInput().Length.ToInternal( bare );
			if( s != null && s.Length > 0 && UnitFormatUtils.TryParse( new Units( McpUnits.ForInput().Length.Metric ? UnitSystem.Metric : UnitSystem.Imperial ), SpecTypeId.Length, s, out double parsed ) )
				return parsed;
			throw new McpException( -32602, name + " must be a length: a number in " + McpUnits.LengthSymbol + ", or text with its unit (got '" + t + "').",
				new JObject { ["kind"] = "BadLength" } );
		}

		static double Coordinate( JToken t, string name, double scale )
		{
			if( scale != 1 )
				return Number( t, name ) * scale;
			return Length( t, name );
		}
	}
}
