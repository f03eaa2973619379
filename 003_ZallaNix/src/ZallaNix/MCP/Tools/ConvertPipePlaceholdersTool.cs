using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// <c>convert_pipe_placeholders</c>: turns pipe placeholders among the given pipes into real pipes.
///
/// <para>A thin veneer over <see cref="PlumbingUtils.ConvertPipePlaceholders"/>, scoped to an
/// explicit pipe id list.</para>
/// </summary>
internal static class ConvertPipePlaceholdersTool
{
    /// <summary>
    /// Each pipe's system type is read from its piping system type parameter. The string names the
    /// tool and op that edit routing preferences.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject args) => MepCurveShared.ConvertPlaceholdersAsync<Pipe>(
        args, PipeShared.Kind,
        "edit_mep_settings op routing_preferences",
        p => p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId(),
        (d, ids) => PlumbingUtils.ConvertPipePlaceholders(d, ids));
}
