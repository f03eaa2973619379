/*
 * Creates a pipe segment or edits an existing one through an MCP tool. The mode follows segmentId:
 * with it, existing sizes and roughness are edited. Without it, a segment is built from a
 * material, a schedule type and initial sizes. The schedule type is taken by id, found by name, or
 * made under that name. Arguments are parsed and cross-checked before dispatch, then the Revit
 * work runs in one write scope that regenerates the document and reports the segment's JSON.
 * CurveTypeSizes gathers the nominal diameters to remove from plain, inch and millimetre arrays.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    // edit_pipe_segment: a newly created segment is used only once a pipe type's routing preferences
    // list it (edit_mep_settings op="routing_preferences", group="segments", action="add").
    internal static class EditPipeSegmentTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? segmentId = args.Value<long?>("segmentId");
            long? materialId = args.Value<long?>("materialId");
            long? scheduleTypeId = args.Value<long?>("scheduleTypeId");
            string scheduleName = args.Value<string>("scheduleName");
            List<MEPSize> add = SegmentShared.ReadSizes(args["addSizes"], "addSizes");
            List<double> remove = CurveTypeSizes.ReadNominals(args, "removeSizes", SpecTypeId.PipeSize);
            // Roughness is read as a length in feet.
            double? roughness = MepCurveShared.ReadLengthFeet(args, "roughness", 1.0, SpecTypeId.PipeSize);

            // Creation fields cannot be combined with segmentId, because they only make sense for
            // a new segment.
            if (segmentId is not null && (materialId is not null || scheduleTypeId is not null || scheduleName is not null))
                throw new McpException(McpErrorCodes.InvalidParams, "materialId / scheduleTypeId / scheduleName make a NEW segment; leave out segmentId for that.");
            // Creating needs materialId, either scheduleTypeId or a non-blank scheduleName, and at
            // least one entry in addSizes.
            if (segmentId is null && (materialId is null || (scheduleTypeId is null && string.IsNullOrWhiteSpace(scheduleName)) || add.Count == 0))
                throw new McpException(McpErrorCodes.InvalidParams, "A new segment needs materialId, scheduleTypeId or scheduleName (made if missing), and addSizes (at least one).");
            // An edit must change at least one of sizes or roughness.
            if (segmentId is not null && add.Count == 0 && remove.Count == 0 && roughness is null)
                throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass addSizes, removeSizes (or removeSizesInches / removeSizesMm) and/or roughness (or roughnessInches / roughnessMm).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit pipe segment", () =>
                {
                    bool created = segmentId is null;
                    PipeSegment segment;
                    if (segmentId is long sid) segment = MepSettingsShared.Require<PipeSegment>(doc, sid, "segmentId", "list_pipe_segments");
                    else
                    {
                        Element material = MepSettingsShared.Require<Material>(doc, materialId!.Value, "materialId", "query_model categories=[\"OST_Materials\"]");
                        // A given scheduleTypeId is checked to be a PipeScheduleType. Otherwise
                        // the trimmed scheduleName is looked up.
                        ElementId scheduleId = scheduleTypeId is long st
                            ? MepSettingsShared.Require<PipeScheduleType>(doc, st, "scheduleTypeId", "list_pipe_segments").Id
                            : PipeScheduleType.GetPipeScheduleId(doc, scheduleName!.Trim());
                        // A new schedule type is created only when the name was used and the
                        // lookup gave nothing valid.
                        if (scheduleTypeId is null && (scheduleId is null || scheduleId == ElementId.InvalidElementId))
                            scheduleId = PipeScheduleType.Create(doc, scheduleName!.Trim()).Id;
                        try
                        {
                            // addSizes become the segment's initial sizes. A Revit
                            // ArgumentException is reported as -32003 with kind NameRejected.
                            segment = PipeSegment.Create(doc, material.Id, scheduleId, add);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException e)
                        {
                            throw new McpException(-32003, "Revit would not create the segment: " + e.Message + ".", new JObject { ["kind"] = "NameRejected" });
                        }
                    }

                    // Captured only for an existing segment, and before any change, so it shows
                    // the prior state.
                    JObject before = created ? null : SegmentShared.SegmentJson(doc, segment, true);
                    var notFound = new JArray();
                    // For a new segment, removeSizes is ignored and addSizes were already applied
                    // at creation.
                    if (!created)
                    {
                        foreach (double nominal in remove)
                        {
                            // Nominals match within 0.0005 ft. An unmatched value is collected
                            // into removeNotFound instead of failing the call.
                            MEPSize size = segment.GetSizes().FirstOrDefault(s => System.Math.Abs(s.NominalDiameter - nominal) < 0.0005);
                            if (size is null) { notFound.Add(MepSettingsShared.Length(nominal, null)); continue; }
                            // Removals run before additions, so a nominal listed in both ends up
                            // present with the added dimensions.
                            segment.RemoveSize(size.NominalDiameter);
                        }
                        foreach (MEPSize size in add)
                        {
                            MEPSize existing = segment.GetSizes().FirstOrDefault(s => System.Math.Abs(s.NominalDiameter - size.NominalDiameter) < 0.0005);
                            // Adding an existing nominal replaces it: the old size is removed
                            // first, then the new one is added.
                            if (existing is not null) segment.RemoveSize(existing.NominalDiameter);
                            segment.AddSize(size);
                        }
                    }
                    if (roughness is not null) segment.Roughness = roughness.Value;
                    // Regenerates before the final JSON so that "after" reflects the edits.
                    doc.Regenerate();

                    var result = new JObject { ["created"] = created };
                    if (before is not null) result["before"] = before;
                    result["after"] = SegmentShared.SegmentJson(doc, segment, true);
                    if (notFound.Count > 0) result["removeNotFound"] = notFound;
                    if (created) result["note"] = "A new segment is used once a pipe type's routing preferences list it: edit_mep_settings op routing_preferences group 'segments', action 'add', partId = this segmentId.";
                    return result;
                });
            });
        }
    }

    internal static class CurveTypeSizes
    {
        /// <summary>
        /// Merges values from name, name+"Inches" and name+"Mm" into one list in feet. Inches
        /// divide by 12 and millimetres by 304.8, so 6 inches and 152.4 mm both give 0.5. Missing
        /// arrays add nothing. Any value of zero or less throws InvalidParams.
        /// </summary>
        public static List<double> ReadNominals(JObject args, string name, ForgeTypeId sizeSpec)
        {
            var sizes = new List<double>();
            // Plain values are parsed through ReadSize with the given size spec.
            if (args[name] is JArray plain) sizes.AddRange(plain.Select(x => MepCurveShared.ReadSize(x, name, sizeSpec)));
            if (args[name + "Inches"] is JArray inches) sizes.AddRange(inches.Select(x => x.Value<double>() / 12d));
            if (args[name + "Mm"] is JArray mm) sizes.AddRange(mm.Select(x => x.Value<double>() / 304.8));
            if (sizes.Any(x => x <= 0d))
                throw new McpException(McpErrorCodes.InvalidParams, name + " values must be positive.");
            return sizes;
        }
    }
}
