/*
 * Converts named duct placeholders to real ducts by passing the request to the shared MEP-curve
 * placeholder conversion, with the duct kind, the edit_mep_settings text, a system-type reader and
 * Revit's conversion call.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// convert_duct_placeholders_to_real — replace exactly the named duct placeholders with
    /// real ducts.
    /// </summary>
    static class ConvertDuctPlaceholdersTool
    {
        /// <summary>
        /// A duct without the system-type parameter yields null here instead of throwing.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args) =>
            MepCurveShared.ConvertPlaceholdersAsync<Duct>(
                args, DuctShared.Kind,
                "edit_mep_settings op routing_preferences",
                d => d.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)?.AsElementId(),
                MechanicalUtils.ConvertDuctPlaceholders);
    }
}
