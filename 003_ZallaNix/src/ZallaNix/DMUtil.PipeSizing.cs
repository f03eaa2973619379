using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ZallaNix.MCP;

namespace ZallaNix
{
	/// <summary>
	/// The helpers pipe sizing and the connector loads call: borrowing elements in a workshared model, the shared
	/// parameter file, and a family opened and loaded back without Revit's warnings.
	/// </summary>
	public static partial class DMUtil
	{
		/// <summary>Checks the elements out to this user; the open WorkeshareCaches scope remembers which were taken.</summary>
		public static void CheckoutElements( Document doc, ICollection<ElementId> ids )
		{
			if( doc == null || ids == null || ids.Count == 0 )
				return;
			ICollection<ElementId> taken = WorksharingUtils.CheckoutElements( doc, ids );
			Dictionary<long, bool> cache = WorkeshareCaches.CheckedOut;
			if( cache == null )
				return;
			HashSet<ElementId> got = new HashSet<ElementId>( taken );
			foreach( ElementId id in ids )
				cache[ id.Value ] = got.Contains( id );
		}

		/// <summary>An element this user just made is theirs to change: the open WorkeshareCaches scope says so.</summary>
		public static void MarkEditable( Element element )
		{
			Dictionary<long, bool> cache = WorkeshareCaches.CheckedOut;
			if( element != null && cache != null )
				cache[ element.Id.Value ] = true;
		}

		/// <summary>The application's shared parameter file; null, with the reason traced, when Revit can't open it.</summary>
		public static DefinitionFile OpenSharedParameterFile( Application app, string sCommand )
		{
			try
			{
				return app.OpenSharedParameterFile();
			}
			catch( Exception ex )
			{
				DMCommand.LogHandledException( sCommand, ex );
				return null;
			}
		}

		/// <summary>The family picked through an element: the element itself when it is a family instance.</summary>
		public static FamilyInstance GetFamilyInstanceFromElement( Element element )
		{
			return element as FamilyInstance;
		}

		/// <summary>Opens a loaded family as a family document, Revit's warnings dismissed.</summary>
		public static Document EditFamilyWithoutWarnings( Document projectDoc, Family family )
		{
			using( new SuppressRevitWarnings( projectDoc.Application ) )
				return projectDoc.EditFamily( family );
		}

		/// <summary>Loads a family document into a project, Revit's warnings dismissed.</summary>
		public static Family LoadFamilyWithoutWarnings( Document familyDoc, Document projectDoc, IFamilyLoadOptions options )
		{
			using( new SuppressRevitWarnings( projectDoc.Application ) )
				return familyDoc.LoadFamily( projectDoc, options );
		}
	}
}
