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
	/// The open document a tool call acts on: the `document` argument names it by title or full path
	/// (list_documents lists them); without it, the only open project. `familyDocument` names an open family
	/// for the tools that also read families.
	/// </summary>
	internal static partial class DocumentTarget
	{
		/// <summary>The open documents, the active one first flagged.</summary>
		public static JArray ListDocuments( UIApplication uiapp )
		{
			Document active = uiapp.ActiveUIDocument?.Document;
			var list = new JArray();
			foreach( Document doc in Open( uiapp ) )
			{
				list.Add( new JObject
				{
					["title"] = doc.Title,
					["path"] = doc.PathName ?? "",
					["isFamily"] = doc.IsFamilyDocument,
					["isActive"] = doc.Equals( active ),
					["isWorkshared"] = doc.IsWorkshared,
					["isModified"] = doc.IsModified,
				} );
			}
			return list;
		}

		/// <summary>The project the call names, or the only open project.</summary>
		public static UIDocument Resolve( UIApplication uiapp, JObject args )
		{
			string name = args?.Value<string>( "document" );
			List<Document> projects = Open( uiapp ).Where( d => !d.IsFamilyDocument ).ToList();
			if( !string.IsNullOrWhiteSpace( name ) )
				return Wrap( uiapp, Find( projects, name, "project" ) );
			if( projects.Count == 1 )
				return Wrap( uiapp, projects[0] );
			if( projects.Count == 0 )
				throw new McpException( -32003, "No project is open in Revit. Open one, then call again.",
					new JObject { ["kind"] = "NoProjectOpen" } );
			throw new McpException( -32602, projects.Count + " projects are open; pass `document` with one of: "
				+ string.Join( ", ", projects.Select( d => "'" + d.Title + "'" ) ) + ".",
				new JObject { ["kind"] = "DocumentAmbiguous", ["documents"] = new JArray( projects.Select( d => d.Title ).ToArray() ) } );
		}

		/// <summary>The project or the family document the call names (`document` or `familyDocument`).</summary>
		public static UIDocument ResolveAny( UIApplication uiapp, JObject args )
		{
			string family = args?.Value<string>( "familyDocument" );
			if( string.IsNullOrWhiteSpace( family ) )
				return Resolve( uiapp, args );
			if( !string.IsNullOrWhiteSpace( args.Value<string>( "document" ) ) )
				throw new McpException( -32602, "Pass `document` or `familyDocument`, not both.", new JObject { ["kind"] = "BadArguments" } );
			List<Document> families = Open( uiapp ).Where( d => d.IsFamilyDocument ).ToList();
			return Wrap( uiapp, Find( families, family, "family document" ) );
		}

		/// <summary>The view a call acts in when it names none: the document's active view, else its first
		/// floor plan; null for a document with neither.</summary>
		public static View DefaultView( UIDocument uidoc )
		{
			Document doc = uidoc.Document;
			View active = doc.ActiveView;
			if( active != null && !active.IsTemplate )
				return active;
			return new FilteredElementCollector( doc ).OfClass( typeof( ViewPlan ) ).Cast<ViewPlan>()
				.FirstOrDefault( v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan );
		}

		static IEnumerable<Document> Open( UIApplication uiapp )
		{
			foreach( Document doc in uiapp.Application.Documents )
				if( !doc.IsLinked )
					yield return doc;
		}

		static Document Find( List<Document> docs, string name, string what )
		{
			Document hit = docs.FirstOrDefault( d => string.Equals( d.Title, name, StringComparison.OrdinalIgnoreCase ) )
				?? docs.FirstOrDefault( d => !string.IsNullOrEmpty( d.PathName ) && string.Equals( d.PathName, name, StringComparison.OrdinalIgnoreCase ) )
				?? docs.FirstOrDefault( d => string.Equals( System.IO.Path.GetFileNameWithoutExtension( d.Title ), System.IO.Path.GetFileNameWithoutExtension( name ), StringComparison.OrdinalIgnoreCase ) );
			if( hit != null )
				return hit;
			throw new McpException( -32002, "No open " + what + " is titled or saved as '" + name + "'. Open: "
				+ ( docs.Count == 0 ? "none" : string.Join( ", ", docs.Select( d => "'" + d.Title + "'" ) ) ) + " (list_documents lists them).",
				new JObject { ["kind"] = "DocumentNotFound" } );
		}

		static UIDocument Wrap( UIApplication uiapp, Document doc )
		{
			UIDocument active = uiapp.ActiveUIDocument;
			return active != null && active.Document.Equals( doc ) ? active : new UIDocument( doc );
		}
	}
}
