/*
 * Changes the type, system type, size and middle elevation of existing ducts in one write.
 * Arguments are checked before dispatch, so a request that sets nothing is refused without
 * reaching Revit. On the Revit side the ducts are resolved and deduplicated, and every requested
 * size is checked against its target type before the write opens. Inside the write, each duct is
 * first retyped and given its system, then all are resized together through the fitting-preserving
 * path, then each is moved to its offset. A before/after JSON pair is kept for each duct, and
 * other systems retyped by a system change are reported separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// set_ducts — re-type / resize / re-level existing ducts. A resize goes through
    /// <see cref="MepCurveShared.ResizeKeepingFittings"/>, so the fittings at joined ends are kept.
    /// </summary>
    static class SetDuctsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var ids = ArgParse.RequireElementIds(args, "ductIds");
            var size    = DuctShared.ReadSize(args);          // no size keys → plain re-type / re-level
            double? offset     = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            long? fromLevelId  = args.Value<long?>("offsetLevelId");
            // Without an offset, the elevation step never runs, so a level given alone would be
            // resolved and then ignored.
            if (fromLevelId != null && offset == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "offsetLevelId is the level offsetFromLevel is measured from; pass offsetFromLevel too.");
            long? ductTypeId   = args.Value<long?>("ductTypeId");
            long? systemTypeId = args.Value<long?>("systemTypeId");
            // Passed to SetResult, where it selects the response form.
            bool compact       = FieldEngine.ParseCompactResponse(args.Value<string>("response"));

            // A size counts only when at least one size key is present. An offsetLevelId without
            // an offset was already refused above.
            if (!size.Any && offset == null && ductTypeId == null && systemTypeId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to set: pass at least one of a size (diameter, or width/height), " +
                    "offsetFromLevel (or offsetFromLevelFeet/Meters), ductTypeId, systemTypeId.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc  = DocumentTarget.Resolve(uiapp, args).Document;
                var kind = DuctShared.Kind;

                // Distinct collapses an id listed twice, so each duct is edited once and gets a
                // single row.
                var ducts = ids.Distinct().Select(id =>
                    MepCurveShared.RequireCurve<Duct>(doc, id, "ductIds entry", kind)).ToList();

                // A null type means each duct keeps its own type, and the size check below falls
                // back to d.DuctType.
                DuctType newType = ductTypeId != null ? DuctShared.ResolveDuctType(doc, ductTypeId) : null;
                MechanicalSystemType newSystem = systemTypeId != null
                    ? DuctShared.ResolveSystemType(doc, systemTypeId.Value) : null;
                Level fromLevel = fromLevelId != null
                    ? MepCurveShared.ResolveLevel(doc, fromLevelId, null, 0) : null;

                // Refuse an impossible size BEFORE any element is touched.
                foreach (var d in ducts) DuctShared.CheckSizeFits(newType ?? d.DuctType, size);

                return McpWriteScope.Write(uiapp, doc, "Set ducts", () =>
                {
                    // Taken inside the write but before any change, keyed by element id, so each
                    // row can pair this with the final state.
                    var before = ducts.ToDictionary(d => d.Id, d => DuctShared.DuctJson(d));
                    // Applying a system type may retype connected systems too (SystemTypeReach).
                    // Snapshot first, only when it matters.
                    var reachBefore = newSystem != null ? SystemTypeReach.Snapshot(ducts) : null;

                    // The type is applied before resizing, matching the fit check above, which
                    // tested the size against newType ?? d.DuctType.
                    foreach (var d in ducts)
                    {
                        if (newType != null && d.GetTypeId() != newType.Id) d.ChangeTypeId(newType.Id);
                        if (newSystem != null)
                            MepCurveShared.SetOrFail(d, kind,
                                BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
                                "the system type", p => p.Set(newSystem.Id));
                    }

                    // Size via the reconnection-aware path. A pure re-type / re-level keeps its
                    // topology and its size, so the fittings stay exactly as they are.
                    var fittings = size.Any
                        ? MepCurveShared.ResizeKeepingFittings(
                            doc, kind, ducts.Cast<MEPCurve>().ToList(),
                            d => DuctShared.ApplySize((Duct)d, size))
                        : new JArray();
                    // Brings the resized geometry up to date before any elevation is set.
                    doc.Regenerate();

                    var rows = new List<MepCurveShared.SetRow>();
                    foreach (var d in ducts)
                    {
                        if (offset != null) MepCurveShared.SetMiddleElevation(doc, d, kind, offset.Value, fromLevel);
                        // Regenerated per duct so the After JSON read next reflects this duct's
                        // new elevation.
                        doc.Regenerate();
                        rows.Add(new MepCurveShared.SetRow { Id = d.Id.GetIdValue(), Before = before[d.Id], After = DuctShared.DuctJson(d) });
                    }

                    // Only size, type and system fields are listed. An offset change shows only in
                    // the before/after rows.
                    var changed = new List<MepCurveShared.SetField>();
                    if (size.Diameter != null) changed.Add(new MepCurveShared.SetField("diameter", null));
                    if (size.Width != null) changed.Add(new MepCurveShared.SetField("width", null));
                    if (size.Height != null) changed.Add(new MepCurveShared.SetField("height", null));
                    if (newType != null) changed.Add(new MepCurveShared.SetField("ductTypeId", null));
                    if (newSystem != null) changed.Add(new MepCurveShared.SetField("systemTypeId", null));

                    var result = MepCurveShared.SetResult(kind, ducts.Count, rows, fittings, compact, changed);
                    // alsoRetyped appears only when a system type was set and Report returns an
                    // object.
                    if (reachBefore != null && SystemTypeReach.Report(doc, reachBefore) is JObject reached)
                        result["alsoRetyped"] = reached;
                    return result;
                });
            });
        }
    }
}
