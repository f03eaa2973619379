using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// What the text tools share: the text an annotation shows, the elements that show text, where an element is
/// placed, and how often a string occurs in a text.
/// </summary>
internal static class TextSearchShared
{
    /// <summary>The text a text note or tag shows; null for anything else or when it cannot be read.</summary>
    public static string TextOf(Element e)
    {
        // Reading TagText can throw, and the catch turns that into null.
        try
        {
            if (e is TextNote note) return note.Text;
            if (e is IndependentTag tag) return tag.TagText;
            if (e is SpatialElementTag spatialTag) return spatialTag.TagText;
        }
        catch { }
        return null;
    }

    public static string KindOf(Element e) =>
        e is TextNote ? "textNote" : e is IndependentTag || e is SpatialElementTag ? "tag" : "other";

    /// <summary>Every text note, tag and room / space / area tag in the document.</summary>
    public static IEnumerable<Element> TextElements(Document doc)
    {
        // Lazy: each collector runs only when enumeration reaches it, and every enumeration runs
        // them again.
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(TextNote))) yield return e;
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag))) yield return e;
        // Room, space and area tags are not IndependentTag, so they are gathered by category and
        // kept only when they are SpatialElementTag.
        var spatialTagCats = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_RoomTags,
            BuiltInCategory.OST_MEPSpaceTags,
            BuiltInCategory.OST_AreaTags
        };
        foreach (Element e in new FilteredElementCollector(doc)
                     .WherePasses(new ElementMulticategoryFilter(spatialTagCats))
                     .WhereElementIsNotElementType())
            if (e is SpatialElementTag) yield return e;
    }

    /// <summary>Adds the element's owner view and the sheets it appears on to `o`.</summary>
    public static void AddLocation(Document doc, Element e,
        Dictionary<ElementId, List<ViewToolsShared.Placement>> map, JObject o)
    {
        static JObject SheetOf(ViewSheet sheet) => new JObject
        {
            ["sheetId"] = sheet.Id.GetIdValue(),
            ["sheetNumber"] = sheet.SheetNumber,
            ["sheetName"] = sheet.Name
        };

        var onSheets = new JArray();
        try
        {
            // An element with no owner view still gets an empty onSheets, so callers can rely on
            // the key.
            if (!(doc.GetElement(e.OwnerViewId) is View view))
            {
                o["onSheets"] = onSheets;
                return;
            }

            o["ownerViewId"] = view.Id.GetIdValue();
            o["ownerViewName"] = view.Name;
            o["ownerViewType"] = view.ViewType.ToString();
            // A note drawn on a sheet lists that sheet. Otherwise the sheets come from the
            // placement map for its owner view.
            if (view is ViewSheet sheet)
                onSheets.Add(SheetOf(sheet));
            else if (map.TryGetValue(view.Id, out var placements))
                foreach (var placement in placements)
                    if (doc.GetElement(placement.SheetId) is ViewSheet placedOn)
                        onSheets.Add(SheetOf(placedOn));
        }
        catch { }
        // Always written, even after an exception; the fields and sheets set so far are kept.
        o["onSheets"] = onSheets;
    }

    /// <summary>How many times `find` occurs in `text`, without overlaps.</summary>
    public static int Count(string text, string find, bool matchCase)
    {
        // An empty find must return here, since IndexOf("") matches at the same index every time
        // and the loop would never end.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return 0;
        // Ordinal comparison, with no culture rules; ignoring case only folds letter case.
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var count = 0;
        var index = 0;
        while ((index = text.IndexOf(find, index, comparison)) >= 0)
        {
            count++;
            // Moving past the whole match counts without overlaps: "AAAA" holds "AA" twice.
            index += find.Length;
        }
        return count;
    }
}
