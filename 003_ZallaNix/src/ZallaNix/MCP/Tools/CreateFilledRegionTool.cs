using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// One 2D region in a view, filled with the pattern of a filled region type, or a masking region when
    /// `masking` is set. Each boundary loop is given as corners, a circle, or line and arc segments; an inner
    /// loop is a hole. An optional line style and visibility parameter are applied to the new region.
    /// </summary>
    internal static class CreateFilledRegionTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            var loopsArg = FamilyDrawingShared.RequireItems(args, "loops");
            // `masking` is false when it is absent or null, so a plain filled region is the
            // default.
            var masking = args!.Value<bool?>("masking") ?? false;
            var fillType = args.Value<string?>("fillType");
            // A masking region has no fill pattern at all, so naming one is an ignored argument - and the
            // quiet kind: the agent asked for two things, only one happened.
            if (masking && fillType is not null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "fillType does not apply to a masking region (it has no fill pattern).",
                    new JObject { ["kind"] = "ArgumentNotApplicable" });

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = FamilyDrawingShared.Resolve(uiapp, args!);
                var doc = uidoc.Document;
                var view = AnnotationShared.ResolveView(uidoc, args!.Value<long?>("viewId"));

                // Every loop and the fill type are resolved before the write scope opens, so a bad
                // loop or an unknown type fails before anything is written.
                var loops = new List<CurveLoop>();
                for (int i = 0; i < loopsArg.Count; i++)
                {
                    // The lambda captures `index`, a copy made for this pass, rather than the `i`
                    // shared by every pass.
                    int index = i;
                    loops.Add(FamilyDrawingShared.Item(
                        "loops", index,
                        () => Loop(loopsArg[index] as JObject, $"loops[{index}]"),
                        "Nothing was created (rolled back)."));
                }

                // `typeId` is null only for a masking region. The `!` on it below relies on that.
                var typeId = masking ? null : ResolveFillType(doc, fillType);
                var result = FamilyDrawingShared.Result(doc, view);

                return McpWriteScope.Write(uiapp, doc, masking ? "Create masking region" : "Create filled region", () =>
                {
                    FilledRegion region;
                    try
                    {
                        // A masking region takes no type, so only `FilledRegion.Create` receives
                        // `typeId`.
                        region = masking
                            ? FilledRegion.CreateMaskingRegion(doc, view.Id, loops)
                            : FilledRegion.Create(doc, typeId!, view.Id, loops);
                    }
                    catch (Exception ex)
                    {
                        // A filled region boundary must be a closed, non-self-intersecting loop lying in one
                        // plane; Revit's refusal is the part the agent needs.
                        throw new McpException(McpErrorCodes.Refused,
                            $"Revit refused the boundary: {ex.Message} Each loop must be closed and not cross itself or another loop " +
                            $"(an inner loop is a hole), and view '{view.Name}' must accept filled regions.",
                            new JObject { ["kind"] = "BadBoundary" });
                    }

                    // The line style is chosen only among the ids Revit allows for a filled
                    // region's boundary. It is set after creation because the region has to exist
                    // first.
                    var lineStyle = args!.Value<string?>("lineStyle");
                    if (lineStyle is not null)
                        region.SetLineStyleId(FamilyDrawingShared.ResolveLineStyle(
                            doc, lineStyle, FilledRegion.GetValidLineStyleIdsForFilledRegion(doc)));

                    FamilyDrawingShared.AssociateVisible(doc, region, args!.Value<string?>("visibleParameter"));

                    result["id"] = region.Id.GetIdValue();
                    result["masking"] = masking;
                    // `?.` leaves `fillType` null if the type id no longer resolves to an element.
                    if (!masking) result["fillType"] = doc.GetElement(typeId!)?.Name;
                    result["loopCount"] = loops.Count;
                    var visible = args!.Value<string?>("visibleParameter");
                    // `visibleWhen` is reported only for a non-blank name. A blank one adds
                    // nothing to the result.
                    if (!string.IsNullOrWhiteSpace(visible)) result["visibleWhen"] = visible;
                    return result;
                });
            });
        }

        /// <summary>One loop: `points` (the corners, closed for you), a circle (`center` + `radius`), or `segments`
        /// (lines and arcs laid end to end, the shape `describe_family_graphics` reports for a loop with arcs). A
        /// wrong boundary is the usual failure, so each kind names its own parts and an error carries the exact loop
        /// that broke and why.</summary>
        private static CurveLoop Loop(JObject? o, string name)
        {
            if (o is null)
                throw new McpException(McpErrorCodes.InvalidParams, $"{name} must be an object with `points` or `center` + `radius`.");

            var loop = new CurveLoop();
            // The kinds are tried in order: `points`, then `center`, then `segments`. If an object
            // carries more than one, the first match wins and the rest are ignored.
            if (o["points"] is JArray points)
            {
                if (points.Count < 3)
                    throw new McpException(McpErrorCodes.InvalidParams, $"{name}.points needs at least 3 corners.");
                // Each corner is parsed under its own index, so a parse error names the exact
                // point.
                var pts = points.Select((t, i) => FamilyDrawingShared.Pt(t, $"{name}.points[{i}]")).ToList();
                // Drop an explicit closing corner - the loop joins the last to the first either way, and a zero
                // length segment is a boundary Revit refuses.
                if (pts[0].IsAlmostEqualTo(pts[^1])) pts.RemoveAt(pts.Count - 1);
                // An almost-repeated corner would yield a near-zero segment; the error names it by index.
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    // The modulo wraps the last corner back to the first. Four corners give the
                    // segments 0→1, 1→2, 2→3 and 3→0.
                    var b = pts[(i + 1) % pts.Count];
                    if (a.IsAlmostEqualTo(b))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{name}.points[{i}] repeats the next point.");
                    loop.Append(Line.CreateBound(a, b));
                }
                return loop;
            }

            // A circle loop is made of the curves `Circle` returns, appended in the order it
            // yields them.
            if (o["center"] is not null)
            {
                foreach (var arc in FamilyDrawingShared.Circle(
                    FamilyDrawingShared.Pt(o["center"], $"{name}.center"),
                    FamilyDrawingShared.Positive(o, "radius", name)))
                    loop.Append(arc);
                return loop;
            }

            if (o["segments"] is JArray segments)
            {
                if (segments.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, $"{name}.segments is empty.");
                for (int i = 0; i < segments.Count; i++)
                {
                    var sname = $"{name}.segments[{i}]";
                    if (segments[i] is not JObject s)
                        throw new McpException(McpErrorCodes.InvalidParams, $"{sname} must be an object.");
                    // The segment count is passed down so that a circle segment can refuse to
                    // share its loop.
                    foreach (var curve in Segment(s, sname, segments.Count))
                    {
                        try
                        {
                            // `CurveLoop.Append` throws when a curve does not continue from the
                            // end of the previous one. That refusal is reported against this
                            // segment.
                            loop.Append(curve);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"{sname} does not start where the previous segment ended.",
                                new JObject { ["kind"] = "BadBoundary" });
                        }
                    }
                }
                // The segments must meet end to end and close on themselves - Revit's "not closed" refusal,
                // raised as the agent's mistake rather than ours.
                if (loop.IsOpen())
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{name}.segments do not close: each segment must start where the previous one ended, and the last end where the first starts.",
                        new JObject { ["kind"] = "BadBoundary" });
                return loop;
            }

            throw new McpException(McpErrorCodes.InvalidParams,
                $"{name} must have `points` (polygon corners, closed for you), `center` + `radius` (circle), or " +
                "`segments` (lines and arcs end to end, as describe_family_graphics reports a loop with arcs).");
        }

        /// <summary>One segment: a line, an arc through a point, or a circle - the shapes a loop can join. The
        /// shape is inferred from what is present the way the reports name them.</summary>
        private static IEnumerable<Curve> Segment(JObject s, string name, int segmentCount)
        {
            // An explicit `shape` wins. Otherwise `through` means arc, `center` without `start`
            // means circle, and anything else is a line. Trimming and lowercasing make " Arc "
            // read as "arc".
            var shape = (s.Value<string?>("shape")
                ?? (s["through"] is not null ? "arc" : s["center"] is not null && s["start"] is null ? "circle" : "line"))
                .Trim().ToLowerInvariant();
            switch (shape)
            {
                case "line":
                    return new Curve[]
                    {
                        Line.CreateBound(FamilyDrawingShared.Pt(s["start"], $"{name}.start"),
                                         FamilyDrawingShared.Pt(s["end"], $"{name}.end"))
                    };
                case "arc":
                    // This check matters only when "arc" is given explicitly. An inferred arc
                    // always has `through`.
                    if (s["through"] is null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{name}: an arc segment needs start, end and through (a point on the arc).");
                    // `Arc.Create` takes both ends and then a point lying on the arc between them.
                    return new Curve[]
                    {
                        Arc.Create(FamilyDrawingShared.Pt(s["start"], $"{name}.start"),
                                   FamilyDrawingShared.Pt(s["end"], $"{name}.end"),
                                   FamilyDrawingShared.Pt(s["through"], $"{name}.through"))
                    };
                case "circle":
                    // A circle closes on itself, so it is a whole one-segment loop - a circle mid-loop would mean
                    // the loop crosses its own start.
                    if (segmentCount != 1)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{name}: a circle is a whole loop; it cannot share a loop with other segments.");
                    return FamilyDrawingShared.Circle(
                        FamilyDrawingShared.Pt(s["center"], $"{name}.center"),
                        FamilyDrawingShared.Positive(s, "radius", name));
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{name}: shape '{shape}' cannot be drawn here; a filled region boundary takes line, arc and circle segments.",
                        new JObject { ["kind"] = "UnsupportedSegment" });
            }
        }

        /// <summary>A filled region type by id or name, or the document's default when none is named; an unknown
        /// name lists the available types.</summary>
        private static ElementId ResolveFillType(Document doc, string? fillType)
        {
            // The types are collected once and serve the default fallback, the id lookup and the
            // list of names in the error.
            var types = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            if (string.IsNullOrWhiteSpace(fillType))
            {
                // Revit's own default - the type a fresh filled region takes - is the honest answer when the
                // agent does not care which pattern it carries.
                var def = doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType);
                if (def is not null && def != ElementId.InvalidElementId) return def;
                // If the document has no usable default, the first type found is taken.
                return types.FirstOrDefault()?.Id
                    ?? throw new McpException(McpErrorCodes.Refused, $"'{doc.Title}' has no filled region types.",
                        new JObject { ["kind"] = "NoFillTypes" });
            }

            // A number is read as an id only when it matches an existing type. Otherwise it falls
            // through to the name lookup, so a type named "12" is still found.
            if (long.TryParse(fillType, out var id) && types.Any(t => t.Id.GetIdValue() == id))
                return id.MakeElementId();

            // Names match trimmed and case-insensitively, and the first match wins. The names
            // listed in the error are sorted.
            return types.FirstOrDefault(t => string.Equals(t.Name, fillType.Trim(), StringComparison.OrdinalIgnoreCase))?.Id
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    $"fillType '{fillType}' is not a filled region type here. Available: " +
                    $"{string.Join(", ", types.Select(t => t.Name).OrderBy(s => s))}.",
                    new JObject { ["kind"] = "FillTypeNotFound" });
        }
    }
}
