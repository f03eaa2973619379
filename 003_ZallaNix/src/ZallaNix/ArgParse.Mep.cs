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
	/// Reading levels.
	/// </summary>
	internal static partial class ArgParse
	{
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
	}
}
