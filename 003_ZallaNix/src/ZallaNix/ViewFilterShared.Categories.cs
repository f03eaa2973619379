/*
 * Turns the category texts of a tool request into Revit categories, trying a numeric id first,
 * then a BuiltInCategory name, then a display name, and refusing anything else with an
 * McpException (-32602) whose data names the kind of failure. ReadCategories sends each entry of
 * args.categories through ResolveCategory, so a bad entry is reported by its index, and it keeps
 * each category once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix
{
	internal static partial class ViewFilterShared
	{
		/// <summary>
		/// The category a request names: its BuiltInCategory name (OST_PipeCurves, or PipeCurves), its name (Pipes)
		/// or its id. An unknown name is refused with the closest names.
		/// </summary>
		public static Category ResolveCategory( Document doc, string name, string what )
		{
			string want = ( name ?? "" ).Trim();
			if( want.Length == 0 )
				throw new McpException( -32602, what + " is required: a category (OST_PipeCurves, Pipes, ...).",
					new JObject { ["kind"] = "MissingArgument", ["argument"] = what } );
			Category hit = null;
			if( long.TryParse( want, out long id ) )
				hit = Category.GetCategory( doc, new ElementId( id ) );
			// "OST_PipeCurves", "ost_PipeCurves" and "PipeCurves" all become "OST_PipeCurves"
			// here; Enum.TryParse then ignores case.
			if( hit == null && Enum.TryParse( want.StartsWith( "OST_", StringComparison.OrdinalIgnoreCase ) ? "OST_" + want.Substring( 4 ) : "OST_" + want, true, out BuiltInCategory bic )
				&& bic != BuiltInCategory.INVALID )
				hit = Category.GetCategory( doc, bic );
			if( hit == null )
				foreach( Category c in doc.Settings.Categories )
					if( string.Equals( c.Name, want, StringComparison.OrdinalIgnoreCase ) ) { hit = c; break; }
			if( hit != null )
				return hit;
			// Suggestions are the categories whose name or key contains the text, shown as "key
			// (name)", at most ten of them.
			var near = new List<string>();
			foreach( Category c in doc.Settings.Categories )
			{
				string key = CategoryKey( c );
				if( c.Name.IndexOf( want, StringComparison.OrdinalIgnoreCase ) >= 0 || key.IndexOf( want, StringComparison.OrdinalIgnoreCase ) >= 0 )
					near.Add( key + " (" + c.Name + ")" );
			}
			throw new McpException( -32602, what + ": '" + name + "' is not a category." + ( near.Count > 0 ? " Close: " + string.Join( ", ", near.Take( 10 ) ) + "." : "" ),
				new JObject { ["kind"] = "UnknownCategory", ["category"] = name } );
		}

		/// <summary>args.categories: the categories it names, each resolved; at least one.</summary>
		public static List<Category> ReadCategories( Document doc, JObject args )
		{
			var list = new List<Category>();
			if( !( args?["categories"] is JArray arr ) || arr.Count == 0 )
				throw new McpException( -32602, "categories is required: an array of categories (OST_PipeCurves, Pipes, ...).",
					new JObject { ["kind"] = "MissingArgument", ["argument"] = "categories" } );
			for( int i = 0; i < arr.Count; i++ )
			{
				// A null or blank entry is refused as missing, named by its index, such as
				// categories[2].
				Category c = ResolveCategory( doc, arr[i]?.ToString(), "categories[" + i + "]" );
				// Categories are compared by id, so a name and its BuiltInCategory name give one
				// category, kept in first-seen order.
				if( !list.Any( x => x.Id == c.Id ) )
					list.Add( c );
			}
			return list;
		}
	}
}
