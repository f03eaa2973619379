using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Helpers for the inline-accessory tools: the kind of a pipe/duct, and the family type a
    /// caller asks for by id.
    /// </summary>
    internal static class MepAccessoryShared
    {
        public static MepCurveKind KindOf(MEPCurve m)
        {
            if (m is Pipe) return PipeShared.Kind;
            if (m is Duct) return DuctShared.Kind;
            return null;
        }

        /// <summary>
        /// symbolId as a FamilySymbol of the given category, or an McpException that says what
        /// it actually is.
        /// </summary>
        public static FamilySymbol RequireSymbol(Document doc, long id, BuiltInCategory category,
                                                 string what)
        {
            FamilySymbol symbol = doc.GetElement(id.MakeElementId()) as FamilySymbol;
            // A built-in category's ElementId value equals its BuiltInCategory value. The null
            // Category check covers elements that have no category.
            if (symbol == null || symbol.Category == null || symbol.Category.Id.GetIdValue() != (long)category)
                throw new McpException(-32002,
                    $"symbolId {id} is not a {what} family type (got {AnnotationShared.Describe(doc, id)}). "
                    + $"list_family_symbols with category {category} lists them.",
                    new JObject { ["kind"] = "WrongCategory" });
            return symbol;
        }
    }
}
