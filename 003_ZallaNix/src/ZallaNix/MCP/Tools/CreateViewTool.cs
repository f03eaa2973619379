/*
 * Handles a create-view request by checking kind, scale and the other arguments before any Revit
 * work, then resolving the target document on the Revit dispatcher and running CreateViews inside
 * a write scope titled "Create view". CreateViews returns a JSON object with an internal "_ids"
 * list of new views. That list is turned into a "views" array of per-view info, and sections also
 * get their look direction, compass name, world crop and cut line. If requested, the first new
 * view is made active, the outcome is reported, and any notes CreateViews collected are attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>create_view</c> — creates floor, ceiling and structural plans, sections, elevations, callouts and 3D views.
    /// </summary>
    internal static partial class CreateViewTool
    {
        /// <summary>Upper bound on the views one call may create.</summary>
        private const int MaxViews = 100;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // Kind is trimmed, and a missing or blank kind fails before dispatch, so bad input
            // never opens a write.
            string kind     = (args.Value<string>("kind") ?? "").Trim();
            if (kind.Length == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "kind is required: floorPlan, ceilingPlan, structuralPlan, section, elevation, callout or threeD.");
            string name     = args.Value<string>("name");
            var vftId       = args.Value<long?>("viewFamilyTypeId");
            string vftName  = args.Value<string>("viewFamilyTypeName");
            long? templateId= args.Value<long?>("viewTemplateId");
            int? scale      = args.Value<int?>("scale");
            // Scale is optional, but when given, zero or a negative value is rejected here rather
            // than reaching the view.
            if (scale.HasValue && scale.Value <= 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "scale must be a positive integer (e.g. 96 for 1/8\"=1'-0\").");
            bool activate   = args.Value<bool?>("activate") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The same args object is read again on the Revit thread, where it selects which
                // open document the views go into.
                var uidoc   = DocumentTarget.Resolve(uiapp, args);
                var doc     = uidoc.Document;
                var notes   = new JArray();

                // CreateViews fills notes as a side channel, and they are returned only when at
                // least one was added.
                var data = McpWriteScope.Write(uiapp, doc, "Create view",
                    () => CreateViews(doc, uidoc, args, kind, vftId, vftName, name, scale, templateId, notes));
                // The internal "_ids" array of long ids becomes element ids, and the key is
                // removed so it never reaches the caller.
                var ids  = ((JArray)data["_ids"]).Select(t => DmExtensions.MakeElementId((long)t)).ToList();
                data.Remove("_ids");

                bool activated = false;
                // Only the first created view is a candidate, and nothing is tried when activation
                // wasn't asked for or no view was made.
                if (activate && ids.Count > 0)
                {
                    try
                    {
                        using (new SuppressRevitDialogs(uiapp))
                            uidoc.ActiveView = (View)doc.GetElement(ids[0]);
                        // Success is read back from the active view instead of being assumed, and
                        // any exception leaves activated false.
                        activated = uidoc.ActiveView?.Id == ids[0];
                    }
                    catch { }
                }

                // View info is built after activation, so the active-view id passed to ViewInfo
                // reflects the switch.
                var views = new JArray(ids.Select(id =>
                {
                    var nv   = (View)doc.GetElement(id);
                    var info = ViewContextShared.ViewInfo(nv, uidoc.ActiveView?.Id, includeSettings: false);
                    AddLookInfo(info, nv);
                    return info;
                }));
                data["views"] = new JArray(views.ToArray());

                // The "activated" key appears only when activation was requested, so its absence
                // means it wasn't asked for.
                if (activate) data["activated"] = activated;
                if (notes.Count > 0) data["notes"] = notes;
                return data;
            });
        }

        /// <summary>
        /// North is +Y and east is +X. The match is case-sensitive, and any other string gives
        /// null.
        /// </summary>
        static XYZ CompassVector(string look)
        {
            switch (look)
            {
                case "north": return XYZ.BasisY;
                case "south": return XYZ.BasisY.Negate();
                case "east":  return XYZ.BasisX;
                case "west":  return XYZ.BasisX.Negate();
                default:      return null;
            }
        }

        /// <summary>
        /// Adds the direction a section or elevation looks in, its compass name, its crop in world coordinates and its cut line.
        /// </summary>
        static void AddLookInfo(JObject info, View v)
        {
            // Only ViewSection instances get look info, and any failure below is swallowed, so
            // fields already written stay in info.
            if (!(v is ViewSection)) return;
            try
            {
                // ViewDirection points toward the viewer, so its negation is the direction the
                // view looks into the model.
                XYZ look = v.ViewDirection.Negate();
                info["lookDirection"] = McpGeom.Direction(look);
                string c = CompassName(look);
                if (c != null) info["looks"] = c;

                BoundingBoxXYZ crop = v.CropBox;
                if (crop != null)
                {
                    info["cropWorld"] = ViewToolsShared.WorldHull(crop);
                    // cut line: the crop's lower edge at its maximum Z, in world coordinates.
                    Transform tf = crop.Transform;
                    // The segment runs from crop Min.X to Max.X along Min.Y at Max.Z in the crop's
                    // own frame, and is then mapped to world.
                    double cutZ = crop.Max.Z;
                    info["cutLine"] = new JObject
                    {
                        ["start"] = McpGeom.Point(tf.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, cutZ))),
                        ["end"]   = McpGeom.Point(tf.OfPoint(new XYZ(crop.Max.X, crop.Min.Y, cutZ)))
                    };
                }
            }
            catch { }
        }

        static string CompassName(XYZ d)
        {
            // A look with no horizontal part has no compass point.
            if (Math.Abs(d.X) < 1e-6 && Math.Abs(d.Y) < 1e-6) return null; // straight up or down has no compass point
            double deg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;     // East = 0
            string[] names = { "east", "northeast", "north", "northwest", "west", "southwest", "south", "southeast" };
            // The angle is normalised to 0–360, divided into 45° sectors, and wrapped with % 8.
            // For example, (1,-1,0) gives -45 → 315 → 7 → "southeast", and 350° gives 7.78 → 8 → 0
            // → "east". Math.Round sends ties to even, so 22.5° gives 0, "east".
            int q = (int)Math.Round(((deg % 360) + 360) % 360 / 45.0) % 8;
            return names[q];
        }

        /// <summary>
        /// Every occurrence is replaced regardless of case, restarting the search from the start of
        /// the new string each time. For example, ("Level {LEVEL}", "{level}", "2") gives "Level
        /// 2".
        /// </summary>
        static string ReplaceToken(string s, string token, string value)
        {
            int i;
            while ((i = s.IndexOf(token, StringComparison.OrdinalIgnoreCase)) >= 0)
                s = s.Substring(0, i) + value + s.Substring(i + token.Length);
            return s;
        }

        /// <summary>
        /// The range pads the lowest level elevation by 4 below and the highest by 20 above, in
        /// Revit internal feet. A level whose elevation can't be read counts as 0. For example,
        /// levels at 0 and 12 give (-4, 32), and no levels at all give (-4, 20).
        /// </summary>
        static (double min, double max) DefaultHeights(Document doc)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => { try { return l.ProjectElevation; } catch { return 0.0; } }).ToList();
            if (levels.Count == 0) return (-4.0, 20.0);
            return (levels.Min() - 4.0, levels.Max() + 20.0);
        }

        /// <summary>
        /// The host plan is chosen in order: an explicit planViewId, which must be a plan; then the
        /// active non-template plan of any plan type; then the first non-template floor plan the
        /// collector finds; otherwise the call fails.
        /// </summary>
        static ViewPlan ResolveHostPlan(Document doc, UIDocument uidoc, long? planViewId)
        {
            if (planViewId != null)
            {
                var v = ViewToolsShared.RequireView(doc, planViewId.Value, "planViewId", includeTemplates: false);
                if (!(v is ViewPlan p))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"planViewId {planViewId.Value} ('{v.Name}') is not a plan view.",
                        new JObject { ["kind"] = "NotAPlanView" });
                return p;
            }
            if (uidoc.ActiveView is ViewPlan active && !active.IsTemplate) return active;

            var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
            if (plan == null)
                throw new McpException(McpErrorCodes.InvalidFieldValue,
                    "An elevation marker needs a plan view to sit in, and this project has none; pass planViewId.",
                    new JObject { ["kind"] = "NoPlanView" });
            return plan;
        }
    }
}
