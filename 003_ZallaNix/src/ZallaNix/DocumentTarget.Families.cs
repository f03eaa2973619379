using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix
{
	/// <summary>
	/// The family document a call acts on, the view a family draws in, making a view Revit's active one,
	/// and the project a product dialog needs.
	/// </summary>
	internal static partial class DocumentTarget
	{
		/// <summary>How a request to show a view went: shown now, asked of Revit (it switches once the call
		/// returns), or refused.</summary>
		public enum ActivationResult
		{
			Applied,
			Requested,
			Failed,
		}

		/// <summary>The open family document the argument names (its title, its owner-family name or its full
		/// path), or the only open family document.</summary>
		public static Document ResolveFamilyDocument( UIApplication uiapp, JObject args, string argName )
		{
			string name = args?.Value<string>( argName );
			List<Document> families = Open( uiapp ).Where( d => d.IsFamilyDocument ).ToList();
			if( !string.IsNullOrWhiteSpace( name ) )
				return families.FirstOrDefault( d => string.Equals( d.OwnerFamily?.Name, name, StringComparison.OrdinalIgnoreCase ) )
					?? Find( families, name, "family document" );
			if( families.Count == 1 )
				return families[0];
			if( families.Count == 0 )
				throw new McpException( -32003, "No family document is open in Revit. Open one (manage_families op open_from_project or open_from_disk), then call again.",
					new JObject { ["kind"] = "NoFamilyOpen" } );
			throw new McpException( -32602, families.Count + " family documents are open; pass `" + argName + "` with one of: "
				+ string.Join( ", ", families.Select( d => "'" + d.Title + "'" ) ) + ".",
				new JObject { ["kind"] = "DocumentAmbiguous", ["documents"] = new JArray( families.Select( d => d.Title ).ToArray() ) } );
		}

		/// <summary>The view a family draws in: its active view, else its first floor plan, else its first
		/// view that is not a template; null for a family with none.</summary>
		public static View FamilyDrawingView( Document doc )
		{
			View active = doc.ActiveView;
			if( active != null && !active.IsTemplate )
				return active;
			List<View> views = new FilteredElementCollector( doc ).OfClass( typeof( View ) ).Cast<View>().Where( v => !v.IsTemplate ).ToList();
			return views.FirstOrDefault( v => v.ViewType == ViewType.FloorPlan ) ?? views.FirstOrDefault();
		}

		/// <summary>Shows the view in Revit: at once when its document is the active one, otherwise asked of
		/// Revit, which switches documents once this call returns. `reason` says why it failed or what is
		/// pending.</summary>
		public static ActivationResult ActivateView( UIApplication uiapp, Document doc, View view, out string reason )
		{
			reason = null;
			if( view == null )
			{
				reason = "'" + doc.Title + "' has no view to open";
				return ActivationResult.Failed;
			}
			try
			{
				UIDocument active = uiapp.ActiveUIDocument;
				if( active != null && active.Document.Equals( doc ) )
				{
					active.ActiveView = view;
					return ActivationResult.Applied;
				}
				new UIDocument( doc ).RequestViewChange( view );
				reason = "Revit switches to '" + doc.Title + "' once this call returns.";
				return ActivationResult.Requested;
			}
			catch( Exception ex )
			{
				reason = ex.Message;
				return ActivationResult.Failed;
			}
		}

		/// <summary>Refuses a document that is not a project: the product's dialogs open on a project.</summary>
		public static void RequireDmProject( Document doc )
		{
			if( doc.IsFamilyDocument )
				throw new McpException( -32003, "'" + doc.Title + "' is a family document; this needs a project open in " + McpServerHost.Product + ".",
					new JObject { ["kind"] = "NotAProject" } );
		}
	}
}
