using Autodesk.Revit.DB;
using ZallaNix.MCP.Tools;

namespace ZallaNix
{
	/// <summary>
	/// Helpers shared by the tools that read rooms, spaces and their neighbours.
	/// </summary>
	internal static class RoomToolsShared
	{
		/// <summary>An element's name, "" for one that has none (AnnotationShared's reading).</summary>
		public static string SafeName( Element e ) => AnnotationShared.SafeName( e );
	}
}
