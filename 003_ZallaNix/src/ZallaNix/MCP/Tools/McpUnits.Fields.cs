using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class McpUnits
    {
        /// <summary>
        /// Copies built-in parameters of an element onto a result, each under its key: a number with a unit as a
        /// quantity in the call's units ({value, unit}), a Yes/No as true or false, a reference as its id, text as
        /// text. The parameter is named by its BuiltInParameter name; one the element lacks, or that holds no value,
        /// is left out.
        /// </summary>
        public static void Fields(Element e, JObject o, params (string Key, string Param)[] fields)
        {
            if (e == null || o == null || fields == null) return;
            foreach (var (key, name) in fields)
            {
                if (!Enum.TryParse(name, out BuiltInParameter bip)) continue;
                Parameter p;
                try { p = e.get_Parameter(bip); } catch { continue; }
                if (p == null || !p.HasValue) continue;
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        double v = p.AsDouble();
                        o[key] = Quantity(e.Document, p.Definition.GetDataType(), v) ?? (JToken)Math.Round(v, 6);
                        break;
                    case StorageType.Integer:
                        if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo) o[key] = p.AsInteger() != 0;
                        else o[key] = p.AsInteger();
                        break;
                    case StorageType.ElementId:
                        o[key] = p.AsElementId().Value;
                        break;
                    case StorageType.String:
                        o[key] = p.AsString();
                        break;
                }
            }
        }
    }
}
