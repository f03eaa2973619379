using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// rotate_elements — turn placed elements about a line by an angle given in
    /// degrees or radians.
    ///
    /// Pivot modes, decided by whether axisPoint is passed:
    ///   - explicit axisPoint: every element spins about the line through the
    ///     given point in the given direction. Face-hosted elements among them
    ///     are named in a warning, because Revit keeps them hosted to the face
    ///     they started on while their geometry moves.
    ///   - self (axisPoint omitted — the default): each element turns about its
    ///     own pivot. Elements that have none are skipped and listed. The
    ///     rotation applied is echoed back per element.
    /// axisDirection defaults to the world Z axis, which for an electrical plan
    /// means a plan-view rotation. A zero length axisDirection is rejected.
    ///
    /// In self mode a face-hosted element is rotated about its host face normal
    /// unless axisDirection is passed; an explicit axisDirection that is not
    /// parallel to that normal is reported in a warning. An element whose
    /// facing and hand did not change (a door or window in its host wall) is
    /// reported as not rotated.
    /// </summary>
    internal static class RotateElementsTool
    {
        /// <summary>
        /// Validation runs before dispatch, so malformed input is refused without waiting on
        /// Revit's main thread or opening a transaction.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Duplicate ids collapse here, so an element listed twice is rotated once, and
            // requestedCount reports the distinct count.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();

            // The sweep parameter is an ANGLE, so it takes an angle unit; a bare
            // `angle` is refused.
            ArgParse.RejectUnitlessAngle(args, "angle", "angleDegrees", "angleRadians");
            double angle = ArgParse.ReadAngleRadians(args, "angleDegrees", "angleRadians", required: true)!.Value;
            var axisPointJson = args["axisPoint"] as JObject;
            XYZ? axisPoint = ArgParse.ReadPoint(axisPointJson, "axisPoint", required: false);
            // Only the presence of axisPoint picks the pivot mode. Passing axisDirection alone
            // still leaves every element turning about its own pivot.
            bool selfPivot = axisPoint == null;
            var axisDirJson = args["axisDirection"] as JObject;
            var axisDir = ArgParse.ReadVector(axisDirJson, "axisDirection", required: false) ?? XYZ.BasisZ;
            // The zero-length check has to come before Normalize, because a zero vector has no
            // direction to normalize to. Anything shorter than 1e-9 counts as zero.
            if (axisDir.GetLength() < 1e-9)
                throw new McpException(McpErrorCodes.InvalidParams, "axisDirection must be a non-zero vector.");
            axisDir = axisDir.Normalize();
            // This is judged on the JSON being present, not on the resolved vector. An explicit
            // (0,0,1) therefore still counts as explicit and turns off the host-normal
            // substitution below.
            bool axisDirExplicit = axisDirJson != null;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uiDoc.Document;

                // Ids that don't resolve are reported in notFoundElementIds rather than failing
                // the call. The call throws only when none resolve.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var foundIds, out var notFound);
                if (foundIds.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to rotate.",
                        new JObject { ["kind"] = "NoElements" });

                var elements = new JArray();
                var warnings = new List<string>();
                var skipped = new List<long>();
                var axesUsed = new List<XYZ>();
                // Counts only face-hosted elements whose host normal differed from the requested
                // axis; it is reported as hostAxisSubstitutedCount only when it is non-zero.
                int hostAxisSubstituted = 0;

                // Capture the family-type parameters BEFORE this call writes
                // anything, so that any change to them can be reported afterwards.
                var familyParamsBefore = TransformHelpers.FamilyParameterSnapshot(doc);

                // The scope is declared outside the using so it is still in reach after the block
                // closes, for AttachWarnings on the finished result.
                McpWriteScope rescue;
                using (rescue = new McpWriteScope(uiapp, 1))
                using (var tg = new TransactionGroup(doc, "Rotate elements"))
                {
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Rotate elements"))
                        {
                            t.Start();

                            if (selfPivot)
                            {
                                // Regenerate once so the pivots and host bindings read below
                                // reflect the current model.
                                doc.Regenerate();
                                // Self-pivot path: pivot each element about its own location.
                                foreach (var id in foundIds)
                                {
                                    var e = doc.GetElement(id);
                                    // An element with no pivot is skipped and not rotated; its id
                                    // is listed in skippedElementIds and in one summary warning
                                    // after the group closes.
                                    var pivot = TransformHelpers.PivotOf(e);
                                    if (pivot == null)
                                    {
                                        skipped.Add(id.GetIdValue());
                                        continue;
                                    }
                                    bool curveDriven = TransformHelpers.IsCurveDriven(e);
                                    var hostInfo = TransformHelpers.HostBindingOf(e);
                                    var perElementAxis = axisDir;
                                    // The host normal replaces the axis only when the caller left
                                    // axisDirection to its default. An explicit axis is always
                                    // honoured, and is at most warned about in the branch below.
                                    if (hostInfo.Constrains && !axisDirExplicit)
                                    {
                                        // Rotating about the world axis leaves a face-hosted
                                        // element floating off its surface whenever the face is
                                        // not level. Spin it about its host face normal instead.
                                        perElementAxis = hostInfo.FaceNormal;
                                        // When the host normal matches the requested axis (a level
                                        // face under the default Z), nothing is substituted or
                                        // warned.
                                        if (!perElementAxis.IsAlmostEqualTo(axisDir))
                                        {
                                            hostAxisSubstituted++;
                                            warnings.Add($"Element {id.GetIdValue()} is face-hosted, so it was rotated about its HOST FACE NORMAL " +
                                                $"({McpGeom.Vec(perElementAxis.X)}, {McpGeom.Vec(perElementAxis.Y)}, {McpGeom.Vec(perElementAxis.Z)}) " +
                                                "rather than the default vertical axis — a plan rotation would have turned it out of the face it is mounted on. " +
                                                "The axis used is echoed in appliedRotation.axisDirection; positive angles are counter-clockwise looking down that axis. " +
                                                "Pass axisDirection explicitly to override this.");
                                        }
                                    }
                                    else if (hostInfo.Constrains
                                            && Math.Abs(Math.Abs(perElementAxis.DotProduct(hostInfo.FaceNormal)) - 1.0) > 1e-6)
                                    {
                                        // |dot| is 1 for both parallel and antiparallel axes, so
                                        // an axis pointing opposite the face normal does not warn.
                                        // The tolerance on the difference from 1 is 1e-6.
                                        warnings.Add($"Element {id.GetIdValue()} is face-hosted but the axisDirection given is not parallel to its " +
                                            "host face normal, so the rotation turns it OUT of the face it is mounted on. Revit does not reject this — " +
                                            "verify the device in Revit, or omit axisDirection to rotate it about its own host face normal.");
                                    }
                                    // Only elements that are actually rotated add an axis; skipped
                                    // ones don't. The axisVaries check at the end therefore looks
                                    // only at rotated elements.
                                    axesUsed.Add(perElementAxis);

                                    // Pose before the change, compared with the pose after it to
                                    // tell whether Revit actually turned the element.
                                    var pose = FlipElementsTool.Pose(e);

                                    // The host-constrained flag and the shared warnings list are
                                    // handed on, so the per-element rotation can add its own
                                    // warnings.
                                    var applied = TransformHelpers.RotateInPlace(doc, e, pivot, perElementAxis, angle, hostInfo.Constrains, warnings);
                                    bool revitRefused = false;
                                    // The refusal check runs only for a non-zero angle. With a
                                    // zero angle the pose never changes, and the element would be
                                    // misreported as refused. A null pose skips the check as well.
                                    if (Math.Abs(angle) > 1e-6 && pose != null)
                                    {
                                        // Regenerate before the second pose read, so the
                                        // comparison sees the model after the rotation.
                                        doc.Regenerate();
                                        var after = FlipElementsTool.Pose(doc.GetElement(id));
                                        // Both parts of the pose must be unchanged for the element
                                        // to count as refused; a change in either one means it
                                        // turned.
                                        revitRefused = after != null && after.Item1.IsAlmostEqualTo(pose.Item1) && after.Item2.IsAlmostEqualTo(pose.Item2);
                                        if (revitRefused)
                                            warnings.Add($"Element {id.GetIdValue()} did NOT turn: Revit ignored the rotation (a door or window keeps the orientation of the wall that hosts it). " +
                                                "To face it the other way, or swap its hinge side, use transform_elements op flip (facing / hand).");
                                    }
                                    // This warning is added whether or not the turn was verified,
                                    // because a re-trim at the joins can move the endpoints beyond
                                    // the rotation itself.
                                    if (curveDriven)
                                        warnings.Add($"Element {id.GetIdValue()} is curve-driven (a wall/pipe/line): it was rotated about its curve " +
                                            "midpoint, but Revit re-trims such elements at their joins, so its endpoints may shift further than the rotation alone. The result is NOT verified — check it in Revit.");
                                    var obj = new JObject { ["elementId"] = id.GetIdValue() };
                                    obj["hostConstrained"] = hostInfo.Constrains;
                                    if (hostInfo.Constrains) obj.Merge(TransformHelpers.HostJson(hostInfo));
                                    // The element is fetched again so the described location is
                                    // the one after rotation and regeneration.
                                    obj.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                                    obj["appliedRotation"] = applied;
                                    // rotated is written only as false. When it is absent,
                                    // rotatedCount counts the element as rotated.
                                    if (revitRefused)
                                    {
                                        obj["rotated"] = false;
                                        // applied can be null, so verified is stamped only when
                                        // there is a rotation record to stamp.
                                        if (applied != null) applied["verified"] = false;
                                    }
                                    elements.Add(obj);
                                }
                            }
                            else
                            {
                                // Face-hosted devices swung about a caller-chosen axis stay hosted to
                                // the face they started on while their geometry moves. That is allowed,
                                // but it must not be silent.
                                var faceHosted = foundIds.Where(fid => TransformHelpers.HostBindingOf(doc.GetElement(fid)).Constrains)
                                    .Select(fid => fid.GetIdValue())
                                    .ToList();
                                // At most 10 ids are listed in the warning, followed by ", ..."
                                // when there are more; the count gives the full number.
                                if (faceHosted.Count > 0)
                                    warnings.Add($"{faceHosted.Count} of these elements are FACE-HOSTED ({string.Join(", ", faceHosted.Take(10))}" +
                                        (faceHosted.Count > 10 ? ", ..." : "") + "). Rotating about an explicit axisPoint swings them around that axis, and Revit " +
                                        "keeps them hosted to the face they started on while their geometry moves — verify them in Revit. Omit axisPoint to " +
                                        "spin each device in place about its own host face normal instead.");

                                // A zero angle skips the API call, but the elements are still
                                // regenerated and reported with their current locations.
                                if (Math.Abs(angle) > 1e-9)
                                {
                                    // axisPoint is non-null on this branch, because selfPivot is
                                    // false exactly when it was given.
                                    var axis = Line.CreateUnbound(axisPoint!, axisDir);
                                    // One call turns all the found elements together about the
                                    // same unbound line.
                                    ElementTransformUtils.RotateElements(doc, foundIds, axis, angle);
                                }

                                // Regenerate so the locations read back reflect the rotation.
                                doc.Regenerate();
                                foreach (var id in foundIds)
                                {
                                    var obj = new JObject { ["elementId"] = id.GetIdValue() };
                                    obj.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                                    obj["appliedRotation"] = TransformHelpers.AngleJson(angle, axisPoint!, axisDir);
                                    // Every element gets the same axis here, so axisVaries is
                                    // always false in axisPoint mode.
                                    axesUsed.Add(axisDir);
                                    elements.Add(obj);
                                }
                            }
                            rescue.Commit(t, "Rotate elements");
                        }
                        // Assimilate folds the inner transaction into a single undo entry named by
                        // the group.
                        tg.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A failure inside RollBack is swallowed, so the original McpException is
                        // the one the caller sees.
                        try { tg.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { tg.RollBack(); } catch { }
                        // Any non-MCP exception becomes a -32000 error of kind RevitApiFailed,
                        // after the whole group has been rolled back.
                        throw new McpException(-32000,
                            $"Rotate failed; no elements were rotated (rolled back). Attempted {foundIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                if (skipped.Count > 0)
                    warnings.Add($"{skipped.Count} element(s) have no location or bounding box to rotate about and were skipped " +
                        $"({string.Join(", ", skipped)}). Pass an explicit axisPoint to rotate them about a known axis.");

                // Face-hosted elements may each have been rotated about their own host
                // face normal, so when the axes used differ there is no single truthful
                // value to report and axisDirection is null.
                var firstAxis = axesUsed.Count > 0 ? axesUsed[0] : axisDir;
                // When every element was skipped, axesUsed is empty, firstAxis falls back to the
                // requested axis and axisVaries is false.
                bool axisVaries = axesUsed.Any(a => !a.IsAlmostEqualTo(firstAxis));
                // rotatedCount treats an entry as rotated unless its rotated field is an explicit
                // boolean false.
                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["rotatedCount"] = elements.Count(el => el["rotated"] == null || el["rotated"].Type != JTokenType.Boolean || (bool)el["rotated"]),
                    ["angleRadians"] = angle,
                    ["angleDegrees"] = ArgParse.Degrees(angle),
                    ["pivotMode"] = selfPivot ? "self" : "axisPoint",
                    ["axisPoint"] = selfPivot ? (JToken)JValue.CreateNull() : TransformHelpers.Pt(axisPoint!),
                    ["requestedAxisDirection"] = McpGeom.Direction(axisDir),
                    ["axisDirection"] = axisVaries
                        ? (JToken)JValue.CreateNull()
                        : McpGeom.Direction(firstAxis),
                    ["elements"] = elements,
                    ["skippedElementIds"] = TransformHelpers.ToArray(skipped),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                };
                if (hostAxisSubstituted > 0) result["hostAxisSubstitutedCount"] = hostAxisSubstituted;
                if (axisVaries)
                {
                    result["axisDirectionVaries"] = true;
                    result["axisDirectionNote"] = "These elements were not all rotated about the same axis " +
                        "(face-hosted devices are rotated about their own host face normal), so there is no single " +
                        "axisDirection to report and it is null rather than a value that would be wrong for some of them. " +
                        "Read each element's appliedRotation.axisDirection; requestedAxisDirection is what was asked for.";
                }
                if (warnings.Count > 0) result["warnings"] = new JArray(warnings.Select(w => (JToken)w));
                // The family parameters are compared after the group has closed, so only changes
                // that survived assimilation are reported.
                TransformHelpers.AttachFamilyParameterChanges(result, familyParamsBefore, doc);
                rescue.AttachWarnings(result);
                return (JToken)result;
            });
        }
    }
}
