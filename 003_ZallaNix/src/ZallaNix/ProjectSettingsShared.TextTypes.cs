/*
 * Parses colors, line weights and paper sizes from tool arguments, and builds the report row of a
 * text type. ParseColor tries hex, then an R,G,B triple, then a few names, and otherwise throws
 * InvalidParams with kind BadColor. ColorToInt and ColorText convert between a Color and the
 * stored integer, whose low byte is red. InchesOrMm turns a paper length into feet, and
 * TextTypeRow writes paper lengths back in millimetres or inches according to the document's
 * length units.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
	/// <summary>
	/// Reading and reporting text types: colors, line weights, paper sizes in inches or millimetres.
	/// </summary>
	internal static partial class ProjectSettingsShared
	{
		/// <summary>A color as '#RRGGBB', 'R,G,B' (0-255 each) or a plain color name.</summary>
		public static Color ParseColor( string text, string name )
		{
			string s = ( text ?? "" ).Trim();
			// Exactly "#" plus six hex digits; "#FF8000" gives hex 0xFF8000, so red 255, green
			// 128, blue 0.
			if( s.StartsWith( "#" ) && s.Length == 7 && int.TryParse( s.Substring( 1 ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex ) )
				return new Color( (byte)( hex >> 16 ), (byte)( ( hex >> 8 ) & 0xFF ), (byte)( hex & 0xFF ) );
			string[] parts = s.Split( ',' );
			// Each part must fit a byte, so "256,0,0" or "1,2" fall through to the names and then
			// to the error.
			if( parts.Length == 3 && byte.TryParse( parts[0].Trim(), out byte r ) && byte.TryParse( parts[1].Trim(), out byte g ) && byte.TryParse( parts[2].Trim(), out byte b ) )
				return new Color( r, g, b );
			// Names match case-insensitively after trimming; green is 0,128,0, not 0,255,0.
			switch( s.ToLowerInvariant() )
			{
				case "black": return new Color( 0, 0, 0 );
				case "white": return new Color( 255, 255, 255 );
				case "red": return new Color( 255, 0, 0 );
				case "green": return new Color( 0, 128, 0 );
				case "blue": return new Color( 0, 0, 255 );
				case "gray": case "grey": return new Color( 128, 128, 128 );
			}
			throw new McpException( McpErrorCodes.InvalidParams, name + ": '" + text + "' is not a color; give '#RRGGBB', 'R,G,B' or a name (black, white, red, green, blue, gray).",
				new JObject { ["kind"] = "BadColor" } );
		}

		/// <summary>The integer Revit stores a color as: red + green * 256 + blue * 65536.</summary>
		public static int ColorToInt( Color c ) => c.Red + ( c.Green << 8 ) + ( c.Blue << 16 );

		/// <summary>
		/// Reverses ColorToInt, low byte first: 255 gives "#FF0000" and 65536 gives "#0000FF".
		/// </summary>
		static string ColorText( int v ) => "#" + ( v & 0xFF ).ToString( "X2" ) + ( ( v >> 8 ) & 0xFF ).ToString( "X2" ) + ( ( v >> 16 ) & 0xFF ).ToString( "X2" );

		/// <summary>A line weight: a pen number from 1 to 16.</summary>
		public static int CheckLineWeight( int pen, string name )
		{
			// Both ends are inclusive: 1 and 16 pass, 0 and 17 are refused.
			if( pen < 1 || pen > 16 )
				throw new McpException( McpErrorCodes.InvalidParams, name + " must be a line weight from 1 to 16 (got " + pen + ").",
					new JObject { ["kind"] = "BadLineWeight" } );
			return pen;
		}

		/// <summary>A paper size given as stem + "Inches" or stem + "Mm" (one of them), in feet; null when neither is given.</summary>
		public static double? InchesOrMm( JObject args, string stem )
		{
			// A missing key reads as null; giving both is refused rather than letting one win.
			double? inches = args?.Value<double?>( stem + "Inches" ), mm = args?.Value<double?>( stem + "Mm" );
			if( inches.HasValue && mm.HasValue )
				throw new McpException( McpErrorCodes.InvalidParams, "Pass " + stem + "Inches or " + stem + "Mm, not both.", new JObject { ["kind"] = "ConflictingArguments" } );
			if( inches.HasValue )
				return inches.Value / 12.0;
			if( mm.HasValue )
				return mm.Value / 304.8;
			return null;
		}

		/// <summary>A text type as the project-settings tools report it: its format, sizes on paper, and whether it is the default.</summary>
		public static JObject TextTypeRow( Document doc, TextNoteType t, ElementId defaultId )
		{
			// A missing parameter reads as 0, so the row shows 0, false or "#000000" instead of
			// failing.
			double Dbl( BuiltInParameter b ) => t.get_Parameter( b )?.AsDouble() ?? 0;
			int Int( BuiltInParameter b ) => t.get_Parameter( b )?.AsInteger() ?? 0;
			// A metric project gets only stem + "Mm" keys and any other gets stem + "Inches", the
			// same pair InchesOrMm accepts.
			bool metric = ZallaNix.MCP.Tools.McpUnits.ProfileFor( doc ).Length.Metric;
			void Paper( JObject o, string stem, double ft )
			{
				// A size of 0.01 ft gives 3.048 mm or 0.12 inches.
				if( metric )
					o[stem + "Mm"] = Math.Round( ft * 304.8, 3 );
				else
					o[stem + "Inches"] = Math.Round( ft * 12, 5 );
			}
			var row = new JObject
			{
				["id"] = t.Id.GetIdValue(),
				["name"] = t.Name,
				["font"] = t.get_Parameter( BuiltInParameter.TEXT_FONT )?.AsString(),
			};
			Paper( row, "size", Dbl( BuiltInParameter.TEXT_SIZE ) );
			row["bold"] = Int( BuiltInParameter.TEXT_STYLE_BOLD ) != 0;
			row["italic"] = Int( BuiltInParameter.TEXT_STYLE_ITALIC ) != 0;
			row["underline"] = Int( BuiltInParameter.TEXT_STYLE_UNDERLINE ) != 0;
			row["widthFactor"] = Dbl( BuiltInParameter.TEXT_WIDTH_SCALE );
			row["color"] = ColorText( Int( BuiltInParameter.LINE_COLOR ) );
			row["lineWeight"] = Int( BuiltInParameter.LINE_PEN );
			// Only 1 reads as transparent; any other value, including 0 from a missing parameter,
			// reads as opaque.
			row["background"] = Int( BuiltInParameter.TEXT_BACKGROUND ) == 1 ? "transparent" : "opaque";
			row["showBorder"] = Int( BuiltInParameter.TEXT_BOX_VISIBILITY ) != 0;
			Paper( row, "leaderBorderOffset", Dbl( BuiltInParameter.LEADER_OFFSET_SHEET ) );
			Paper( row, "tabSize", Dbl( BuiltInParameter.TEXT_TAB_SIZE ) );
			// A missing parameter counts as an invalid id and reports "none"; an id that resolves
			// to no element reports null.
			ElementId arrow = t.get_Parameter( BuiltInParameter.LEADER_ARROWHEAD )?.AsElementId() ?? ElementId.InvalidElementId;
			row["leaderArrowhead"] = arrow == ElementId.InvalidElementId ? "none" : doc.GetElement( arrow )?.Name;
			row["isDefault"] = defaultId != null && t.Id == defaultId;
			return row;
		}
	}
}
