using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Revit-backed helpers shared by the annotation (tag) tools: view resolution, visibility probes,
/// already-tagged lookups, spatial tag placement and tag orientation.
/// </summary>
internal static class AnnotationShared
{
    /// <summary>
    /// Throws when <paramref name="view"/> is a 3D view whose orientation is not locked; any other view passes.
    /// </summary>
    public static void RequireLocked3D(View view, string what)
    {
        if (view is not View3D v) return;
        bool locked = true;
        // If IsLocked throws, the view is let through as though it were locked.
        try { locked = v.IsLocked; } catch { /* treated as locked */ }
        if (locked) return;

        throw new McpException(-32003,
            $"{what} can only go in a 3D view whose orientation is locked, and '{v.Name}' is not. Lock it with "
            + $"edit_views op edit locked:true (Revit's Save Orientation and Lock View), then call this again.",
            new Newtonsoft.Json.Linq.JObject
            {
                ["kind"] = "View3DNotLocked",
                ["viewId"] = v.Id.GetIdValue(),
            });
    }

    /// <summary>
    /// The view named by <paramref name="viewId"/>, or the default view when none is given; a view template is refused.
    /// </summary>
    public static View ResolveView(UIDocument uidoc, long? viewId)
    {
        var doc = uidoc.Document;
        View view;
        if (viewId != null)
        {
            if (doc.GetElement(viewId.Value.MakeElementId()) is not View v)
            {
                throw new McpException(-32002,
                    $"viewId {viewId.Value} is not a View (got {Describe(doc, viewId.Value)}).",
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "NotAView" });
            }
            view = v;
        }
        else
        {
            var active = DocumentTarget.DefaultView(uidoc);
            if (active == null)
            {
                throw new McpException(-32003,
                    "No active view; pass viewId.", new Newtonsoft.Json.Linq.JObject { ["kind"] = "NoActiveView" });
            }
            view = active;
        }
        // Applies both to a view named by viewId and to the default view.
        if (view.IsTemplate)
        {
            throw new McpException(-32003,
                $"View '{view.Name}' is a view template and cannot host annotations. "
                + "Pass a graphical view's viewId.",
                new Newtonsoft.Json.Linq.JObject { ["kind"] = "ViewIsTemplate" });
        }
        return view;
    }

    // ===== shared =============================================================================

    /// <summary>Every non-type element currently shown in <paramref name="view"/>, as ids; empty when the collector fails.</summary>
    public static HashSet<ElementId> ElementsShownIn(Document doc, View view)
    {
        var shown = new HashSet<ElementId>();
        try
        {
            // A failing collector is swallowed, so callers cannot tell a failure from a view that
            // shows nothing.
            foreach (var id in new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType().ToElementIds())
            {
                shown.Add(id);               // ids overload: no element is materialised
            }
        }
        catch { }
        return shown;
    }

    /// <summary>
    /// The candidates that are visible in a plan only through its underlay: the underlay is switched off inside a
    /// transaction that is always rolled back, and every candidate no longer shown is returned.
    /// Any failure, or an empty probe result, gives an empty set.
    /// </summary>
    public static HashSet<ElementId> UnderlayOnly(
        Document doc, View view, ICollection<ElementId> candidates)
    {
        var result = new HashSet<ElementId>();
        // Only plans have an underlay to switch off. With no candidates there is nothing to test.
        if (view is not ViewPlan plan || candidates.Count == 0) return result;

        ElementId baseLevel;
        try { baseLevel = plan.GetUnderlayBaseLevel(); }
        catch { return result; }
        // A plan with no underlay base level has nothing that could be visible only through one.
        if (baseLevel == null || baseLevel == ElementId.InvalidElementId) return result;

        HashSet<ElementId> shown = null;
        Transaction txn = null;
        SubTransaction sub = null;
        try
        {
            // A plain Transaction cannot start while the document is already modifiable, so a
            // SubTransaction is used then. Either way it is rolled back in finally, so the
            // underlay setting is never left changed.
            if (doc.IsModifiable) { sub = new SubTransaction(doc); sub.Start(); }
            else { txn = new Transaction(doc, "Probe underlay"); txn.Start(); }
            plan.SetUnderlayBaseLevel(ElementId.InvalidElementId);
            // Regenerates so the collector sees the view as it is without the underlay.
            doc.Regenerate();
            shown = ElementsShownIn(doc, view);
        }
        catch { shown = null; }
        finally
        {
            // Rolls back before disposing, and only when the transaction started and has not
            // ended.
            try { if (sub != null && sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); } catch { /* best effort */ }
            try { if (txn != null && txn.HasStarted() && !txn.HasEnded()) txn.RollBack(); } catch { /* best effort */ }
            sub?.Dispose();
            txn?.Dispose();
        }

        // If nothing showed, every candidate would wrongly count as underlay-only, so an empty
        // probe gives an empty result instead.
        if (shown == null || shown.Count == 0) return result;       // genuinely empty, or unobservable

        foreach (var id in candidates)
        {
            if (!shown.Contains(id)) result.Add(id);
        }
        return result;
    }

    /// <summary>Distinct categories of the given elements that are hidden in this view.</summary>
    public static List<Category> HiddenCategoriesOf(Document doc, View view, IEnumerable<Element> elements)
    {
        var result = new List<Category>();
        var seen = new HashSet<ElementId>();
        foreach (var el in elements)
        {
            Category c = null;
            try { c = el?.Category; } catch { }
            // Elements with no category are skipped, and each category is tested only once.
            if (c == null || !seen.Add(c.Id)) continue;
            try
            {
                // GetCategoryHidden is asked only when the view lets the category be hidden.
                if (view.CanCategoryBeHidden(c.Id) && view.GetCategoryHidden(c.Id)) result.Add(c);
            }
            catch { }
        }
        return result;
    }

    public static string CategoryKeys(IEnumerable<Category> cats) =>
        "[" + string.Join(", ", cats.Select(c => $"'{ViewFilterShared.CategoryKey(c)}'")) + "]";

    /// <summary>A note naming the view's template when one is applied, otherwise an empty string.</summary>
    public static string TemplateNote(Document doc, View view)
    {
        try
        {
            // The note starts with a space so it can be appended straight onto a sentence.
            if (view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId)
            {
                return $" on its view template '{doc.GetElement(view.ViewTemplateId)?.Name}' (id {view.ViewTemplateId.GetIdValue()}), which controls this view's graphics";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Element ids already tagged in this view — so tag-everything skips them instead of stacking a second tag on top.
    /// </summary>
    public static HashSet<ElementId> TaggedIn(Document doc, View view, bool excludeKeynotes = false)
    {
        var tagged = new HashSet<ElementId>();
        try
        {
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)))
            {
                if (excludeKeynotes && KeynoteShared.IsKeynoteTag(tag)) continue;
                // Only ids in this document are collected, so tags on linked elements mark
                // nothing.
                foreach (var id in tag.GetTaggedLocalElementIds()) tagged.Add(id);
            }
        }
        catch { }

        // Room, space and area tags are not IndependentTags; map each to the room, space or area it tags.
        try
        {
            var builtIns = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_MEPSpaceTags, BuiltInCategory.OST_AreaTags,
            };
            foreach (Element e in new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(builtIns)).WhereElementIsNotElementType())
            {
                ElementId host = null;
                if (e is RoomTag room) host = room.TaggedLocalRoomId;
                else if (e is SpaceTag space) host = space.Space?.Id;
                else if (e is AreaTag area) host = area.Area?.Id;
                // Tags whose room, space or area is missing or invalid add nothing.
                if (host != null && host != ElementId.InvalidElementId) tagged.Add(host);
            }
        }
        catch { }

        return tagged;
    }

    /// <summary>
    /// Places a space, room or area tag at <paramref name="point"/> in <paramref name="view"/>, with an optional leader
    /// and a vertical orientation when <paramref name="mode"/> asks for it. Throws when no matching tag family is loaded
    /// or Revit places no tag.
    /// </summary>
    public static SpatialElementTag CreateSpatialTag(
        Document doc, View view, SpatialElement sp, XYZ point, bool leader, string mode)
    {
        // Anything that is neither a Space nor an Area is treated as a room.
        var category = sp is Space ? BuiltInCategory.OST_MEPSpaceTags
                     : sp is Area  ? BuiltInCategory.OST_AreaTags
                     : BuiltInCategory.OST_RoomTags;

        var available = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol)).OfCategory(category);
        // Checked before creating, so the error names the category and how to load a family.
        if (!available.Any())
        {
            throw new System.InvalidOperationException(
                $"no {(category == BuiltInCategory.OST_MEPSpaceTags ? "space" : category == BuiltInCategory.OST_AreaTags ? "area" : "room")} tag family is loaded "
                + $"(list_family_symbols category {category}; load one with manage_families op load_file).");
        }

        // Only X and Y are used; the point's Z is dropped.
        var uv = new UV(point.X, point.Y);
        SpatialElementTag tag;
        if (sp is Space space)
        {
            tag = doc.Create.NewSpaceTag(space, uv, view);
        }
        else if (sp is Room room)
        {
            tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), uv, view.Id);
        }
        else if (sp is Area area)
        {
            // An area tag needs an area plan.
            if (view is not ViewPlan areaPlan || areaPlan.ViewType != ViewType.AreaPlan)
            {
                throw new System.InvalidOperationException(
                    "an area tag can only go in an area plan.");
            }
            // The area plan is passed as the view the tag goes in.
            tag = doc.Create.NewAreaTag(areaPlan, area, uv);
        }
        else
        {
            throw new System.InvalidOperationException(
                $"Revit has no tag for a {sp.GetType().Name}.");
        }

        if (tag == null)
        {
            throw new System.InvalidOperationException(
                "Revit placed no tag (a space or room tag needs a plan or section that shows it).");
        }

        // A leader is only ever added here, never removed.
        if (leader) tag.HasLeader = true;
        if (string.Equals(mode, "vertical", System.StringComparison.OrdinalIgnoreCase))
        {
            tag.TagOrientation = SpatialElementTagOrientation.Vertical;
        }
        return tag;
    }

    /// <summary>
    /// horizontal, vertical, or alongElement: alongElement gives a vertical tag when the element's straight location line
    /// runs more up the view than across it, and a horizontal tag otherwise.
    /// </summary>
    public static TagOrientation Orientation(Element e, View view, string mode)
    {
        if (string.Equals(mode, "vertical", System.StringComparison.OrdinalIgnoreCase))
            return TagOrientation.Vertical;
        if (!string.Equals(mode, "alongElement", System.StringComparison.OrdinalIgnoreCase))
            return TagOrientation.Horizontal;

        try
        {
            // Only straight location lines count; arcs, points and elements without a location get
            // horizontal.
            if (e.Location is LocationCurve lc && lc.Curve is Line line)
            {
                var dir = line.Direction;
                var across = System.Math.Abs(dir.DotProduct(view.RightDirection));   // horizontal in screen
                var upDown = System.Math.Abs(dir.DotProduct(view.UpDirection));      // vertical in screen
                // When both components are equal, such as for a 45° line, the tag stays
                // horizontal.
                if (upDown > across) return TagOrientation.Vertical;                  // reads up the view
            }
        }
        catch { /* falls back to horizontal */ }
        return TagOrientation.Horizontal;
    }

    /// <summary>Where a tag's leader points: LocationPoint.Point, then the middle of a LocationCurve's parameter range, and the centre of the element's bounding box in this view as a fallback.</summary>
    public static XYZ TagPoint(Element e, View view)
    {
        try
        {
            var loc = e.Location;
            if (loc is LocationPoint lp) return lp.Point;
            if (loc is LocationCurve lc && lc.Curve != null)
            {
                // With normalized set to true, 0.5 is the middle of the parameter range, which is
                // the midpoint for a line.
                return lc.Curve.Evaluate(0.5, true);
            }
        }
        catch { /* elements without a usable location fall back to the bounding box */ }

        try
        {
            var bb = e.get_BoundingBox(view);
            // Example: a box from (0,0,0) to (4,2,0) gives (2,1,0).
            if (bb != null) return (bb.Min + bb.Max) * 0.5;
        }
        catch { /* nothing to tag this on */ }

        // An element with no location and no box in this view gets the origin.
        return XYZ.Zero;
    }

    /// <summary>Human label for an element, tolerant of the handful of element classes without a Name.</summary>
    public static string SafeName(Element e)
    {
        // Reading Name can throw for some elements, so any failure gives an empty string.
        try { return e?.Name ?? ""; } catch { return ""; }
    }

    public static string Describe(Document doc, long id)
    {
        var e = doc.GetElement(id.MakeElementId());
        if (e == null) return "no such element";
        return e.GetType().Name + " '" + SafeName(e) + "'";
    }
}
