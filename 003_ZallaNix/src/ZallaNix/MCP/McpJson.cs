using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP
{
    /// <summary>
    /// JSON forms shared by the tools.
    /// </summary>
    internal static class McpJson
    {
        /// <summary>Element ids as a JSON array of numbers.</summary>
        public static JArray Ids(IEnumerable<long> ids) => new JArray(ids.Select(i => (object)i).ToArray());

        public static JArray Ids(IEnumerable<ElementId> ids) => Ids(ids.Select(i => i.GetIdValue()));
    }
}
