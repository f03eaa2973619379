/*
 * Applies Revit's flip controls to a set of elements as one undoable group and reports what
 * changed. ExecuteAsync checks the arguments first. It then runs on the Revit dispatcher and flips
 * each found wall or family instance inside a single transaction, building a result row or a
 * refusal for each one. After one regeneration it reads each row's element back to record its new
 * orientation, commits, and keeps the group only when some row was produced. Pose is shared with
 * the rotate tool, which compares a pose taken before a change with one taken after it.
 */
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
    /// flip_elements — the Revit flip controls, as an op of their own.
    ///
    /// A face-hosted light switch facing the wrong way or with its hinge on the
    /// wrong side is a Revit FAMILY CONTROL, not a transform: flipping is how it
    /// is set. FamilyInstance.CanFlipFacing / CanFlipHand / CanFlipWorkPlane say
    /// what a given family supports, and IsWorkPlaneFlipped is toggled for a
    /// work-plane flip. Walls flip too (Wall.Flip). Nothing else does.
    /// </summary>
    internal static class FlipElementsTool
    {
        // (FacingOrientation, HandOrientation) for a family instance, (Orientation,
        // Z) for a wall — enough to tell afterwards whether an element actually
        // turned. Null for anything else, or when the element cannot be read.
        internal static Tuple<XYZ, XYZ>? Pose(Autodesk.Revit.DB.Element e)
        {
            // Any exception while reading orientations is swallowed, so the caller gets null and
            // treats the element as unreadable rather than failing the whole request.
            try
            {
                if (e is FamilyInstance fi) return Tuple.Create(fi.FacingOrientation, fi.HandOrientation);
                // The second item never changes for a wall, so a before/after comparison of a wall
                // turns only on its Orientation.
                if (e is Wall w) return Tuple.Create(w.Orientation, XYZ.BasisZ);
            }
            catch { }
            return null;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Duplicates are removed because flipping the same element twice in one call would
            // undo the first flip.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();

            string? flip = args.Value<string>("flip");
            var faceToward = ArgParse.ReadPoint(args["faceToward"] as JObject, "faceToward", false, 0d, true);
            // At least one of the two instructions is required; an empty request fails here,
            // before any Revit work is queued.
            if (flip == null && faceToward == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass flip ('facing', 'hand', 'both' or 'workPlane') or faceToward (a point the element should face).",
                    new JObject { ["kind"] = "NothingToFlip" });
            // faceToward decides the facing flip for each element, so 'hand' is the only flip it
            // may be paired with. 'facing', 'both' and 'workPlane' are all refused in combination.
            if (flip != null && faceToward != null && flip != "hand")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "faceToward decides the facing itself; combine it only with flip:'hand' (or leave flip out).",
                    new JObject { ["kind"] = "ConflictingArguments" });
            // This runs after the conflict check, so an unknown value passed together with
            // faceToward is reported as ConflictingArguments, not InvalidFlip. The comparison is
            // case-sensitive.
            if (flip != null && flip != "facing" && flip != "hand" && flip != "both" && flip != "workPlane")
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"flip '{flip}' is not one of facing, hand, both, workPlane.",
                    new JObject { ["kind"] = "InvalidFlip" });

            // When only faceToward is given, all three flags are false and the facing decision is
            // made per element below; 'both' sets facing and hand together.
            bool wantFacing = flip == "facing" || flip == "both";
            bool wantHand = flip == "hand" || flip == "both";
            bool wantWorkPlane = flip == "workPlane";

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                // Ids that do not resolve are reported in notFoundElementIds. The request fails
                // only when none resolve.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var foundIds, out var notFound);
                if (foundIds.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to flip.",
                        new JObject { ["kind"] = "NoElements" });

                var elements = new JArray();
                var refused = new JArray();

                // Declared outside the using so it stays in scope for AttachWarnings after the
                // block closes.
                McpWriteScope rescue;
                using (rescue = new McpWriteScope(uiapp, 1))
                using (var tg = new TransactionGroup(doc, "Flip elements"))
                {
                    // The group wraps the transaction so the whole flip can either be rolled back
                    // or merged into a single undo entry.
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Flip elements"))
                        {
                            t.Start();

                            foreach (var id in foundIds)
                            {
                                var e = doc.GetElement(id);
                                var did = new List<string>();
                                string? skip = null;

                                // A wall supports only its orientation flip. Asking for hand or
                                // workPlane refuses the wall outright, even when a facing flip was
                                // also requested.
                                if (e is Wall wall)
                                {
                                    bool f = wantFacing || (faceToward != null && NeedsFacingFlip(wall.Orientation, WallPoint(wall), faceToward));
                                    if (wantHand || wantWorkPlane)
                                        skip = "a wall has only one flip (its orientation): use flip:'facing' or faceToward";
                                    else if (f) { wall.Flip(); did.Add("facing"); }
                                }
                                else if (e is FamilyInstance fi)
                                {
                                    // Because faceToward can only be combined with 'hand',
                                    // wantFacing is false whenever faceToward is set. The point
                                    // test therefore decides alone.
                                    bool f = wantFacing;
                                    if (faceToward != null)
                                    {
                                        // Falls back to the element's pivot when it has no
                                        // location point. With no point at all, f stays false and
                                        // no facing flip happens.
                                        XYZ? at = ((e.Location as LocationPoint)?.Point) ?? TransformHelpers.PivotOf(fi);
                                        f = at != null && NeedsFacingFlip(fi.FacingOrientation, at, faceToward);
                                    }
                                    if (f)
                                    {
                                        // The checks run in the order facing, hand, work plane,
                                        // and the first unsupported control stops the later ones
                                        // for this element.
                                        if (fi.CanFlipFacing) { fi.flipFacing(); did.Add("facing"); }
                                        else skip = "the family has no facing flip control (Revit's CanFlipFacing is false)";
                                    }
                                    if (skip == null && wantHand)
                                    {
                                        if (fi.CanFlipHand) { fi.flipHand(); did.Add("hand"); }
                                        else skip = "the family has no hand flip control (Revit's CanFlipHand is false)";
                                    }
                                    if (skip == null && wantWorkPlane)
                                    {
                                        if (fi.CanFlipWorkPlane) { fi.IsWorkPlaneFlipped = !fi.IsWorkPlaneFlipped; did.Add("workPlane"); }
                                        else skip = "the family cannot flip its work plane (CanFlipWorkPlane is false)";
                                    }
                                }
                                else
                                {
                                    skip = "a " + (e?.Category?.Name ?? e?.GetType().Name)
                                        + " has no flip controls (doors, windows and other family instances do, and walls)";
                                }

                                // Refused elements are kept out of elements, so the read-back loop
                                // and flippedCount never see them.
                                if (skip != null)
                                {
                                    refused.Add(new JObject { ["elementId"] = id.GetIdValue(), ["reason"] = skip });
                                    continue;
                                }
                                var row = new JObject { ["elementId"] = id.GetIdValue(), ["flipped"] = new JArray(did.ToArray()) };
                                // An element that passed every check but needed no flip still gets
                                // a row, marked with this note.
                                if (did.Count == 0) row["note"] = "already faces faceToward: nothing to flip";
                                elements.Add(row);
                            }

                            // Regenerates once, after all flips, so the orientations read back
                            // below reflect them.
                            doc.Regenerate();
                            foreach (var row in elements)
                            {
                                // Rows store only the numeric id, so the ElementId is rebuilt from
                                // it.
                                var e = doc.GetElement(DmExtensions.MakeElementId((long)row["elementId"]!));
                                if (e is FamilyInstance fi)
                                {
                                    row["facingOrientation"] = McpGeom.Direction(fi.FacingOrientation);
                                    row["handOrientation"] = McpGeom.Direction(fi.HandOrientation);
                                    row["facingFlipped"] = fi.FacingFlipped;
                                    row["handFlipped"] = fi.HandFlipped;
                                }
                                else if (e is Wall w)
                                {
                                    row["orientation"] = McpGeom.Direction(w.Orientation);
                                    row["wallFlipped"] = w.Flipped;
                                }
                            }
                            rescue.Commit(t, "Flip elements");
                        }
                        // If every element was refused, the group is rolled back. Rows holding
                        // only a note still count, so in that case the group is assimilated even
                        // though nothing flipped.
                        if (elements.Count > 0) tg.Assimilate(); else tg.RollBack();
                    }
                    catch (McpException)
                    {
                        // A failing RollBack is ignored so the original error is the one that
                        // surfaces. McpExceptions pass through unchanged, while any other
                        // exception is wrapped as RevitApiFailed.
                        try { tg.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { tg.RollBack(); } catch { }
                        throw new McpException(-32000,
                            "Flip failed; nothing was flipped (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["flippedCount"] = elements.Count(r => ((JArray)r["flipped"]!).Count > 0),
                    ["elements"] = elements,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                };
                if (refused.Count > 0) result["refused"] = refused;
                rescue.AttachWarnings(result);
                return (JToken)result;
            });
        }

        // The midpoint of the wall's location curve, or null when it has none.
        private static XYZ? WallPoint(Wall w)
        {
            var curve = (w.Location as LocationCurve)?.Curve;
            // Parameter 0.5 is normalized, so this is the curve's parametric midpoint. It is null
            // when the wall has no location curve.
            return curve?.Evaluate(0.5, true);
        }

        // The element needs a flip when the faceToward point lies more than 90
        // degrees off its facing, measured in plan.
        private static bool NeedsFacingFlip(XYZ? facing, XYZ? at, XYZ target)
        {
            // With no facing or no reference point, the answer is "no flip".
            if (facing == null || at == null) return false;
            // Z is dropped from both vectors, so only the plan direction counts and a target above
            // or below the element changes nothing.
            var to = new XYZ(target.X - at.X, target.Y - at.Y, 0);
            var f = new XYZ(facing.X, facing.Y, 0);
            // A target directly above the element in plan, or a vertical facing, gives no usable
            // direction, so nothing flips.
            if (to.GetLength() < 1e-6 || f.GetLength() < 1e-6) return false;
            // Example: facing (1,0,0) at the origin with target (-2,1,5) gives to=(-2,1,0) and a
            // dot product of -2, so the element flips. A target of (0,3,0) gives 0, which is
            // exactly 90 degrees, so it does not flip.
            return f.DotProduct(to) < 0; // more than 90 degrees off the target
        }
    }
}
