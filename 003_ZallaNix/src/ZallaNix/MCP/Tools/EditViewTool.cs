using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Changes the controls of EXISTING views — "Extents" (crop region, scope box, view range),
/// the section box, orientation and lock of 3D views, "Identity Data" (name, view template),
/// "Phasing" (phase, phase filter), "Graphics" (scale, detail level, display style, discipline)
/// and "Underlay" (base level).
///
/// The other view tools CREATE views; this one edits what exists. Views and boxes are resolved
/// before anything is written; a setting Revit refuses is reported per view instead of aborting
/// the rest of the call.
/// </summary>
internal static class EditViewTool
{
    /// <summary>Every key this tool acts on — all of them optional, but at least one is required.</summary>
    private static readonly string[] SettingKeys =
    {
        "name", "scale", "detailLevel", "displayStyle", "discipline",
        "phaseId", "phaseFilterId", "viewTemplateId", "applyTemplateId",
        "cropBoxActive", "cropBoxVisible", "annotationCropActive",
        "cropRegion", "cropToElementIds", "scopeBoxId", "viewRange", "sectionBox", "sectionBoxToElementIds", "sectionBoxActive",
        "underlayBaseLevelId", "orientation",
        "locked",
    };

    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null)
            throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

        List<long> viewIds = ArgParse.RequireElementIds(args, "viewIds");
        if (viewIds.Count > 200)
            throw new McpException(McpErrorCodes.InvalidParams,
                "viewIds: at most 200 per call.");

        // A key sent as an explicit JSON null still counts as a setting here, because the indexer
        // returns a null-typed token rather than C# null. Only keys missing from the request are
        // ignored.
        if (!SettingKeys.Any(k => args[k] is not null))
            throw new McpException(McpErrorCodes.InvalidParams,
                "Nothing to change: pass at least one setting (" + string.Join(", ", SettingKeys) + ").");

        if (args["name"] is not null && viewIds.Count != 1)
            throw new McpException(McpErrorCodes.InvalidParams,
                "name can only be set on one view at a time.");

        if (args["cropRegion"] is not null && args["cropToElementIds"] is not null)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Pass cropRegion OR cropToElementIds, not both.");

        if (args["sectionBox"] is not null && args["sectionBoxToElementIds"] is not null)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Pass sectionBox OR sectionBoxToElementIds, not both.");

        // These checks need no document, so a malformed request is rejected before any work is
        // dispatched to Revit.
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            UIDocument uiDoc = DocumentTarget.Resolve(uiapp, args);
            Document doc = uiDoc.Document;
            // The same margin, 2 when "margin" is absent, pads both cropToElementIds and
            // sectionBoxToElementIds.
            double defaultMargin = ArgParse.ReadNamedLength(args, "margin") ?? 2;

            // Resolved and validated BEFORE any write, so one bad id fails the whole call.
            var views = viewIds.Distinct()
                .Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", allowTemplate: true))
                .ToList();
            (XYZ min, XYZ max)? crop = null, section = null;
            if (args["cropRegion"] is JObject cropObj)
                crop = ViewToolsShared.ReadBox(cropObj, "cropRegion");
            else if (args["cropToElementIds"] is not null)
                crop = ViewToolsShared.ElementsBox(doc,
                    ArgParse.RequireElementIds(args, "cropToElementIds"), defaultMargin, "cropToElementIds");
            if (args["sectionBox"] is JObject sectionObj)
                section = ViewToolsShared.ReadBox(sectionObj, "sectionBox");
            else if (args["sectionBoxToElementIds"] is not null)
                section = ViewToolsShared.ElementsBox(doc,
                    ArgParse.RequireElementIds(args, "sectionBoxToElementIds"), defaultMargin, "sectionBoxToElementIds");

            // One write scope covers every view and setting. Refused settings are caught inside it
            // by Try, so they never escape the scope.
            return McpWriteScope.Write(uiapp, doc, "Edit view", () =>
            {
                var results = new JArray();
                // This counts refused settings across all views, not views with a failure. Two
                // refusals on one view add 2.
                int failedCount = 0;
                // Viewport titles are re-floated after the scale change so long level names fit
                // the new title width instead of overlapping a neighbouring view. On by default;
                // pass fitViewportTitles:false to keep the spots a script may have placed.
                bool fitTitles = ((bool?)args["fitViewportTitles"]) ?? true;
                // A section-box change on a view that hides elements one by one (an isolate) can
                // bring more elements into the box, and Revit shows them. Default (false): the
                // edit succeeds, the newcomers are reported and a note says how to hide them.
                // true hides them with the same HideElements call, so the isolate stays intact.
                bool hideNewlyShown = ((bool?)args["hideNewlyShown"]) ?? false;

                foreach (View v in views)
                {
                    var applied = new JArray();
                    var failed = new JArray();
                    var extra = new JObject();

                    // A setting Revit refuses (read-only, unsupported, value the view type does not
                    // allow) is collected per setting instead of aborting the whole batch — the rest of
                    // the settings on this view and every other view still go through.
                    void Try(string key, System.Action act)
                    {
                        // Only a missing key is skipped. An explicit JSON null reaches the action,
                        // which is how viewTemplateId:null, scopeBoxId:null and
                        // underlayBaseLevelId:null clear their value.
                        if (args[key] is null) return;
                        // A key is listed as applied only when its action returns without
                        // throwing.
                        try { act(); applied.Add(key); }
                        catch (McpException mex) { failed.Add(new JObject { ["setting"] = key, ["reason"] = mex.Message }); }
                        catch (System.Exception ex) { failed.Add(new JObject { ["setting"] = key, ["reason"] = Reason(doc, v, ex) }); }
                    }

                    // ---- Identity data ----
                    // Order first: assigning a template rewrites the parameters it controls, so any
                    // parameter setting in the same call has to land after it, not be overwritten by it.
                    Try("viewTemplateId", () =>
                    {
                        // An explicit null or a non-positive id removes the template.
                        JToken tplToken = args["viewTemplateId"]!;
                        // JSON null maps to 0, so null, 0 and negative ids all take the removal
                        // path.
                        long tplId = tplToken.Type == JTokenType.Null ? 0 : tplToken.Value<long>();
                        if (tplId <= 0)
                        {
                            v.ViewTemplateId = ElementId.InvalidElementId;
                            return;
                        }
                        ViewToolsShared.AssignTemplate(doc, v, tplId.MakeElementId());
                    });
                    Try("applyTemplateId", () =>
                    {
                        // Templates are allowed through RequireView so the IsTemplate check below
                        // can give its own message.
                        View tpl = ViewToolsShared.RequireView(doc,
                            args["applyTemplateId"]!.Value<long>(), "applyTemplateId", allowTemplate: true);
                        if (!tpl.IsTemplate)
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"applyTemplateId {tpl.Id.GetIdValue()} is not a view template.");
                        // This copies the template's parameter values onto the view once, without
                        // assigning the template as the view's template.
                        v.ApplyViewTemplateParameters(tpl);
                    });
                    Try("name", () => ViewToolsShared.SetName(v, args["name"]!.Value<string>()));

                    // ---- Graphics ----
                    Try("scale", () =>
                    {
                        // Zero and negative scales are rejected before the view is touched.
                        int scale = args["scale"]!.Value<int>();
                        if (scale <= 0)
                            throw new McpException(McpErrorCodes.InvalidParams, "scale must be a positive integer.");
                        // Capture before the scale change: afterwards the tags already sit at
                        // their new size, which would make this view's own titles look too
                        // small and get them stretched.
                        List<ViewportTitles.Before> titleBefore =
                            fitTitles && !v.IsTemplate ? ViewportTitles.Capture(doc, v) : null;
                        v.Scale = scale;
                        if (titleBefore is not null && titleBefore.Count > 0)
                        {
                            // Regenerate so the tags' new sizes are known before resizing them.
                            doc.Regenerate();
                            JArray moved = ViewportTitles.Fit(titleBefore);
                            // The key is only added when at least one title moved, so the per-view
                            // entry stays unchanged otherwise.
                            if (moved.Count > 0) extra["viewportTitlesFitted"] = moved;
                        }
                    });
                    Try("detailLevel", () => v.DetailLevel = ViewToolsShared.ParseDetailLevel(args["detailLevel"]!.Value<string>()));
                    Try("displayStyle", () => v.DisplayStyle = ViewToolsShared.ParseDisplayStyle(args["displayStyle"]!.Value<string>()));
                    Try("discipline", () => SetParam(v, BuiltInParameter.VIEW_DISCIPLINE,
                        p => p.Set(ViewToolsShared.ParseDiscipline(args["discipline"]!.Value<string>()))));

                    // ---- Phasing ----
                    Try("phaseId", () =>
                    {
                        ElementId phaseId = args["phaseId"]!.Value<long>().MakeElementId();
                        if (doc.GetElement(phaseId) is not Phase)
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"phaseId {phaseId.GetIdValue()} is not a phase (list_phases).");
                        SetParam(v, BuiltInParameter.VIEW_PHASE, p => p.Set(phaseId));
                    });
                    Try("phaseFilterId", () =>
                    {
                        ElementId filterId = args["phaseFilterId"]!.Value<long>().MakeElementId();
                        if (doc.GetElement(filterId) is not PhaseFilter)
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"phaseFilterId {filterId.GetIdValue()} is not a phase filter.");
                        SetParam(v, BuiltInParameter.VIEW_PHASE_FILTER, p => p.Set(filterId));
                    });

                    // ---- Extents ----
                    // Pass null or a non-positive id to un-scope.
                    Try("scopeBoxId", () =>
                    {
                        JToken sbToken = args["scopeBoxId"]!;
                        long sbId = sbToken.Type == JTokenType.Null ? 0 : sbToken.Value<long>();
                        // An id of 0 or less becomes InvalidElementId, which removes the scope box
                        // from the view.
                        ElementId sbEl = sbId <= 0 ? ElementId.InvalidElementId : sbId.MakeElementId();
                        if (sbId > 0)
                        {
                            Element el = doc.GetElement(sbEl);
                            // A scope box is recognised by its category. A missing element or an
                            // element without a category fails the same way as the wrong category.
                            if (el?.Category is null ||
                                (long)el.Category.GetBuiltInCategory() != (long)BuiltInCategory.OST_VolumeOfInterest)
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"scopeBoxId {sbId} is not a scope box.");
                        }
                        SetParam(v, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, p => p.Set(sbEl));
                    });
                    // Both crop keys share the box computed before the write. The earlier
                    // either-or check ensures only one of them runs.
                    Try("cropRegion", () => ViewToolsShared.SetCropToWorldBox(v, crop!.Value.min, crop.Value.max));
                    Try("cropToElementIds", () => ViewToolsShared.SetCropToWorldBox(v, crop!.Value.min, crop.Value.max));
                    Try("cropBoxActive", () => v.CropBoxActive = args["cropBoxActive"]!.Value<bool>());
                    Try("cropBoxVisible", () => v.CropBoxVisible = args["cropBoxVisible"]!.Value<bool>());
                    Try("annotationCropActive", () => SetParam(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE,
                        p => p.Set(args["annotationCropActive"]!.Value<bool>() ? 1 : 0)));
                    Try("viewRange", () => SetViewRange(doc, RequirePlan(v, "viewRange"), args["viewRange"] as JObject));

                    // ---- Underlay (plan views only) ----
                    Try("underlayBaseLevelId", () =>
                    {
                        var plan = RequirePlan(v, "underlayBaseLevelId");
                        JToken ulToken = args["underlayBaseLevelId"]!;
                        long levelId = ulToken.Type == JTokenType.Null ? 0 : ulToken.Value<long>();
                        // Only positive ids are checked. 0, negative and null clear the underlay
                        // instead.
                        if (levelId > 0 && doc.GetElement(levelId.MakeElementId()) is not Level)
                            throw new McpException(McpErrorCodes.InvalidParams, $"underlayBaseLevelId {levelId} is not a level.");
                        plan.SetUnderlayBaseLevel(levelId <= 0 ? ElementId.InvalidElementId : levelId.MakeElementId());
                    });

                    // ---- 3D camera / section box ----
                    Try("sectionBox", () =>
                    {
                        View3D v3 = Require3D(v, "sectionBox");
                        var box = new BoundingBoxXYZ { Min = section!.Value.min, Max = section.Value.max };
                        // Captured before the box change so the elements it brings into view can be reported.
                        HashSet<ElementId> shownBefore = ShownBeforeBoxChange(doc, v3, box);
                        v3.SetSectionBox(box);
                        v3.IsSectionBoxActive = true; // a restored box does nothing while the checkbox is off
                        if (shownBefore is not null) NewlyShown(doc, v3, shownBefore, hideNewlyShown, extra);
                    });
                    Try("sectionBoxToElementIds", () =>
                    {
                        View3D v3 = Require3D(v, "sectionBox");
                        var box = new BoundingBoxXYZ { Min = section!.Value.min, Max = section.Value.max };
                        HashSet<ElementId> shownBefore = ShownBeforeBoxChange(doc, v3, box);
                        v3.SetSectionBox(box);
                        v3.IsSectionBoxActive = true;
                        if (shownBefore is not null) NewlyShown(doc, v3, shownBefore, hideNewlyShown, extra);
                    });
                    Try("sectionBoxActive", () =>
                    {
                        View3D v3 = Require3D(v, "sectionBoxActive");
                        bool show = args["sectionBoxActive"]!.Value<bool>();
                        HashSet<ElementId> shownBefore = null;
                        // A capture is only taken when the active state actually changes. Turning
                        // the box off passes null, so only the old box bounds the check.
                        if (show != v3.IsSectionBoxActive)
                            shownBefore = ShownBeforeBoxChange(doc, v3, show ? v3.GetSectionBox() : null);
                        v3.IsSectionBoxActive = show;
                        if (shownBefore is not null) NewlyShown(doc, v3, shownBefore, hideNewlyShown, extra);
                    });
                    // Applied after the section box above.
                    Try("orientation", () =>
                    {
                        View3D v3 = Require3D(v, "orientation");
                        if (v3.IsLocked)
                        {
                            // An explicit locked:false with it is a real request to unlock; anything
                            // else an error, not an implicit unlock the caller did not ask for.
                            if (args["locked"] is not null && !args["locked"]!.Value<bool>())
                                v3.Unlock();
                            else
                                throw new System.InvalidOperationException(
                                    "the view is locked; pass locked:false with it (and locked:true to lock it again afterwards would need a second call), or unlock it first");
                        }
                        extra["orientation"] = Orientation3D.Apply(v3, args["orientation"]);
                    });

                    // ---- Locking (3D views only) ----
                    Try("locked", () =>
                    {
                        View3D v3 = Require3D(v, "locked");
                        if (args["locked"]!.Value<bool>())
                        {
                            // Each branch first checks the current state, so locked:true on a
                            // locked view and locked:false on an unlocked one change nothing and
                            // are still reported as applied.
                            if (!v3.IsLocked) v3.SaveOrientationAndLock();
                        }
                        else if (v3.IsLocked)
                        {
                            v3.Unlock();
                        }
                    });

                    failedCount += failed.Count;
                    var entry = new JObject
                    {
                        ["viewId"] = v.Id.GetIdValue(),
                        ["viewName"] = ViewToolsShared.NameOf(v),
                        ["applied"] = applied,
                    };
                    // "failed" appears only when something was refused. Keys gathered in extra
                    // (viewportTitlesFitted, orientation, newlyShown) sit beside "applied" in the
                    // same entry.
                    if (failed.Count > 0) entry["failed"] = failed;
                    foreach (var prop in extra.Properties()) entry[prop.Name] = prop.Value;
                    results.Add(entry);
                }

                var result = new JObject
                {
                    ["viewCount"] = views.Count,
                    ["failedCount"] = failedCount,
                    ["views"] = results,
                };
                if (failedCount > 0)
                    result["note"] =
                        "Settings listed under failed were not changed on that view; the others were. " +
                        "A setting its view template controls can only change on the template " +
                        "(pass the template's id) or after removing the template (viewTemplateId:null).";
                return result;
            });
        });
    }

    /// <summary>
    /// When a 3D view with an active section box hides elements one by one (an isolate), a change
    /// of its box can bring elements into view that nothing hides. Returns the elements currently
    /// shown BEFORE the change, or null when the view is a template, has no active section box,
    /// or hides nothing within the old and new boxes.
    /// </summary>
    private static HashSet<ElementId>? ShownBeforeBoxChange(Document doc, View3D v3, BoundingBoxXYZ? newBox)
    {
        // Templates show no elements, so no capture is attempted for them.
        if (v3.IsTemplate) return null;
        BoundingBoxXYZ oldBox = null;
        // A box that cannot be read is handled like an inactive one: no capture and no newcomer
        // report.
        try { if (v3.IsSectionBoxActive) oldBox = v3.GetSectionBox(); }
        catch { /* unreadable old box: treated as no box */ }
        if (oldBox is null) return null;
        var pts = new List<XYZ>();
        foreach (BoundingBoxXYZ b in new[] { oldBox, newBox })
        {
            if (b is null) continue;
            XYZ mn = b.Min, mx = b.Max;
            // Corners are taken through the box transform so both boxes are compared in model
            // coordinates. Each box adds 8 points, 16 when both exist.
            Transform t = b.Transform ?? Transform.Identity;
            foreach (double x in new[] { mn.X, mx.X })
                foreach (double y in new[] { mn.Y, mx.Y })
                    foreach (double z in new[] { mn.Z, mx.Z })
                        pts.Add(t.OfPoint(new XYZ(x, y, z)));
        }
        // The hull is the axis-aligned box around all corners. An old box with X from 0 to 10 and
        // a new one from 5 to 20 give a hull from 0 to 20.
        var hull = new Outline(
            new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
            new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        bool anyHidden;
        try
        {
            // This only asks whether anything inside the hull is hidden in the view. An element
            // whose hidden state cannot be read counts as not hidden, and a failing collector
            // skips the report altogether.
            anyHidden = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WhereElementIsViewIndependent()
                .WherePasses(new BoundingBoxIntersectsFilter(hull))
                .Any(e => { try { return e.IsHidden(v3); } catch { return false; } });
        }
        catch { return null; }
        // When something is hidden, the full set of elements shown now is returned for comparison
        // after the change.
        return anyHidden ? AnnotationShared.ElementsShownIn(doc, v3) : null;
    }

    /// <summary>
    /// Lists the model elements visible in <paramref name="v3"/> that are NOT in
    /// <paramref name="before"/> and reports them in <paramref name="extra"/>. With
    /// <paramref name="hide"/> it hides them (same HideElements call the isolate uses, so the
    /// isolate stays intact); otherwise a note says how to hide them.
    /// </summary>
    private static void NewlyShown(Document doc, View3D v3, HashSet<ElementId> before, bool hide, JObject extra)
    {
        // Regeneration makes the shown set reflect the new section box.
        doc.Regenerate();
        HashSet<ElementId> after = AnnotationShared.ElementsShownIn(doc, v3);
        var newly = after
            .Where(id => !before.Contains(id))
            .Where(id =>
            {
                Element e = doc.GetElement(id);
                // Only model elements that belong to no single view are reported or hidden.
                // Annotation and view-specific elements are left alone.
                return e is not null && !e.ViewSpecific && e.Category is not null &&
                    e.Category.CategoryType == CategoryType.Model;
            })
            .ToList();
        if (newly.Count == 0) return;
        var info = new JObject
        {
            ["count"] = newly.Count,
            ["elementIds"] = McpJson.Ids(newly.Take(100).Select(id => id.GetIdValue())),
        };
        if (hide)
        {
            // A specific element may refuse to be hidden; the rest still go.
            List<ElementId> hideable = newly
                .Where(id =>
                {
                    // An element whose CanBeHidden throws is treated as not hideable rather than
                    // failing the setting.
                    try { return doc.GetElement(id)!.CanBeHidden(v3); }
                    catch { return false; }
                })
                .ToList();
            if (hideable.Count > 0) v3.HideElements(hideable);
            // "hidden" is true even when no element could be hidden. hiddenCount tells the two
            // cases apart.
            info["hidden"] = true;
            info["hiddenCount"] = hideable.Count;
            info["note"] =
                $"The view hides elements one by one (an applied isolate), so the {hideable.Count} element(s) " +
                "the new section box brought in were hidden too.";
        }
        else
        {
            info["hidden"] = false;
            info["note"] =
                $"The view hides elements one by one (an isolate applied with hide_isolate applyPermanently), " +
                $"but the new section box brought in {newly.Count} element(s) that nothing hides, so they show now. " +
                "Hide them with op graphics hideElementIds (these elementIds), or repeat this edit with hideNewlyShown:true.";
        }
        extra["newlyShown"] = info;
    }

    /// <summary>
    /// The reason reported for a refused setting; names the view template that may control it.
    /// </summary>
    private static string Reason(Document doc, View v, Exception ex)
    {
        string reason = ex.Message;
        // The template is named only for a non-template view that has a valid template assigned.
        if (!v.IsTemplate && ViewToolsShared.IsValidId(v.ViewTemplateId))
            reason = reason + " (view template '" + ViewToolsShared.NameOf(doc.GetElement(v.ViewTemplateId)) +
                "' may control this setting)";
        return reason;
    }

    /// <summary>
    /// Sets one built-in parameter, failing with a reason instead of a NullReferenceException or a
    /// silent no-op: a template-controlled parameter answers IsReadOnly, and a view type the
    /// parameter does not exist on (e.g. phasing on a 3D view) comes back null.
    /// </summary>
    private static void SetParam(View v, BuiltInParameter bip, System.Action<Parameter> set)
    {
        // get_Parameter returns null when the view type does not carry this parameter.
        Parameter p = v.get_Parameter(bip);
        if (p is null)
            throw new McpException(McpErrorCodes.InvalidState,
                $"View '{v.Name}' ({v.ViewType}) has no such setting.");
        if (p.IsReadOnly)
            throw new McpException(McpErrorCodes.InvalidState,
                $"It is read-only on '{v.Name}'" +
                (v.ViewTemplateId is not null && v.ViewTemplateId != ElementId.InvalidElementId
                    ? " — its view template controls it."
                    : "."));
        set(p);
    }

    private static ViewPlan RequirePlan(View v, string key)
    {
        if (v is not ViewPlan plan)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"{key} applies to plan views only ('{v.Name}' is {v.ViewType}).");
        return plan;
    }

    private static View3D Require3D(View v, string key)
    {
        if (v is not View3D v3)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"{key} applies to 3D views only ('{v.Name}' is {v.ViewType}).");
        return v3;
    }

    private static void SetViewRange(Document doc, ViewPlan plan, JObject? o)
    {
        if (o is null) throw new McpException(McpErrorCodes.InvalidParams, "viewRange must be an object.");

        // The current range is read, changed plane by plane and written back once. Planes and
        // offsets not given keep their values.
        PlanViewRange vr = plan.GetViewRange();
        void Plane(PlanViewPlane pl, string offStem, string? levelKey)
        {
            // The level is checked before it is assigned.
            if (levelKey is not null && o[levelKey] is not null)
            {
                // For a plane, the level is assigned before the offset, so the offset given
                // applies relative to the new level.
                ElementId lid = o.Value<long>(levelKey).MakeElementId();
                if (doc.GetElement(lid) is not Level)
                    throw new McpException(McpErrorCodes.InvalidParams, $"viewRange.{levelKey} is not a level.");
                vr.SetLevelId(pl, lid);
            }
            double? off = ArgParse.ReadNamedLength(o, offStem);
            if (off is not null) vr.SetOffset(pl, off.Value);
        }

        Plane(PlanViewPlane.TopClipPlane, "topOffset", "topLevelId");
        // The cut plane takes only an offset; its level cannot be changed through this call.
        Plane(PlanViewPlane.CutPlane, "cutPlaneOffset", null);
        Plane(PlanViewPlane.BottomClipPlane, "bottomOffset", "bottomLevelId");
        Plane(PlanViewPlane.ViewDepthPlane, "viewDepthOffset", "viewDepthLevelId");

        plan.SetViewRange(vr);
    }
}
