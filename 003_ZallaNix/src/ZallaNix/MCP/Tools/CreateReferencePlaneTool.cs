/*
 * Creates Revit reference planes from a JSON `planes` array and reports each new plane's id, name,
 * ends and Is Reference value. ExecuteAsync resolves the document and view on the Revit thread and
 * computes one default range from the existing planes. It then builds every plane inside a single
 * write scope, passing each through FamilyDrawingShared.Item with its index and a rolled-back
 * note. Planes given an elevation go through NewHorizontalPlane, which tries fallback views.
 * SetIsReference reads its label table from the first plane that asks for one and shares that
 * table with later planes through a `ref` argument.
 */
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
    /// Reference planes, each given as `x` (a vertical plane at that x), `y` (a horizontal plane at that y), or
    /// `from` + `to`. With `elevation`, or `heightAboveLevel` + `levelId`, the plane lies horizontally at that
    /// height. A plane may also be named, given an Is Reference value and set to define the origin.
    /// </summary>
    internal static class CreateReferencePlaneTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            var items = FamilyDrawingShared.RequireItems(args, "planes");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = FamilyDrawingShared.Resolve(uiapp, args!);
                var doc = uidoc.Document;
                var view = AnnotationShared.ResolveView(uidoc, args!.Value<long?>("viewId"));
                // Computed once, before anything is created, so planes added in this call never
                // widen the default range used by the planes after them.
                var (lo, hi) = DefaultRange(doc);
                var result = FamilyDrawingShared.Result(doc, view);

                return McpWriteScope.Write(uiapp, doc, "Create reference planes", () =>
                {
                    var arr = new JArray();
                    // Stays null until some plane passes `isReference`; after that, the probed
                    // label table is reused for every later plane in the call.
                    Dictionary<string, int>? isRefValues = null;
                    for (int i = 0; i < items.Count; i++)
                    {
                        // A per-iteration copy, so the closure handed to Item reads this plane's
                        // entry and not the loop variable's final value.
                        int index = i;
                        arr.Add(FamilyDrawingShared.Item("planes", index, () =>
                        {
                            // Each entry in the array must be a JSON object before any of its
                            // fields are read.
                            var p = items[index] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "must be an object.");

                            Autodesk.Revit.DB.XYZ a, b;
                            // Counts which placement forms are present: `x` plus `from` gives 2
                            // and giving none gives 0, and both are refused. A lone `from` or `to`
                            // still counts as one form, and Pt is then left to reject the missing
                            // end.
                            int kinds = (FamilyDrawingShared.Len(p, "x") is not null ? 1 : 0)
                                      + (FamilyDrawingShared.Len(p, "y") is not null ? 1 : 0)
                                      + (p["from"] is not null || p["to"] is not null ? 1 : 0);
                            if (kinds != 1)
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    "pass exactly one of `x` (a vertical plane at that x), `y` (a horizontal plane at that y), or `from` + `to`.");

                            // The range supplies the other coordinate of the ends for the `x` and
                            // `y` forms. For example, with x = 5, no range given and existing
                            // planes spanning -10..20, the ends are (5,-10,0) and (5,20,0).
                            var rangeFrom = FamilyDrawingShared.Len(p, "rangeFrom") ?? lo;
                            var rangeTo = FamilyDrawingShared.Len(p, "rangeTo") ?? hi;
                            if (FamilyDrawingShared.Len(p, "x") is { } x) { a = new(x, rangeFrom, 0); b = new(x, rangeTo, 0); }
                            else if (FamilyDrawingShared.Len(p, "y") is { } y) { a = new(rangeFrom, y, 0); b = new(rangeTo, y, 0); }
                            else
                            {
                                a = FamilyDrawingShared.Pt(p["from"], "from");
                                b = FamilyDrawingShared.Pt(p["to"], "to");
                            }
                            // This catches, for example, a `rangeFrom` equal to `rangeTo`, or
                            // `from` equal to `to`.
                            if (a.IsAlmostEqualTo(b))
                                throw new McpException(McpErrorCodes.InvalidParams, "the plane's two ends coincide.");

                            // `elevation` makes the plane horizontal at that height; `heightAboveLevel` + `levelId`
                            // give the same height relative to a level.
                            var elevation = FamilyDrawingShared.Len(p, "elevation");
                            var heightAboveLevel = FamilyDrawingShared.Len(p, "heightAboveLevel");
                            long? levelIdArg = p.Value<long?>("levelId");
                            // Either half of the level pair triggers these checks, so a level id
                            // without a height, or a height without a level, is refused rather
                            // than ignored.
                            if (heightAboveLevel is not null || levelIdArg is not null)
                            {
                                if (heightAboveLevel is null || levelIdArg is null)
                                    throw new McpException(McpErrorCodes.InvalidParams,
                                        "heightAboveLevel and levelId go together (the plane's height above that level); or pass elevation alone.");
                                if (elevation is not null)
                                    throw new McpException(McpErrorCodes.InvalidParams,
                                        "pass elevation OR heightAboveLevel + levelId, not both.");
                                if (doc.GetElement(levelIdArg.Value.MakeElementId()) is not Level lvl)
                                    throw new McpException(McpErrorCodes.InvalidParams, $"levelId {levelIdArg.Value} is not a level.",
                                        new JObject { ["kind"] = "NotALevel" });
                                // A level at elevation 10 with heightAboveLevel 3 gives a plane at
                                // 13, in the same length units that Len returns.
                                elevation = lvl.Elevation + heightAboveLevel.Value;
                            }

                            // Starts as the requested view, so vertical planes and horizontal
                            // planes made in that view add no `madeInViewId`.
                            var madeIn = view;
                            ReferencePlane rp;
                            // A horizontal plane keeps the XY of its ends and moves both ends to
                            // the one height z. Otherwise the plane is vertical, cut along the Z
                            // axis, and is made only in the given view.
                            if (elevation is { } z)
                            {
                                a = new Autodesk.Revit.DB.XYZ(a.X, a.Y, z);
                                b = new Autodesk.Revit.DB.XYZ(b.X, b.Y, z);
                                rp = NewHorizontalPlane(doc, a, b, view, out madeIn);
                            }
                            else
                                rp = FamilyDrawingShared.Factory(doc).NewReferencePlane(a, b, XYZ.BasisZ, view!);

                            var name = p.Value<string?>("name");
                            if (!string.IsNullOrWhiteSpace(name)) rp.Name = name;

                            var isRef = p.Value<string?>("isReference");
                            if (!string.IsNullOrWhiteSpace(isRef)) SetIsReference(rp, isRef!, ref isRefValues);

                            var definesOrigin = p.Value<bool?>("definesOrigin");
                            // The built-in parameter is stored as an integer here, so true writes
                            // 1 and false writes 0; a plane without the parameter is skipped.
                            if (definesOrigin is { } originOnOff)
                                rp.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.Set(originOnOff ? 1 : 0);

                            var item = new JObject
                            {
                                ["id"] = rp.Id.GetIdValue(),
                                ["name"] = rp.Name,
                                ["from"] = FamilyGraphicsShared.P(a),
                                ["to"] = FamilyGraphicsShared.P(b)
                            };
                            // Reading the normal can fail; when it does, the `normal` field is
                            // simply left out of the item.
                            try { item["normal"] = McpGeom.Direction(rp.Normal); } catch { }
                            if (elevation is not null)
                            {
                                item["orientation"] = "horizontal";
                                item["elevation"] = McpGeom.Len(elevation.Value);
                                // Reported only when a fallback section or 3D view had to be used
                                // instead of the requested one.
                                if (madeIn is not null && madeIn.Id != view?.Id) item["madeInViewId"] = madeIn.Id.GetIdValue();
                            }
                            // Holds the display label of the Is Reference value, which may be the
                            // value just set by SetIsReference.
                            try { item["isReference"] = rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME)?.AsValueString(); } catch { }
                            return item;
                        }, "Nothing was created (rolled back)."));
                    }
                    result["planes"] = arr;
                    result["note"] = "Each id (or name) is a reference token for annotate ops dimension / alignment.";
                    return result;
                });
            });
        }

        /// <summary>
        /// A horizontal reference plane through the two ends, made in the first view that accepts it: the given
        /// view, then up to five section views, then up to two 3D views. The view it was made in is returned
        /// through `madeIn`.
        /// </summary>
        private static ReferencePlane NewHorizontalPlane(Document doc, XYZ from, XYZ to, View? view, out View? madeIn)
        {
            // The ends' direction crossed with Z gives a level vector at right angles to the ends,
            // and it is passed as the cut vector. For ends along +X, (1,0,0) × (0,0,1) = (0,-1,0),
            // so the plane spans X and Y at the ends' height.
            var direction = (to - from).Normalize();
            var normal = direction.CrossProduct(XYZ.BasisZ).Normalize();

            // Candidates are tried in order: the given view, then non-template sections, then
            // non-template 3D views.
            var candidates = new List<View?>();
            if (view is not null) candidates.Add(view);
            candidates.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>()
                .Where(v => !v.IsTemplate).Take(5));
            candidates.AddRange(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>()
                .Where(v => !v.IsTemplate).Take(2));

            Exception? lastError = null;
            foreach (var candidate in candidates)
            {
                try
                {
                    // A view that refuses the plane throws; the loop then moves on to the next
                    // candidate.
                    var plane = FamilyDrawingShared.Factory(doc).NewReferencePlane(from, to, normal, candidate!);
                    // Keep the plane's normal pointing up.
                    if (plane.Normal.Z < 0) plane.Flip();
                    madeIn = candidate;
                    return plane;
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept, and its message goes into the error raised
                    // when every view refuses.
                    lastError = ex;
                }
            }
            // Reached when every candidate threw, or when the list was empty because there was no
            // view, section or 3D view.
            throw new McpException(McpErrorCodes.ErrRevitApi,
                $"Could not create a horizontal reference plane at elevation {McpUnits.Inv(McpGeom.Len(from.Z))} {McpUnits.LengthSymbol}: " +
                $"{lastError?.Message ?? "no view to draw it in"}.",
                new JObject { ["kind"] = "RevitApiFailed" });
        }

        /// <summary>The smallest and largest X or Y coordinate over the ends of the existing reference planes, used
        /// as a new plane's default range; (-1, 1) when there is none.</summary>
        private static (double lo, double hi) DefaultRange(Document doc)
        {
            // X and Y values are pooled into one interval. Ends at (0,-5) and (12,3) give lo = -5
            // and hi = 12.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                foreach (var p in new[] { rp.BubbleEnd, rp.FreeEnd })
                { lo = Math.Min(lo, Math.Min(p.X, p.Y)); hi = Math.Max(hi, Math.Max(p.X, p.Y)); }
            }
            // With no planes, lo stays at MaxValue and hi at MinValue, so lo < hi is false and
            // (-1, 1) is used. It is also used when every coordinate is equal.
            return lo < hi ? (lo, hi) : (-1, 1);
        }

        /// <summary>
        /// Sets a reference plane's Is Reference to one of the labels `describe_family_graphics` reports for it,
        /// such as "Left", "Center (Left/Right)", "Not a Reference" or "Strong Reference". The candidate values are
        /// read off the plane's own parameter (once, then reused) rather than being a fixed list. Comparison is on
        /// letters and digits alone, so "center-left/right" finds "Center (Left/Right)" and `CenterLeftRight`.
        /// </summary>
        private static void SetIsReference(ReferencePlane rp, string want, ref Dictionary<string, int>? values)
        {
            if (rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME) is not { } p)
                throw new McpException(McpErrorCodes.Refused, "This plane has no Is Reference parameter.",
                    new JObject { ["kind"] = "NoIsReference" });

            if (values is null)
            {
                // Probing writes trial values to the real plane's parameter, so the original value
                // is saved here and restored once probing ends.
                int before = p.AsInteger();
                values = new Dictionary<string, int>();
                // Tries integers 0 to 20 and skips any value that Set rejects or throws on. When
                // two integers show the same label, the first one is kept.
                for (int v = 0; v <= 20; v++)
                {
                    try { if (!p.Set(v)) continue; } catch { continue; }
                    var vs = p.AsValueString();
                    if (!string.IsNullOrEmpty(vs) && !values.ContainsKey(Key(vs)))
                        values[Key(vs)] = v;
                }
                p.Set(before);
            }

            // The requested label is reduced by Key in the same way as the probed labels, so case,
            // spaces and punctuation do not matter.
            if (!values.TryGetValue(Key(want), out int chosen))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"isReference '{want}' is not a value Revit offers. Use one of the labels describe_family_graphics reports, " +
                    "e.g. \"Not a Reference\", \"Weak Reference\", \"Strong Reference\", \"Left\", \"Center (Left/Right)\", " +
                    "\"Right\", \"Top\", \"Bottom\".",
                    new JObject { ["kind"] = "BadIsReference" });

            // This runs after `before` has been restored, so the chosen value is the one left on
            // the plane.
            p.Set(chosen);
        }

        /// <summary>
        /// Keeps only letters and digits, then lower-cases them: "Center (Left/Right)" becomes
        /// "centerleftright", and null becomes the empty string.
        /// </summary>
        internal static string Key(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
