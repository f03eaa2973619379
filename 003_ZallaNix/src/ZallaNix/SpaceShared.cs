using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
	/// <summary>
	/// Reading spaces from the tools' arguments.
	/// </summary>
	internal static partial class SpaceShared
	{
		/// <summary>The space with this id; an id that is no space is refused, naming the argument.</summary>
		public static Space RequireSpace( Document doc, long id, string role )
		{
			if( doc.GetElement( id.MakeElementId() ) is Space space )
				return space;
			throw new McpException( -32002, role + ": " + id + " is not a space (" + ZallaNix.MCP.Tools.AnnotationShared.Describe( doc, id ) + ").",
				new JObject { ["kind"] = doc.GetElement( id.MakeElementId() ) == null ? "NotFound" : "NotASpace" } );
		}
	}
}
