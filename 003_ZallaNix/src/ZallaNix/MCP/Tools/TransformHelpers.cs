using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared plumbing for the transforms (translate / transform copy / mirror / rotate).
    /// They all act on an <em>element id list</em>, all echo what they were asked to do back
    /// as data, and all separate ids that are not in the document from the ones that are.
    /// Every element id a result carries is a bare JSON integer.
    /// </summary>
    internal static partial class TransformHelpers
    {
        /// <summary>
        /// How far, in internal length units, an element may remain from its requested position
        /// after a corrective move and still be reported as verified.
        /// </summary>
        public const double OffHostTolerance = 0.001;

        /// <summary>
        /// Partitions requested ids into the ones that exist in the document and the ones that
        /// do not, preserving the request order and collapsing duplicates.
        /// </summary>
        public static void SplitFoundNotFound(
            Document doc, List<long> requested,
            out List<ElementId> found, out List<long> notFound)
        {
            found = new List<ElementId>();
            notFound = new List<long>();
            var seen = new HashSet<long>();
            foreach (var raw in requested)
            {
                // HashSet.Add is false for a repeat. For example, [5,7,5] gives found 5,7 in
                // request order.
                if (!seen.Add(raw))
                {
                    continue; // a duplicate id is one element, not two
                }
                Element e = doc.GetElement(raw.MakeElementId());
                if (e != null) found.Add(raw.MakeElementId());
                else notFound.Add(raw);
            }
        }

        /// <summary>A 3-D point as plain JSON numbers.</summary>
        public static JObject Pt(XYZ p) => McpGeom.Point(p);

        /// <summary>
        /// A rotation request, echoed back so a caller can see exactly what was applied.
        /// </summary>
        public static JObject AngleJson(double radians, XYZ pivot, XYZ axisDir) => new JObject
        {
            ["radians"] = radians,
            ["degrees"] = ArgParse.Degrees(radians),
            ["pivot"] = Pt(pivot),
            ["axisDirection"] = McpGeom.Direction(axisDir),
        };

        // ------------------------------------------------------------------------------
        // Location of an element
        // ------------------------------------------------------------------------------

        /// <summary>
        /// A point standing for where the element is: the location point for a placed element,
        /// the midpoint for a linear one, and otherwise the centre of its bounding box.
        ///
        /// <para><b>This is not a reliable resting position for a rotation verification.</b>
        /// Rotating a curve-driven element that meets another can re-trim it at its joins, so
        /// its midpoint moves regardless of the rotation. A rotation check therefore uses
        /// <see cref="PointLocationOf"/>, which is defined for a location point only, and
        /// declines for a curve-driven element (<see cref="IsCurveDriven"/>).</para>
        /// </summary>
        public static XYZ PivotOf(Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            try
            {
                var loc = e.Location;
                // A LocationCurve with a null Curve returns null here and does not fall through to
                // the bounding box.
                if (loc is LocationPoint lp) return lp.Point;
                if (loc is LocationCurve lc) return lc.Curve?.Evaluate(0.5, normalized: true);
            }
            catch
            {
                // An element with no usable location falls through to its bounding box.
            }
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                // The centre of the model bounding box. For example, Min (0,0,0) and Max (10,4,2)
                // give (5,2,1).
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch
            {
                // No geometry either: report no point rather than a guess.
            }
            return null;
        }

        /// <summary>The element's location point, or null when its location is not a single
        /// point.</summary>
        public static XYZ PointLocationOf(Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            try
            {
                return (e.Location as LocationPoint)?.Point;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Whether the element's location is a curve.</summary>
        public static bool IsCurveDriven(Element e)
        {
            if (e == null || !e.IsValidObject) return false;
            try
            {
                return e.Location is LocationCurve;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------------------
        // Host binding, and keeping an element on it
        // ------------------------------------------------------------------------------

        /// <summary>
        /// How an element is bound to a host: a face host, another host, or none. Read from the
        /// element itself (<c>FamilyInstance.Host</c> and <c>FamilyInstance.HostFace</c>).
        /// </summary>
        internal sealed class HostBinding
        {
            public bool IsHosted;
            public bool IsFaceHosted;

            /// <summary>The host face normal, or null when none could be read.</summary>
            public XYZ FaceNormal;

            public long? HostId;
            public long? HostLinkInstanceId;
            public long? HostLinkedElementId;

            /// <summary>True when the element is face-hosted and has a readable face normal to
            /// check against.</summary>
            public bool Constrains => IsFaceHosted && FaceNormal != null;
        }

        /// <summary>Reads the element's current host binding.</summary>
        public static HostBinding HostBindingOf(Element e)
        {
            var binding = new HostBinding();
            // Anything other than a valid FamilyInstance reports an all-false binding with no ids.
            if (!(e is FamilyInstance fi) || !e.IsValidObject) return binding;

            Element host = null;
            try { host = fi.Host; } catch { /* a databound host reference may not resolve */ }
            if (host != null)
            {
                binding.IsHosted = true;
                binding.HostId = host.Id.GetIdValue();
            }

            Reference hostFace = null;
            try { hostFace = fi.HostFace; } catch { /* non-face-hosted families throw here */ }
            // A hosted element with no host face keeps IsFaceHosted false, so Constrains is false
            // for it.
            if (hostFace == null) return binding;

            binding.IsHosted = true;
            binding.IsFaceHosted = true;
            try
            {
                // LinkedElementId is set only when the face lies in a linked model. In that case
                // the reference's ElementId is the link instance.
                if (hostFace.LinkedElementId != null && hostFace.LinkedElementId != ElementId.InvalidElementId)
                {
                    binding.HostLinkedElementId = hostFace.LinkedElementId.GetIdValue();
                    if (hostFace.ElementId != null && hostFace.ElementId != ElementId.InvalidElementId)
                    {
                        binding.HostLinkInstanceId = hostFace.ElementId.GetIdValue();
                    }
                }
            }
            catch
            {
                // The reference still resolves to a face: its link metadata just wasn't readable.
            }

            try
            {
                // Total transform's Z axis is the host face's unit normal (the element's own
                // orientation transform, carried into the host's coordinates).
                XYZ normal = fi.GetTotalTransform()?.BasisZ;
                // The length check keeps a zero-length basis from being normalized.
                if (normal != null && normal.GetLength() > 1e-9) binding.FaceNormal = normal.Normalize();
            }
            catch
            {
                // A host face with no readable normal leaves FaceNormal null.
            }
            return binding;
        }

        /// <summary>Splits a translation vector against a plane's normal: returns the component
        /// along the plane and gives the component along the normal as <paramref name="offHost"/>.</summary>
        public static XYZ ProjectOntoHostPlane(XYZ translation, XYZ normal, out double offHost)
        {
            // normal must be unit length. With translation (3,0,4) and normal (0,0,1), offHost is
            // 4 and the in-plane part is (3,0,0). A longer normal would scale offHost and skew the
            // split.
            offHost = translation.DotProduct(normal);
            return translation - normal * offHost;
        }

        /// <summary>The face-hosted elements among <paramref name="ids"/> that a translation takes
        /// off their host face: each with the farthest any of <paramref name="translations"/>
        /// takes it (offHostDistance) and its host.</summary>
        public static JArray OffHostElements(Document doc, IEnumerable<ElementId> ids, IList<XYZ> translations)
        {
            var offHostElements = new JArray();
            foreach (ElementId id in ids)
            {
                HostBinding host = HostBindingOf(doc.GetElement(id));
                // Only face-hosted elements with a readable normal are checked. Others never
                // appear in the result.
                if (!host.Constrains) continue;
                double worst = 0.0;
                foreach (XYZ translation in translations)
                {
                    ProjectOntoHostPlane(translation, host.FaceNormal, out double offHost);
                    // Absolute value, so moving 2 into the face and 2 out of it count the same.
                    // The worst over all translations is kept, e.g. one per copy.
                    worst = Math.Max(worst, Math.Abs(offHost));
                }
                // Elements whose worst departure stays within tolerance are not listed.
                if (worst <= OffHostTolerance) continue;
                var entry = new JObject { ["elementId"] = id.GetIdValue(), ["offHostDistance"] = McpGeom.Len(worst) };
                entry.Merge(HostJson(host));
                offHostElements.Add(entry);
            }
            return offHostElements;
        }

        /// <summary>The host-relationship fields shared by every affected-element entry.</summary>
        public static JObject HostJson(HostBinding b)
        {
            var row = new JObject { ["hostFaceNormal"] = McpGeom.Direction(b.FaceNormal) };
            if (b.HostId.HasValue) row["hostId"] = b.HostId.Value;
            if (b.HostLinkInstanceId.HasValue) row["hostLinkInstanceId"] = b.HostLinkInstanceId.Value;
            if (b.HostLinkedElementId.HasValue) row["hostLinkedElementId"] = b.HostLinkedElementId.Value;
            return row;
        }

        // ------------------------------------------------------------------------------
        // Rotating about a pivot that is not the element's own axis
        // ------------------------------------------------------------------------------

        /// <summary>
        /// Rotates one element about an axis through <paramref name="pivot"/>.
        ///
        /// <para>If the rotation leaves the element's location point away from the pivot, the
        /// element is moved back onto it and the result reports the corrective move, the
        /// remaining distance and whether that distance is within tolerance; a warning names the
        /// displacement. With <c>keepAxisOffset = true</c> the offset along the rotation axis is
        /// left as it was and only the part across the axis is corrected.</para>
        /// </summary>
        public static JObject RotateInPlace(
            Document doc, Element element, XYZ pivot, XYZ axisDir,
            double radians, bool keepAxisOffset, List<string> warnings)
        {
            JObject changes = AngleJson(radians, pivot, axisDir);
            XYZ axisUnit = axisDir.Normalize();
            // A near-zero angle leaves the element untouched and reports it as verified.
            if (Math.Abs(radians) < 1e-9)
            {
                changes["verified"] = true;
                return changes;
            }

            ElementTransformUtils.RotateElement(
                doc, element.Id, Line.CreateUnbound(pivot, axisUnit), radians);
            // Force the displacement below to be measured on the regenerated model, not on the
            // stale in-memory position of the element just moved.
            doc.Regenerate();

            XYZ position = PointLocationOf(element);
            if (position == null)
            {
                changes["verified"] = false;
                changes["verifiable"] = false;
                changes["notVerifiableReason"] = IsCurveDriven(element)
                    ? "curve-driven element: Revit re-trims it at its joins, so its geometry is not a rotation invariant"
                    : "element has no location point to measure";
                return changes;
            }

            // This vector runs from where the rotation left the location point back to the pivot,
            // so moving by it puts the point on the pivot.
            XYZ offset = pivot - position;
            // Removes the component along the axis. With axis Z and offset (1,0,3), only (1,0,0)
            // is corrected, so an element 3 units above the pivot keeps its height.
            if (keepAxisOffset) offset -= axisUnit * offset.DotProduct(axisUnit);
            // Offsets at or below 0.0001 are left as they are and count as verified without a
            // corrective move.
            if (offset.GetLength() <= 0.0001)
            {
                changes["verified"] = true;
                return changes;
            }

            ElementTransformUtils.MoveElement(doc, element.Id, offset);
            doc.Regenerate();
            XYZ corrected = PointLocationOf(element);
            // If the location point can no longer be read after the move, there is nothing to
            // measure.
            XYZ remaining = corrected == null ? null : pivot - corrected;
            if (remaining != null && keepAxisOffset) remaining -= axisUnit * remaining.DotProduct(axisUnit);
            // -1 means unknown. A real distance is never negative, so -1 can't be mistaken for a
            // measurement.
            double residual = remaining == null ? -1 : remaining.GetLength();
            changes["correctedBy"] = Pt(offset);
            changes["residual"] = residual < 0 ? -1 : McpGeom.Len(residual);
            // Verified needs both a known residual and one within OffHostTolerance. A residual of
            // -1 is never verified.
            changes["verified"] = residual >= 0 && residual <= OffHostTolerance;
            // A warning is added whenever a corrective move was made, even when it verified. The
            // suffix reads changes["verified"], so that value has to be set first.
            warnings.Add(
                $"Rotating element {element.Id.GetIdValue()} displaced it by " +
                $"{McpUnits.Inv(McpGeom.Len(offset.GetLength()))} {McpUnits.LengthSymbol} (the rotation axis did " +
                $"not pass through it); the element was moved back to its requested position" +
                (Convert.ToBoolean(changes["verified"])
                    ? "."
                    : $", but is still {McpUnits.Inv(McpGeom.Len(residual))} {McpUnits.LengthSymbol} off — verify it in Revit."));
            return changes;
        }

        // ------------------------------------------------------------------------------

        /// <summary>A JSON array of element ids.</summary>
        public static JArray ToArray(IEnumerable<long> values)
        {
            // Each id is added as its own bare JSON integer.
            return new JArray(System.Linq.Enumerable.Cast<object>(values));
        }

        // ------------------------------------------------------------------------------
        // Location of an element
        // ------------------------------------------------------------------------------

        /// <summary>
        /// A self-contained description of where one element is: a location point (with its
        /// rotation) for a placed element, start/end points for a curve-driven one, and the
        /// relevant points for text notes, tags and reference planes. Tolerates elements with
        /// no location; <c>location</c> is then <c>null</c>.
        /// </summary>
        public static JObject DescribeLocation(Element e)
        {
            var loc = new JObject();
            if (e == null || !e.IsValidObject)
            {
                loc["location"] = JValue.CreateNull();
                return loc;
            }

            Location location = null;
            try { location = e.Location; } catch { /* no location at all */ }
            switch (location)
            {
                case LocationPoint lp:
                    loc["location"] = Pt(lp.Point);
                    try
                    {
                        loc["rotationRadians"] = lp.Rotation;
                        loc["rotationDegrees"] = ArgParse.Degrees(lp.Rotation);
                    }
                    catch
                    {
                        // The two rotation fields are nulled together, so both are present and
                        // agree.
                        loc["rotationRadians"] = JValue.CreateNull();
                        loc["rotationDegrees"] = JValue.CreateNull();
                    }
                    break;
                case LocationCurve lc:
                    // A curve-driven element has a null location and is described by startPoint
                    // and endPoint instead.
                    loc["location"] = JValue.CreateNull();
                    try
                    {
                        Curve curve = lc.Curve;
                        loc["startPoint"] = Pt(curve.GetEndPoint(0));
                        loc["endPoint"] = Pt(curve.GetEndPoint(1));
                    }
                    catch
                    {
                        // A curve with no usable extent falls through to Location null.
                    }
                    break;
                default:
                    // Not a LocationPoint/LocationCurve Location, check the handful of concrete
                    // element types that carry their position elsewhere.
                    switch (e)
                    {
                        case TextNote note:
                            try { loc["location"] = Pt(note.Coord); }
                            catch { loc["location"] = JValue.CreateNull(); }
                            break;
                        case IndependentTag tag:
                            try { loc["location"] = Pt(tag.TagHeadPosition); }
                            catch { loc["location"] = JValue.CreateNull(); }
                            break;
                        case ReferencePlane rp:
                            // A reference plane is described through its own BubbleEnd/FreeEnd.
                            loc["location"] = JValue.CreateNull();
                            try
                            {
                                loc["bubbleEnd"] = Pt(rp.BubbleEnd);
                                loc["freeEnd"] = Pt(rp.FreeEnd);
                                loc["normal"] = McpGeom.Direction(rp.Normal);
                            }
                            catch
                            {
                                // An unplaced/degenerate reference plane leaves its ends out.
                            }
                            break;
                        case CurveElement ce:
                            // Detail line, model line, symbolic line — curve-driven through
                            // GeometryCurve rather than a LocationCurve.
                            loc["location"] = JValue.CreateNull();
                            try
                            {
                                Curve curve = ce.GeometryCurve;
                                loc["startPoint"] = Pt(curve.GetEndPoint(0));
                                loc["endPoint"] = Pt(curve.GetEndPoint(1));
                            }
                            catch
                            {
                                // An element with no usable GeometryCurve leaves its ends out.
                            }
                            break;
                        default:
                            loc["location"] = JValue.CreateNull();
                            break;
                    }
                    break;
            }
            return loc;
        }

        /// <summary>
        /// A single representative point for an element's position: its location point, the
        /// start of its location curve, a reference plane's bubble end, or the start of a curve
        /// element's geometry curve; <c>null</c> when none is readable.
        /// </summary>
        public static XYZ ProbePosition(Element e)
        {
            try
            {
                // Location is checked before the element's type, so a reference plane's bubble end
                // is used only when it has no point or curve location.
                if (e?.Location is LocationPoint lp) return lp.Point;
                // The curve's start, not the midpoint that PivotOf and ReferencePoint use, so the
                // two can give different points for the same element.
                if (e?.Location is LocationCurve lc) return lc.Curve.GetEndPoint(0);
                if (e is ReferencePlane rp) return rp.BubbleEnd;
                if (e is CurveElement ce) return ce.GeometryCurve.GetEndPoint(0);
            }
            catch
            {
                // An element with no readable position reports no point.
            }
            return null;
        }

        /// <summary>An unbound copy of the element's location curve, or <c>null</c>. The curve is
        /// cloned, so the element's own curve is never changed.</summary>
        public static Curve ProbeLine(Element e)
        {
            try
            {
                if (e?.Location is LocationCurve lc)
                {
                    // The clone is made unbound, so the element's own curve keeps its ends.
                    var line = lc.Curve.Clone();
                    line.MakeUnbound();
                    return line;
                }
            }
            catch
            {
                // An element with no usable LocationCurve reports no line to compare against.
            }
            return null;
        }

        // ------------------------------------------------------------------------------
        // Family parameter change auditing
        // ------------------------------------------------------------------------------

        /// <summary>
        /// Snapshot of the document's <c>FamilyManager.Types</c> values, or <c>null</c> when the
        /// document is not a family document. Used to detect that a transform changed a family
        /// parameter value rather than just the geometry it asked to move.
        /// </summary>
        public static Dictionary<string, (string Raw, JToken Value)>
          FamilyParameterSnapshot(Document doc)
        {
            // null means this is not a family document. If the types can't be read, the outer
            // catch returns whatever was collected, possibly an empty snapshot, and that snapshot
            // produces no changes.
            if (doc == null || !doc.IsFamilyDocument) return null;
            var snapshot = new Dictionary<string, (string Raw, JToken Value)>(StringComparer.Ordinal);
            try
            {
                FamilyManager fm = doc.FamilyManager;
                foreach (FamilyType ft in fm.Types)
                {
                    foreach (FamilyParameter p in fm.Parameters)
                    {
                        string raw = null;
                        string readable = null;
                        JToken typed = null;
                        try
                        {
                            readable = ft.AsValueString(p);
                            switch (p.StorageType)
                            {
                                case StorageType.Double:
                                    double? d = ft.AsDouble(p);
                                    // "R" with the invariant culture gives a round-trippable text.
                                    // Any change to the stored double shows up in the Raw
                                    // comparison, whatever the locale's decimal separator.
                                    raw = d.HasValue ? d.Value.ToString("R", CultureInfo.InvariantCulture) : null;
                                    if (d.HasValue)
                                    {
                                        ForgeTypeId dataType = null;
                                        try { dataType = p.Definition?.GetDataType(); } catch { /* no readable data type */ }
                                        typed = McpUnits.Quantity(doc, dataType, d.Value, readable);
                                    }
                                    break;
                                case StorageType.Integer:
                                    int? i = ft.AsInteger(p);
                                    raw = i.HasValue ? i.Value.ToString(CultureInfo.InvariantCulture) : null;
                                    break;
                                case StorageType.String:
                                    raw = ft.AsString(p);
                                    break;
                                case StorageType.ElementId:
                                    ElementId eid = ft.AsElementId(p);
                                    raw = eid == null ? null : eid.GetIdValue().ToString(CultureInfo.InvariantCulture);
                                    break;
                            }
                        }
                        catch
                        {
                            // A type missing a value or a storage type with no accessor keeps
                            // whatever was read before the failure.
                        }
                        // The key is type name, U+0001, parameter name, and it is split back on
                        // that character when changes are reported. The shown value prefers the
                        // typed quantity, then the display string, then the raw text.
                        snapshot[ft.Name + "\u0001" + p.Definition.Name] = (raw, typed ?? (JToken)(readable ?? raw));
                    }
                }
            }
            catch
            {
                // No readable family types: auditing just won't run for this operation.
            }
            return snapshot;
        }

        /// <summary>
        /// One entry per family parameter whose value changed since <paramref name="before"/>
        /// was taken, or <c>null</c> when the snapshot was unavailable or nothing changed.
        /// </summary>
        public static JArray FamilyParameterChanges(
          Dictionary<string, (string Raw, JToken Value)> before, Document doc)
        {
            if (before == null) return null;
            var after = FamilyParameterSnapshot(doc);
            if (after == null) return null;
            var changes = new JArray();
            foreach (var kv in after)
            {
                // Only Raw is compared, so a change in display formatting alone is not reported.
                // Keys present only in the newer snapshot are skipped.
                if (!before.TryGetValue(kv.Key, out var old) || old.Raw == kv.Value.Raw) continue;
                string[] parts = kv.Key.Split('\u0001');
                string familyType = parts[0];
                string parameter = parts[1];
                changes.Add(new JObject
                {
                    ["familyType"] = familyType,
                    ["parameter"] = parameter,
                    ["before"] = old.Value,
                    ["after"] = kv.Value.Value,
                });
            }
            // null instead of an empty array, so the caller attaches nothing when nothing changed.
            return changes.Count > 0 ? changes : null;
        }

        /// <summary>
        /// Records family parameter changes caused by the move on the result, attaching a
        /// warning naming what changed when there are any. A no-op outside family documents.
        /// </summary>
        public static void AttachFamilyParameterChanges(
          JObject result, Dictionary<string, (string Raw, JToken Value)> before, Document doc)
        {
            var changes = FamilyParameterChanges(before, doc);
            if (changes == null) return;
            result["familyParameterChanges"] = changes;
            // Distinct names, so a parameter that changed in three family types is named once.
            var names = System.Linq.Enumerable.Distinct(Newtonsoft.Json.Linq.Extensions.Values<string>(changes, "parameter")).ToList();
            string warning =
              "This transform changed family parameter value(s) — " + string.Join(", ", names) +
              " — because the moved geometry is measured by a labeled dimension or locked to a " +
              "parameter-driven reference. Revit changes the parameter to fit rather than refusing " +
              "the move. If that was not intended, undo, and change the parameter with edit_family " +
              "op set_parameter instead.";
            // Appends to an existing warnings array, or starts one.
            if (result["warnings"] is JArray ws) ws.Add(warning);
            else result["warnings"] = new JArray(warning);
        }

        /// <summary>Reads the <c>detail</c> argument of a copy request: "standard" (the default),
        /// "ids" or "summary".</summary>
        public static string ParseCopyDetail(JObject args)
        {
            // A missing detail means "standard". The match is case-sensitive, so "IDS" is
            // rejected.
            string detail = args.Value<string>("detail") ?? "standard";
            if (detail != "standard" && detail != "ids" && detail != "summary")
            {
                throw new McpException(-32602, "detail must be 'standard', 'ids' or 'summary' (got '" + detail + "').", null);
            }
            return detail;
        }

        // ------------------------------------------------------------------------------
        // Family re-host and mirror helpers
        // ------------------------------------------------------------------------------

        /// <summary>Pairs each new copy with its source (same runtime type, category and type,
        /// nearest to where the transform puts the source) and describes every copy, paired ones
        /// first, then any copy left unpaired. <paramref name="paired"/> tells whether every
        /// source found its copy.</summary>
        public static JArray PairCopies(
          Document doc, List<ElementId> sources, List<ElementId> news, Transform transform, out bool paired)
        {
            var assigned = Pair(doc, sources, news, transform);
            // True only when every source got a copy. Copies left over do not make it false.
            paired = assigned.Count == sources.Count;

            var copies = new JArray();
            foreach (ElementId src in sources)
            {
                // Sources left without a copy get no row. Unpaired copies follow after all the
                // paired rows.
                if (!assigned.TryGetValue(src, out var copy)) continue;
                var row = new JObject { ["sourceElementId"] = src.GetIdValue(), ["newElementId"] = copy.GetIdValue() };
                row.Merge(DescribeLocation(doc.GetElement(copy)));
                copies.Add(row);
            }
            var pairedCopies = new HashSet<ElementId>(assigned.Values);
            foreach (ElementId n in news.Where(n => !pairedCopies.Contains(n)))
            {
                var row = new JObject { ["newElementId"] = n.GetIdValue() };
                row.Merge(DescribeLocation(doc.GetElement(n)));
                copies.Add(row);
            }
            return copies;
        }

        /// <summary>True if every source could be paired with a copy by the same nearest-match
        /// step <see cref="PairCopies"/> uses.</summary>
        public static bool AllPaired(Document doc, List<ElementId> sources, List<ElementId> news, Transform transform) =>
          Pair(doc, sources, news, transform).Count == sources.Count;

        private static Dictionary<ElementId, ElementId> Pair(
          Document doc, List<ElementId> sources, List<ElementId> news, Transform transform)
        {
            var options = new List<(ElementId Src, ElementId New, double Dist)>();
            foreach (ElementId id in sources)
            {
                Element src = doc.GetElement(id);
                // A source id no longer in the document gets no candidates, so it never pairs and
                // `paired` comes out false.
                if (src == null) continue;
                XYZ at = ReferencePoint(src);
                XYZ expected = at != null ? transform.OfPoint(at) : null;
                foreach (ElementId nid in news)
                {
                    Element nn = doc.GetElement(nid);
                    // A copy can only pair with a source of the same runtime type, category and
                    // element type.
                    if (nn == null || nn.GetType() != src.GetType() ||
                        nn.Category?.Id != src.Category?.Id || nn.GetTypeId() != src.GetTypeId()) continue;
                    XYZ actual = ReferencePoint(nn);
                    // When either point is unknown, the pair stays eligible but gets
                    // double.MaxValue, so it is only used once every measured pair has been tried.
                    options.Add((id, nid, expected != null && actual != null ? expected.DistanceTo(actual) : double.MaxValue));
                }
            }

            var assigned = new Dictionary<ElementId, ElementId>();
            var taken = new HashSet<ElementId>();
            // Greedy nearest-first across all candidate pairs, not per source. Example: A is
            // expected at x=0 and B at x=1, with copies at x=0.2 and x=1.1. B–1.1 (0.1) is taken
            // first, then A–0.2 (0.2). B–0.2 (0.8) and A–1.1 (1.1) are skipped. OrderBy is stable,
            // so ties go in source order, then copy order.
            foreach (var o in options.OrderBy(x => x.Dist))
            {
                if (assigned.ContainsKey(o.Src) || taken.Contains(o.New)) continue;
                assigned[o.Src] = o.New;
                taken.Add(o.New);
            }
            return assigned;
        }

        /// <summary>
        /// Unlike PivotOf, any failure here, including the bounding-box read, returns null.
        /// </summary>
        private static XYZ ReferencePoint(Element e)
        {
            try
            {
                // LocationPoint covers placed elements, LocationCurve the linear ones, and the
                // bounding-box midpoint is the final fallback for any other element.
                switch (e.Location)
                {
                    case LocationPoint point:
                        return point.Point;
                    case LocationCurve curve:
                        return curve.Curve.Evaluate(0.5, normalized: true);
                    default:
                        BoundingBoxXYZ bb = e.get_BoundingBox(null);
                        return bb != null ? (bb.Min + bb.Max) / 2 : null;
                }
            }
            catch
            {
                // An element with no usable location falls through to no reference point.
            }
            return null;
        }

        /// <summary>The level with the given id, or <c>null</c> when the id does not name a
        /// level in the document.</summary>
        public static Level ResolveLevel(Document doc, long id) =>
          doc.GetElement(id.MakeElementId()) as Level;
    }
}
