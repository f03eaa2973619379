/*
 * Builds the JSON description of one or more Revit views for a tool call. ExecuteAsync checks the
 * id list and the graphics flag before dispatch. Inside RevitDispatcher.RunAsync it resolves the
 * document, turns the ids into views or falls back to the active view, and builds the sheet
 * placement map once. It then calls Describe for each view. Describe starts from
 * ViewContextShared.ViewInfo and adds sections by view kind. Many reads sit in empty catch blocks,
 * so a read that throws only drops its key and the rest of the description still returns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The read tool for a view: what it IS. Identity and type, template,
    /// detail level and display style, discipline and phase, crop, scope box,
    /// view range, 3D orientation and section box, where it is placed, its
    /// primary and dependent views, and optionally hidden categories and filters.
    /// </summary>
    static class DescribeViewTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            List<long> viewIds = ArgParse.ReadIdList(args?["viewIds"]);
            // The cap is checked before dispatch, so a request with 51 ids fails with -32602
            // without any Revit work.
            if (viewIds.Count > 50)
                throw new McpException(-32602, "viewIds: at most 50 per call.", null);
            // Only an explicit JSON true turns on the hidden-category and filter sections; a
            // missing or null value gives false.
            bool graphics = (bool?)args?["includeGraphics"] == true;

            // Every Revit API access stays inside this lambda; only argument parsing happens
            // before it.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                // Ids are resolved in the order given. An empty list means the active view, and
                // with no active view the call fails with -32003 and kind NoActiveView.
                List<View> views = viewIds.Count > 0
                    ? viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", true))
                        .ToList()
                    : new List<View>
                    {
                        uidoc.ActiveView
                            ?? throw new McpException(
                                -32003,
                                "No active view; pass viewIds.",
                                new JObject { ["kind"] = "NoActiveView" })
                    };

                // One placement map serves every view in the call, rather than a scan per view.
                Dictionary<ElementId, List<ViewToolsShared.Placement>> map =
                    ViewToolsShared.PlacementMap(doc);

                JObject result = new JObject { ["count"] = views.Count };
                // The active id passed down is null when there is no active view.
                result["views"] = new JArray(views
                    .Select(v => Describe(doc, v, uidoc.ActiveView?.Id, map, graphics))
                    .ToArray());
                // The flag and note tell the caller which view was described when it was picked
                // implicitly.
                if (viewIds.Count == 0)
                {
                    result["defaultedToActiveView"] = true;
                    result["note"] = $"No viewIds, so this is the ACTIVE view ('{views[0].Name}'). " +
                        "Pass viewIds for another.";
                }
                // The cast makes the lambda's return type match Task<JToken>.
                return (JToken)result;
            });
        }

        public static JObject Describe(Document doc, View v, ElementId activeId,
            Dictionary<ElementId, List<ViewToolsShared.Placement>> map, bool graphics)
        {
            // The full, non-compact ViewInfo is the base object, and later keys are added to or
            // overwrite it.
            JObject j = ViewContextShared.ViewInfo(v, activeId, compact: false);

            // The type keys appear only when the view's type element really is a ViewFamilyType.
            if (doc.GetElement(v.GetTypeId()) is ViewFamilyType vft)
            {
                j["viewFamilyTypeId"] = vft.Id.GetIdValue();
                j["viewFamilyTypeName"] = ViewToolsShared.NameOf(vft);
            }
            // Templates get no viewTemplate key. Other views get an explicit null when no template
            // is assigned, so an absent key and a null value mean different things.
            if (!v.IsTemplate)
            {
                ElementId tplId = v.ViewTemplateId;
                j["viewTemplate"] = ViewToolsShared.IsValidId(tplId)
                    ? (JToken)ViewToolsShared.IdName(doc.GetElement(tplId)) : JValue.CreateNull();
            }
            // The enum name is lowercased, so Medium becomes "medium". If the property throws, the
            // key is left out.
            try { j["detailLevel"] = v.DetailLevel.ToString().ToLowerInvariant(); } catch { }
            try { j["displayStyle"] = ViewToolsShared.DisplayStyleName(v.DisplayStyle); } catch { }

            // Discipline appears only when the parameter exists and holds a value.
            Parameter disc = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
            if (disc != null && disc.HasValue)
                j["discipline"] = ViewToolsShared.DisciplineName(disc.AsInteger());
            Parameter ph = v.get_Parameter(BuiltInParameter.VIEW_PHASE);
            // Phase and phase filter appear only when their parameter points at a valid element
            // id.
            if (ph != null && ViewToolsShared.IsValidId(ph.AsElementId()))
                j["phase"] = ViewToolsShared.IdName(doc.GetElement(ph.AsElementId()));
            Parameter pf = v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (pf != null && ViewToolsShared.IsValidId(pf.AsElementId()))
                j["phaseFilter"] = ViewToolsShared.IdName(doc.GetElement(pf.AsElementId()));

            // If any read in this block throws, the whole crop object is dropped, not just the one
            // field.
            try
            {
                var crop = new JObject
                {
                    ["active"] = v.CropBoxActive,
                    ["visible"] = v.CropBoxVisible,
                };
                Parameter anno = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                // The integer parameter becomes a boolean, true only for 1.
                if (anno != null) crop["annotationCropActive"] = (anno.AsInteger() == 1);
                if (v.CropBox != null) crop["cropRegion"] = ViewToolsShared.WorldHull(v.CropBox);
                j["crop"] = crop;
            }
            catch { }

            Parameter sb = v.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
            if (sb != null && ViewToolsShared.IsValidId(sb.AsElementId()))
                j["scopeBox"] = ViewToolsShared.IdName(doc.GetElement(sb.AsElementId()));

            // View range and underlay apply only to plan views.
            if (v is ViewPlan pv)
            {
                try
                {
                    PlanViewRange r = pv.GetViewRange();
                    var pr = new JObject();
                    // The four planes are always emitted in this fixed order under fixed keys.
                    foreach ((string plane, PlanViewPlane p) in new[]
                    {
                        ("top", PlanViewPlane.TopClipPlane), ("cutPlane", PlanViewPlane.CutPlane),
                        ("bottom", PlanViewPlane.BottomClipPlane), ("viewDepth", PlanViewPlane.ViewDepthPlane),
                    })
                    {
                        ElementId lid = r.GetLevelId(p);
                        // When the id is not a real Level, it is matched against the PlanViewRange
                        // sentinel ids and otherwise gives null. levelId is non-null only for a
                        // real level.
                        Level level = doc.GetElement(lid) as Level;
                        var entry = new JObject
                        {
                            ["level"] = level != null ? (JToken)level.Name
                                : lid == PlanViewRange.LevelAbove ? (JToken)"levelAbove"
                                : lid == PlanViewRange.LevelBelow ? (JToken)"levelBelow"
                                : lid == PlanViewRange.Unlimited ? (JToken)"unlimited"
                                : lid == PlanViewRange.Current ? (JToken)"viewLevel" : JValue.CreateNull(),
                            ["levelId"] = level != null ? (JToken)level.Id.GetIdValue() : JValue.CreateNull(),
                        };
                        // The offset for each plane is written through McpUnits under the key
                        // "offset".
                        McpUnits.SetNamedLength(entry, "offset", r.GetOffset(p));
                        pr[plane] = entry;
                    }
                    // A failure on any plane drops the whole viewRange, because the try wraps the
                    // loop.
                    j["viewRange"] = pr;
                }
                catch { }
                // Underlay has its own try, so its failure does not remove an already built view
                // range.
                try
                {
                    ElementId ub = pv.GetUnderlayBaseLevel();
                    j["underlayBaseLevel"] = ViewToolsShared.IsValidId(ub)
                        ? (JToken)ViewToolsShared.IdName(doc.GetElement(ub)) : JValue.CreateNull();
                }
                catch { }
            }
            if (v is View3D v3)
            {
                // isPerspective and sectionBox are read unguarded, while locked and orientation
                // are dropped if they throw.
                j["isPerspective"] = v3.IsPerspective;
                try { j["locked"] = v3.IsLocked; } catch { }
                try { j["orientation"] = Orientation3D.Describe(v3.GetOrientation()); } catch { }
                // box is null whenever the section box is inactive.
                j["sectionBox"] = new JObject
                {
                    ["active"] = v3.IsSectionBoxActive,
                    ["box"] = v3.IsSectionBoxActive
                        ? (JToken)ViewToolsShared.WorldHull(v3.GetSectionBox()) : JValue.CreateNull(),
                };
            }

            // Sheet placements and primary and dependent links are reported only for non-template
            // views.
            if (!v.IsTemplate)
            {
                j["placedOn"] = ViewToolsShared.PlacementsJson(doc, map, v.Id);
                try
                {
                    ElementId pid = v.GetPrimaryViewId();
                    if (ViewToolsShared.IsValidId(pid)) j["primaryViewId"] = pid.GetIdValue();
                    ICollection<ElementId> deps = v.GetDependentViewIds();
                    // dependentViewIds is omitted entirely when the view has none.
                    if (deps != null && deps.Count > 0)
                        j["dependentViewIds"] = McpJson.Ids(deps.Select(d => d.GetIdValue()));
                }
                catch { }
            }

            if (graphics)
            {
                var hidden = new JArray();
                // Each category in the document's settings is tried separately, so one that throws
                // does not stop the loop. A category is listed only if it can be hidden and is
                // hidden.
                foreach (Category cat in doc.Settings.Categories)
                {
                    try { if (v.CanCategoryBeHidden(cat.Id) && v.GetCategoryHidden(cat.Id)) hidden.Add(ViewFilterShared.CategoryKey(cat)); }
                    catch { }
                }
                j["hiddenCategories"] = hidden;
                var filters = new JArray();
                // One try covers the whole loop, so a failure part way keeps the filters already
                // added.
                try
                {
                    foreach (ElementId fid in v.GetFilters())
                        filters.Add(new JObject
                        {
                            ["filterId"] = fid.GetIdValue(),
                            ["name"] = ViewToolsShared.NameOf(doc.GetElement(fid)),
                            ["visible"] = v.GetFilterVisibility(fid),
                            ["enabled"] = v.GetIsFilterEnabled(fid),
                        });
                }
                catch { }
                j["filters"] = filters;
            }
            return j;
        }
    }
}
