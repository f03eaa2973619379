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
    /// get_face_references: returns the faces of one element (optionally inside a RevitLinkInstance),
    /// or describes a reference plane given by elementId. Each face has a <c>faceId</c> (its stable
    /// Reference, valid in the host document) plus the face normal, area, UV center, center point and bbox.
    /// </summary>
    internal static class GetFaceReferencesTool
    {
        /// <summary>
        /// Arguments are read before the hop onto the Revit thread, so a missing elementId throws
        /// without queuing any work there.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args object also ends up at the elementId error, so the later reads on args
            // need no null check.
            long? idIn = args?.Value<long?>("elementId");
            if (!idIn.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "elementId is required.");
            long elementId = idIn.Value;
            long? linkInstanceId = args.Value<long?>("linkInstanceId");
            bool verticalOnly = args.Value<bool?>("verticalOnly") ?? false;
            XYZ nearPoint = ArgParse.ReadPoint(args["nearPoint"] as JObject, "nearPoint");
            double? maxDistance = McpUnits.ReadLength(args["maxDistance"], "maxDistance");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // Optional linkInstanceId: the element is looked up and its geometry walked in the linked
                // document; each emitted Reference is rewritten onto the RevitLinkInstance so faceIds resolve
                // in the host document, and points/normals are mapped into host coordinates via the link's
                // total transform. An unloaded link returns a structured error.
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                Document searchDoc = doc;
                RevitLinkInstance linkInstance = null;
                Transform linkToHost = null;
                if (linkInstanceId != null)
                {
                    // A id that resolves to something other than a RevitLinkInstance gets the same
                    // "not a link" error as an id that resolves to nothing.
                    var linkEl = doc.GetElement(linkInstanceId.Value.MakeElementId()) as RevitLinkInstance;
                    if (linkEl == null)
                        throw new McpException(-32002, $"linkInstanceId {linkInstanceId.Value} is not a RevitLinkInstance.",
                            new JObject { ["kind"] = "NotALinkInstance" });
                    linkInstance = linkEl;
                    var linkedDoc = linkEl.GetLinkDocument();
                    if (linkedDoc == null)
                        throw new McpException(-32003, $"Linked document for link instance {linkInstanceId.Value} is not loaded; load/reload the link first.",
                            new JObject { ["kind"] = "LinkNotLoaded" });
                    searchDoc = linkedDoc;
                    // GetTotalTransform maps link coordinates to host coordinates. Every point and
                    // normal reported from a linked element goes through it.
                    linkToHost = linkEl.GetTotalTransform();
                }

                var found = searchDoc.GetElement(elementId.MakeElementId());
                if (found == null)
                    throw new McpException(-32002, $"Element {elementId} not found{(linkInstance != null ? $" in linked document '{searchDoc.Title}'" : "")}.",
                        new JObject { ["kind"] = "NotFound" });

                // Reference planes: only supported in the host document.
                if (found is ReferencePlane plane)
                {
                    if (linkInstance != null)
                        throw new McpException(-32003,
                            $"Element {elementId} in link '{searchDoc.Title}' is a reference plane. Hosting on a reference plane in a LINKED model is not supported; " +
                            "draw one in this document (annotate op reference_plane) and host on that.",
                            new JObject { ["kind"] = "LinkedReferencePlane" });

                    // A reference plane has no faces; describe the plane itself instead.
                    JObject planeResult = new JObject
                    {
                        ["elementId"] = elementId,
                        ["isReferencePlane"] = true,
                        ["referencePlane"] = InsertFamilyInstanceTool.DescribeReferencePlane(plane, true),
                        ["count"] = 0,
                        ["faces"] = new JArray(),
                        ["note"] = "A reference plane has no faces of its own, but devices host on it directly: " +
                                   "insert_family_instance (or transform_elements op rehost) with hostElementId = this id and a face-based family; " +
                                   "faceToward picks the side it faces. Devices on it move with it.",
                    };
                    if (nearPoint != null)
                    {
                        // The normal is normalised so the dot product is a true distance. For
                        // example, normal (0,0,2) becomes (0,0,1); with BubbleEnd at z=0 and
                        // nearPoint at z=3, pSigned is 3 and the projected point has z=0.
                        XYZ pn = plane.Normal.Normalize();
                        double pSigned = (nearPoint - plane.BubbleEnd).DotProduct(pn);
                        planeResult["nearPoint"] = McpGeom.Point(nearPoint);
                        // maxDistance does not filter the plane case; the distance is always
                        // reported.
                        planeResult["distanceToNearPoint"] = McpGeom.Len(Math.Abs(pSigned));
                        planeResult["projectedPoint"] = McpGeom.Point(nearPoint - pn * pSigned);
                    }
                    return (JToken)planeResult;
                }

                // ComputeReferences must be on, or face.Reference comes back null and every face
                // is skipped below. Non-visible geometry is left out, and Fine detail is
                // requested.
                var geom = found.get_Geometry(new Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Fine,
                });
                if (geom == null)
                    throw new McpException(-32003, $"Element {elementId} has no geometry (Options.ComputeReferences returned null).", new JObject { ["kind"] = "NoGeometry" });

                var faces = new List<Face>();
                CollectFaces(geom, faces);

                // nearPoint is a HOST point; the per-face math below evaluates in the elements' own
                // coordinates (the link's), so a link-side search point goes back through the link transform.
                XYZ linkNearPoint = nearPoint == null ? null : (linkToHost == null ? nearPoint : linkToHost.Inverse.OfPoint(nearPoint));

                var scored = new List<Tuple<double, JObject>>();
                foreach (var face in faces)
                {
                    if (face.Reference == null) continue; // face without a reference; skip
                    bool planar = face is PlanarFace;
                    XYZ normal;
                    UV centerUV;
                    try
                    {
                        BoundingBoxUV bb = face.GetBoundingBox();
                        // centerUV is the middle of the face's UV box, not necessarily a point on
                        // the face. For example, U 0..4 and V 2..6 give (2, 4).
                        centerUV = new UV((bb.Min.U + bb.Max.U) * 0.5, (bb.Min.V + bb.Max.V) * 0.5);
                        // Planar faces use their fixed FaceNormal; other faces are evaluated at
                        // centerUV.
                        normal = planar ? ((PlanarFace)face).FaceNormal : face.ComputeNormal(centerUV);
                    }
                    catch { continue; } // degenerate face; skip

                    // OfVector applies only the rotation part of the transform. The result is
                    // re-normalised so the Z test below sees a unit vector.
                    XYZ hostNormal = linkToHost == null ? normal : linkToHost.OfVector(normal).Normalize();
                    // A face is dropped when |Z| of its normal is above 0.5, i.e. the normal
                    // points more than 30° up or down. A wall (Z=0) is kept; a 45° slope (Z≈0.707)
                    // is dropped.
                    if (verticalOnly && Math.Abs(hostNormal.Z) > 0.5)
                    {
                        continue; // up/down-facing
                    }

                    // Into the HOST document: a faceId computed against the link never resolves in host calls.
                    Reference reference = face.Reference;
                    if (linkInstance != null)
                    {
                        // A face whose reference cannot be lifted onto the link instance is left
                        // out rather than reported with an id that would not resolve.
                        try { reference = face.Reference.CreateLinkReference(linkInstance); }
                        catch { continue; }
                        if (reference == null) continue;
                    }
                    string faceId;
                    // The stable string is always built against the host document, including for
                    // link picks.
                    try { faceId = reference.ConvertToStableRepresentation(doc); }
                    catch { continue; }

                    // UV fields are ALWAYS {"u":..., "v":...}: lengths for planar faces, raw surface
                    // parameters for non-planar faces.
                    var desc = new JObject
                    {
                        ["faceId"] = faceId,
                        ["normal"] = McpGeom.Direction(hostNormal),
                        ["area"] = McpGeom.Area(face.Area),
                        ["isPlanar"] = planar,
                        ["centerUV"] = planar
                            ? (JToken)new JObject { ["u"] = McpGeom.Len(centerUV.U), ["v"] = McpGeom.Len(centerUV.V) }
                            : new JObject { ["u"] = centerUV.U, ["v"] = centerUV.V },
                    };
                    if (planar)
                    {
                        // Supporting plane of a planar face, in host coordinates for link picks.
                        try
                        {
                            var pf = (PlanarFace)face;
                            desc["plane"] = new JObject
                            {
                                ["origin"] = McpGeom.Point(ToHostPoint(pf.Origin, linkToHost)),
                                ["normal"] = McpGeom.Direction(hostNormal),
                            };
                        }
                        catch { }
                    }
                    // Center point and bbox in host coordinates, when available.
                    try { desc["centerPoint"] = McpGeom.Point(ToHostPoint(face.Evaluate(centerUV), linkToHost)); } catch { }
                    JObject wBBox = WorldBBox(face, linkToHost);
                    if (wBBox != null) desc["bbox"] = wBBox;
                    ElementId materialId = face.MaterialElementId;
                    if (materialId != null && materialId != ElementId.InvalidElementId) desc["materialId"] = materialId.GetIdValue();

                    // Without a nearPoint every score stays 0, and faces keep the order of the
                    // geometry walk.
                    double score = 0.0;
                    if (linkNearPoint != null)
                    {
                        IntersectionResult ir = null;
                        // Project returns null when the point has no projection onto this face.
                        // Such faces are dropped from the result, not just left unscored.
                        try { ir = face.Project(linkNearPoint); }
                        catch { }
                        if (ir == null)
                        {
                            continue; // can't project onto this face; skip
                        }
                        // The distance is measured in the element's own coordinates, i.e. link
                        // coordinates for link picks.
                        double dist = ir.Distance;
                        // maxDistance only takes effect together with nearPoint; without one it is
                        // ignored.
                        if (maxDistance != null && dist > maxDistance.Value)
                        {
                            continue;
                        }
                        desc["distanceToNearPoint"] = McpGeom.Len(dist);
                        desc["projectedPoint"] = McpGeom.Point(ToHostPoint(ir.XYZPoint, linkToHost));
                        score = dist;
                    }
                    scored.Add(Tuple.Create(score, desc));
                }

                // OrderBy is stable, so faces at equal distance keep their walk order.
                IEnumerable<JObject> ordered = linkNearPoint != null
                    ? scored.OrderBy(e => e.Item1).Select(e => e.Item2)
                    : scored.Select(e => e.Item2);
                var facesArray = new JArray(ordered.Cast<object>().ToArray());

                var result = new JObject
                {
                    ["elementId"] = elementId,
                    ["count"] = facesArray.Count,
                    ["faces"] = facesArray,
                };
                if (linkInstance != null)
                {
                    result["linkInstanceId"] = linkInstance.Id.GetIdValue();
                    result["linkedDocumentTitle"] = searchDoc.Title;
                    result["coordinates"] = "host"; // bboxes/points here are host/world; faceIds resolve in host calls
                }
                if (nearPoint != null) result["nearPoint"] = McpGeom.Point(nearPoint);
                if (verticalOnly) result["verticalOnly"] = true;
                return result;
            });
        }

        // Local point (link coordinates for link picks) -> host coordinates via toHost; identity when null.
        private static XYZ ToHostPoint(XYZ p, Transform toHost) => toHost == null ? p : toHost.OfPoint(p);

        private static JObject Xyz(XYZ p) => McpGeom.Point(p);

        /// <summary>Axis-aligned bbox of a face's triangulation mapped to host coordinates.</summary>
        private static JObject WorldBBox(Face face, Transform toHost)
        {
            try
            {
                var mesh = face.Triangulate();
                if (mesh == null || mesh.Vertices.Count == 0)
                {
                    return null;
                }

                // The sentinels never escape, because an empty vertex list has already returned
                // null.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (XYZ v in mesh.Vertices)
                {
                    XYZ hp = ToHostPoint(v, toHost);
                    if (hp.X < minX) minX = hp.X;
                    if (hp.Y < minY) minY = hp.Y;
                    if (hp.Z < minZ) minZ = hp.Z;
                    if (hp.X > maxX) maxX = hp.X;
                    if (hp.Y > maxY) maxY = hp.Y;
                    if (hp.Z > maxZ) maxZ = hp.Z;
                }

                return new JObject
                {
                    ["minXYZ"] = Xyz(new XYZ(minX, minY, minZ)),
                    ["maxXYZ"] = Xyz(new XYZ(maxX, maxY, maxZ)),
                };
            }
            catch { return null; /* face without tessellatable mesh — bbox optional */ }
        }

        /// <summary>Walks a geometry element recursively (instances included), collecting every Solid's faces.</summary>
        private static void CollectFaces(GeometryElement geom, List<Face> faces)
        {
            foreach (GeometryObject go in geom)
            {
                if (go is Solid solid)
                {
                    // Solids with no faces are skipped.
                    if (solid.Faces.Size > 0)
                    {
                        foreach (Face f in solid.Faces) faces.Add(f);
                    }
                    continue;
                }
                if (go is GeometryInstance inst)
                {
                    // GetInstanceGeometry yields the nested geometry already placed in the
                    // element's document coordinates, so no extra transform is applied. Curves,
                    // meshes and other objects are ignored.
                    CollectFaces(inst.GetInstanceGeometry(), faces);
                }
            }
        }
    }
}
