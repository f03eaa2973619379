/*
 * Builds Revit views of one requested kind inside a transaction the caller already holds.
 * CreateViews lowercases the kind and switches on it. Each branch picks a view family type through
 * ResolveType, reads its own arguments, and adds each new view and its pending name to two
 * parallel lists. One loop then sets the scale, template and name on every view, and the result
 * reports the type used and the new ids. Any bad argument throws McpException with InvalidParams
 * or Refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class CreateViewTool
    {
        /// <summary>
        /// Makes the views of one kind inside the caller's transaction: a plan per level of `levelIds` (or `levelId`),
        /// a section along `from` → `to` between `bottom` and `top` and `depth` deep, an elevation looking `look`
        /// (north, south, east or west) from `point` in a plan, a callout of `parentViewId` over `region` {min, max},
        /// or a 3D view, optionally turned to `orientation` and boxed by `sectionBox`. A `{level}` token in `name` is
        /// the level's name. Returns the new views' ids under `_ids`.
        /// </summary>
        static JObject CreateViews(Document doc, UIDocument uidoc, JObject args, string kind, long? vftId, string vftName,
            string name, int? scale, long? templateId, JArray notes)
        {
            // Matching on the lowercased kind means "floorPlan", "FloorPlan" and "floorplan" all
            // select the same branch.
            string k = kind.ToLowerInvariant();
            View template = null;
            if (templateId != null)
            {
                template = ViewToolsShared.RequireView(doc, templateId.Value, "viewTemplateId", allowTemplate: true);
                // RequireView with allowTemplate accepts ordinary views as well as templates, so
                // this check is what rejects a plain view.
                if (!template.IsTemplate)
                    throw new McpException(McpErrorCodes.InvalidParams, $"viewTemplateId {templateId.Value} ('{template.Name}') is a view, not a view template.",
                        new JObject { ["kind"] = "NotATemplate" });
            }

            // made and names stay index-aligned because every branch adds exactly one name per
            // view; a null name leaves Revit's default name.
            var made = new List<View>();
            var names = new List<string>();
            ViewFamilyType vft;
            switch (k)
            {
                case "floorplan":
                case "ceilingplan":
                case "structuralplan":
                {
                    var family = k == "floorplan" ? ViewFamily.FloorPlan : k == "ceilingplan" ? ViewFamily.CeilingPlan : ViewFamily.StructuralPlan;
                    vft = ResolveType(doc, family, vftId, vftName);
                    var levelIds = ArgParse.ReadIdList(args["levelIds"]);
                    // levelId is appended to levelIds, so both may be given together.
                    if (args["levelId"] != null) levelIds.AddRange(ArgParse.ReadIdList(args["levelId"]));
                    if (levelIds.Count == 0)
                        throw new McpException(McpErrorCodes.InvalidParams, $"{kind} needs levelIds: the levels to make a plan of (list_levels lists them).");
                    // The limit counts entries before Distinct, so repeated ids count toward
                    // MaxViews.
                    if (levelIds.Count > MaxViews)
                        throw new McpException(McpErrorCodes.InvalidParams, $"levelIds: at most {MaxViews} per call.");
                    // The first id that is not a Level throws, before any plan has been created.
                    var levels = levelIds.Distinct().Select(id => doc.GetElement(id.MakeElementId()) as Level
                        ?? throw new McpException(McpErrorCodes.InvalidParams, $"levelIds entry {id} is not a level.",
                            new JObject { ["kind"] = "NotALevel", ["id"] = id })).ToList();
                    bool token = name != null && name.IndexOf("{level}", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (name != null && !token && levels.Count > 1)
                        notes.Add("name has no {level} token, so each plan is named '<name> - <level>'.");
                    foreach (Level level in levels)
                    {
                        made.Add(ViewPlan.Create(doc, vft.Id, level.Id));
                        // With name "Plan" and levels L1 and L2 the names are "Plan - L1" and
                        // "Plan - L2". With one level the name stays "Plan", and "{level} Plan"
                        // gives "L1 Plan".
                        names.Add(name == null ? null : token ? ReplaceToken(name, "{level}", level.Name)
                            : levels.Count > 1 ? name + " - " + level.Name : name);
                    }
                    break;
                }
                case "section":
                {
                    vft = ResolveType(doc, ViewFamily.Section, vftId, vftName);
                    XYZ from = ArgParse.ReadPoint(args["from"], "from", required: true);
                    XYZ to = ArgParse.ReadPoint(args["to"], "to", required: true);
                    // Only the plan direction counts; the Z of from and to is dropped here, and
                    // the mid point below sits at Z 0.
                    var flat = new XYZ(to.X - from.X, to.Y - from.Y, 0);
                    if (flat.GetLength() < 1e-6)
                        throw new McpException(McpErrorCodes.InvalidParams, "from and to must be apart in plan: the section line runs between them.");
                    var (lo, hi) = DefaultHeights(doc);
                    double bottom = ArgParse.ReadNamedLength(args, "bottom") ?? lo;
                    double top = ArgParse.ReadNamedLength(args, "top") ?? hi;
                    // Without depth, the section reaches 10 internal length units behind its line.
                    double depth = ArgParse.ReadNamedLength(args, "depth") ?? 10;
                    if (top <= bottom || depth <= 0)
                        throw new McpException(McpErrorCodes.InvalidParams, "top must be above bottom, and depth more than 0.");
                    XYZ dir = flat.Normalize();
                    // For from (0,0) to (10,0), dir is +X and toViewer is X × Z = -Y. The section
                    // looks toward -toViewer, which is +Y.
                    XYZ toViewer = dir.CrossProduct(XYZ.BasisZ);
                    string look = args.Value<string>("look");
                    if (look != null)
                    {
                        XYZ want = CompassVector(look.Trim().ToLowerInvariant())
                            ?? throw new McpException(McpErrorCodes.InvalidParams, $"look '{look}' is not north, south, east or west.");
                        // The section looks away from its viewer; turn it round when it faces the other way.
                        if (toViewer.Negate().DotProduct(want) < 0) { dir = dir.Negate(); toViewer = toViewer.Negate(); }
                    }
                    // For from (0,0) to (10,0), half is 5 and mid is (5,0,0), so the box spans X
                    // from -5 to 5.
                    double half = flat.GetLength() / 2;
                    var mid = new XYZ((from.X + to.X) / 2, (from.Y + to.Y) / 2, 0);
                    var box = new BoundingBoxXYZ
                    {
                        Transform = new Transform(Transform.Identity) { Origin = mid, BasisX = dir, BasisY = XYZ.BasisZ, BasisZ = toViewer },
                        Min = new XYZ(-half, bottom, -depth),
                        Max = new XYZ(half, top, 0),
                    };
                    made.Add(ViewSection.CreateSection(doc, vft.Id, box));
                    names.Add(name);
                    break;
                }
                case "elevation":
                {
                    vft = ResolveType(doc, ViewFamily.Elevation, vftId, vftName);
                    string look = (args.Value<string>("look") ?? "").Trim().ToLowerInvariant();
                    // These are the marker's slot indexes: west 0, north 1, east 2, south 3. A
                    // missing look becomes "" and gets -1.
                    int index = look == "west" ? 0 : look == "north" ? 1 : look == "east" ? 2 : look == "south" ? 3 : -1;
                    if (index < 0)
                        throw new McpException(McpErrorCodes.InvalidParams, "An elevation needs look: north, south, east or west (the way it looks).");
                    XYZ point = ArgParse.ReadPoint(args["point"], "point", required: true);
                    ViewPlan plan = ResolveHostPlan(doc, uidoc, args.Value<long?>("planViewId"));
                    // The marker gets scale 96 when none is given; a given scale is also set on
                    // the view in the final loop.
                    var marker = ElevationMarker.CreateElevationMarker(doc, vft.Id, point, scale ?? 96);
                    made.Add(marker.CreateElevation(doc, plan.Id, index));
                    names.Add(name);
                    notes.Add($"The elevation marker sits in plan '{plan.Name}'.");
                    break;
                }
                case "callout":
                {
                    long parentId = args.Value<long?>("parentViewId")
                        ?? throw new McpException(McpErrorCodes.InvalidParams, "A callout needs parentViewId: the plan or section it details.");
                    View parent = ViewToolsShared.RequireView(doc, parentId, "parentViewId");
                    if (!(args["region"] is JObject region))
                        throw new McpException(McpErrorCodes.InvalidParams, "A callout needs region {min, max}: the corners it details, in the model.");
                    var (min, max) = ViewToolsShared.ReadBox(region, "region");
                    // A callout of a plan takes the family of the parent plan's type. Any other
                    // parent, or a plan whose type lookup fails, uses the Detail family.
                    ViewFamily family = parent is ViewPlan && doc.GetElement(parent.GetTypeId()) is ViewFamilyType pt ? pt.ViewFamily : ViewFamily.Detail;
                    vft = ResolveType(doc, family, vftId, vftName);
                    made.Add(ViewSection.CreateCallout(doc, parent.Id, vft.Id, min, max));
                    names.Add(name);
                    break;
                }
                case "threed":
                case "3d":
                {
                    vft = ResolveType(doc, ViewFamily.ThreeDimensional, vftId, vftName);
                    View3D v3 = View3D.CreateIsometric(doc, vft.Id);
                    if (args["sectionBox"] is JObject sb)
                    {
                        var (min, max) = ViewToolsShared.ReadBox(sb, "sectionBox");
                        // The box is stored first and then turned on; setting it alone would leave
                        // it inactive.
                        v3.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
                        v3.IsSectionBoxActive = true;
                    }
                    // An orientation given as JSON null is treated like no orientation.
                    if (args["orientation"] != null && args["orientation"].Type != JTokenType.Null)
                        Orientation3D.Apply(v3, args["orientation"]);
                    made.Add(v3);
                    names.Add(name);
                    break;
                }
                default:
                    // An unknown kind throws before any view exists, so nothing is half-made.
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"kind '{kind}' is not floorPlan, ceilingPlan, structuralPlan, section, elevation, callout or threeD.");
            }

            for (int i = 0; i < made.Count; i++)
            {
                View v = made[i];
                // Perspective 3D views skip the scale; every other view takes the requested scale.
                if (scale.HasValue && !(v is View3D && ((View3D)v).IsPerspective)) v.Scale = scale.Value;
                if (template != null) ViewToolsShared.AssignTemplate(doc, v, template.Id);
                // Blank or whitespace names are skipped, so those views keep the name Revit gave
                // them.
                if (!string.IsNullOrWhiteSpace(names[i])) ViewToolsShared.SetName(v, names[i]);
            }

            // vft is set in every branch that does not throw, so it always names the type the
            // views were made with.
            return new JObject
            {
                ["kind"] = kind,
                ["viewFamilyType"] = ViewToolsShared.IdName(vft),
                ["createdCount"] = made.Count,
                ["_ids"] = McpJson.Ids(made.Select(v => v.Id.GetIdValue())),
            };
        }

        /// <summary>The view family type by id or name, else the first of the family; one of another family is refused.</summary>
        static ViewFamilyType ResolveType(Document doc, ViewFamily family, long? vftId, string vftName)
        {
            // The candidate list is built first so that each error message below can list the
            // valid types of this family.
            var types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == family).ToList();
            if (vftId != null)
            {
                // An id wins over a name. An id that is not a ViewFamilyType, or is one of another
                // family, is refused rather than replaced.
                var t = doc.GetElement(vftId.Value.MakeElementId()) as ViewFamilyType;
                if (t == null || t.ViewFamily != family)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"viewFamilyTypeId {vftId.Value} is not a {family} view type. Those are: {string.Join(", ", types.Select(x => $"{x.Name} ({x.Id.GetIdValue()})"))}.",
                        new JObject { ["kind"] = "WrongViewFamilyType" });
                return t;
            }
            // Names are trimmed and compared ignoring case; the first match in collector order is
            // taken.
            if (!string.IsNullOrWhiteSpace(vftName))
                return types.FirstOrDefault(t => string.Equals(t.Name, vftName.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new McpException(McpErrorCodes.InvalidParams,
                        $"viewFamilyTypeName '{vftName}' is not a {family} view type. Those are: {string.Join(", ", types.Select(x => x.Name))}.",
                        new JObject { ["kind"] = "WrongViewFamilyType" });
            // With neither id nor name, the first type of the family in collector order is used.
            // Having no type at all is Refused, not InvalidParams.
            return types.FirstOrDefault()
                ?? throw new McpException(McpErrorCodes.Refused, $"This project has no {family} view type.", new JObject { ["kind"] = "NoViewFamilyType" });
        }
    }
}
