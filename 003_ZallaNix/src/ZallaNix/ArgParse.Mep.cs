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
	/// Reading points, lengths, id lists and levels. Coordinates and lengths come in the call's length unit (ft or m,
	/// what the tools report), or as text with their own unit ("10' - 6\"", "300 mm").
	/// </summary>
	internal static partial class ArgParse
	{
		/// <summary>
		/// A point {x, y[, z]} in feet; null when absent and not required. z, when not given, is zFallback or defaultZ;
		/// requireZ refuses a point without one. imperialInches reads an imperial call's numbers as inches; checkRange
		/// refuses a point farther from the origin than Revit draws.
		/// </summary>
		public static XYZ ReadPoint( JToken tok, string name, bool required = false, double defaultZ = 0, bool allowZ = true,
			bool requireZ = false, double? zFallback = null, bool imperialInches = false, bool checkRange = false )
		{
			if( tok == null || tok.Type == JTokenType.Null )
			{
				if( required )
					throw new McpException( -32602, name + " is required: a point {x, y, z} in " + McpUnits.LengthSymbol + ".",
						new JObject { ["kind"] = "MissingArgument", ["argument"] = name } );
				return null;
			}
			if( !( tok is JObject o ) )
				throw new McpException( -32602, name + " must be a point {x, y, z} in " + McpUnits.LengthSymbol + ".",
					new JObject { ["kind"] = "BadPoint" } );
			double scale = imperialInches && !McpUnits.ForInput().Length.Metric ? 1.0 / 12.0 : 0;
			double x = Coordinate( o["x"], name + ".x", true, scale ).Value;
			double y = Coordinate( o["y"], name + ".y", true, scale ).Value;
			double? z = Coordinate( o["z"], name + ".z", requireZ, scale );
			var p = new XYZ( x, y, z ?? zFallback ?? defaultZ );
			if( checkRange && ( Math.Abs( p.X ) > MaxCoordinate || Math.Abs( p.Y ) > MaxCoordinate || Math.Abs( p.Z ) > MaxCoordinate ) )
				throw new McpException( -32602, name + " lies more than " + McpUnits.LenText( MaxCoordinate ) + " from the origin, beyond what Revit draws; check its unit.",
					new JObject { ["kind"] = "PointOutOfRange" } );
			return p;
		}

		/// <summary>Revit keeps the model within 20 miles of its origin.</summary>
		const double MaxCoordinate = 20 * 5280;

		/// <summary>
		/// The length named stem, in feet: stem (a number in the call's unit, or text with its unit), stemFeet or
		/// stemMeters; null when none is given. Giving more than one is refused.
		/// </summary>
		public static double? ReadNamedLength( JObject o, string stem )
		{
			if( o == null )
				return null;
			JToken plain = o[stem], feet = o[stem + "Feet"], meters = o[stem + "Meters"];
			int given = ( Given( plain ) ? 1 : 0 ) + ( Given( feet ) ? 1 : 0 ) + ( Given( meters ) ? 1 : 0 );
			if( given > 1 )
				throw new McpException( -32602, "Pass one of " + stem + ", " + stem + "Feet or " + stem + "Meters, not several.",
					new JObject { ["kind"] = "ConflictingArguments" } );
			if( Given( feet ) )
				return Number( feet, stem + "Feet" );
			if( Given( meters ) )
				return Number( meters, stem + "Meters" ) / 0.3048;
			return given == 0 ? (double?)null : Coordinate( plain, stem, true, 0 );
		}

		/// <summary>An id list: an array of whole numbers (or numeric strings); empty when absent.</summary>
		public static List<long> ReadIdList( JToken tok )
		{
			var ids = new List<long>();
			if( tok == null || tok.Type == JTokenType.Null )
				return ids;
			if( !( tok is JArray arr ) )
				throw new McpException( -32602, "'" + tok + "' is not a list of element ids.", new JObject { ["kind"] = "BadElementIds" } );
			for( int i = 0; i < arr.Count; i++ )
			{
				JToken t = arr[i];
				if( t.Type == JTokenType.Integer )
					ids.Add( t.Value<long>() );
				else if( t.Type == JTokenType.String && long.TryParse( t.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v ) )
					ids.Add( v );
				else
					throw new McpException( -32602, "'" + t + "' is not an element id (a whole number).", new JObject { ["kind"] = "BadElementIds" } );
			}
			return ids;
		}

		/// <summary>args[key]: a list of at least one element id.</summary>
		public static List<long> RequireElementIds( JObject args, string key )
		{
			JToken tok = args?[key];
			List<long> ids = ReadIdList( tok );
			if( ids.Count == 0 )
				throw new McpException( -32602, key + " is required: an array of at least one element id.",
					new JObject { ["kind"] = "MissingElementIds", ["argument"] = key } );
			return ids;
		}

		/// <summary>
		/// The level an element is on: its own level (a run's reference level), else the level at or below its
		/// location; null for an element with neither.
		/// </summary>
		public static Level ResolveLevel( Document doc, Element e )
		{
			if( e == null )
				return null;
			if( e is MEPCurve m && m.ReferenceLevel != null )
				return m.ReferenceLevel;
			if( e.LevelId != null && e.LevelId != ElementId.InvalidElementId && doc.GetElement( e.LevelId ) is Level own )
				return own;
			XYZ at = ( e.Location as LocationPoint )?.Point ?? ( e.Location as LocationCurve )?.Curve?.GetEndPoint( 0 );
			if( at == null )
				return null;
			List<Level> levels = new FilteredElementCollector( doc ).OfClass( typeof( Level ) ).Cast<Level>().OrderBy( l => l.ProjectElevation ).ToList();
			return levels.LastOrDefault( l => l.ProjectElevation <= at.Z + 1e-6 ) ?? levels.FirstOrDefault();
		}

		static bool Given( JToken t ) => t != null && t.Type != JTokenType.Null;

		static double Number( JToken tok, string name )
		{
			if( tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float )
				return tok.Value<double>();
			if( McpUnits.TryParseBareNumber( tok.ToString(), out double v ) )
				return v;
			throw new McpException( -32602, name + " must be a number (got '" + tok + "').", new JObject { ["kind"] = "BadNumber" } );
		}

		// A coordinate or length in feet: a number in the call's unit (or times scale, when given), or text with its unit.
		static double? Coordinate( JToken tok, string name, bool required, double scale )
		{
			if( !Given( tok ) )
			{
				if( required )
					throw new McpException( -32602, name + " is required.", new JObject { ["kind"] = "BadPoint" } );
				return null;
			}
			if( tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float || McpUnits.TryParseBareNumber( tok.ToString(), out _ ) )
			{
				double n = Number( tok, name );
				return scale > 0 ? n * scale : McpUnits.ForInput().Length.ToInternal( n );
			}
			if( McpUnits.TryParseLengthText( tok.ToString(), out double ft ) )
				return ft;
			throw new McpException( -32602, name + ": '" + tok + "' is not a length (a number in " + McpUnits.LengthSymbol + ", or text with its unit).",
				new JObject { ["kind"] = "BadLength" } );
		}
	}
}
