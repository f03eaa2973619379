/*
 * Lists the document's revisions as JSON, with the sheet numbers each one shows on by default and
 * its revision clouds when asked. Clouds and sheets are each gathered in one pass into tables
 * keyed by revision id. Revision.GetAllRevisionIds then drives the output, and each revision picks
 * up its entries from those tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListRevisionsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // args may be null; both flags then take their defaults.
            bool includeSheets = (bool?)args?["includeSheets"] ?? true;
            bool includeClouds = (bool?)args?["includeClouds"] ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                var doc = target.Document;

                // Clouds first - count cost is a filtered pass by RevisionId,
                // not O(clouds) per revision.
                var cloudsByRev = new Dictionary<ElementId, JArray>();
                if (includeClouds)
                    foreach (var cloud in new FilteredElementCollector(doc).OfClass(typeof(RevisionCloud)).Cast<RevisionCloud>())
                    {
                        // Clouds are grouped by revision; each cloud's sheet numbers are the
                        // sheets showing its owner view, or an empty array when the owner is not a
                        // view.
                        if (!cloudsByRev.TryGetValue(cloud.RevisionId, out var arr)) cloudsByRev[cloud.RevisionId] = arr = new JArray();
                        var view = doc.GetElement(cloud.OwnerViewId) as View;
                        arr.Add(new JObject
                        {
                            ["cloudId"] = cloud.Id.GetIdValue(),
                            ["viewId"] = cloud.OwnerViewId.GetIdValue(),
                            ["viewName"] = view?.Name,
                            ["sheetNumbers"] = view == null ? new JArray()
                                               : new JArray(SheetShared.SheetsShowing(doc, view).Select(s => (JToken)s.SheetNumber).ToArray()),
                        });
                    }

                // Sheets: what each revision shows on.
                var byRev = new Dictionary<ElementId, List<string>>();
                if (includeSheets)
                    foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                        foreach (var rid in s.GetAllRevisionIds())
                        {
                            // A sheet adds its number once for each revision id it returns.
                            if (!byRev.TryGetValue(rid, out var list)) byRev[rid] = list = new List<string>();
                            list.Add(s.SheetNumber);
                        }

                var arrOut = new JArray();
                foreach (var rid in Revision.GetAllRevisionIds(doc))
                {
                    // Ids that do not resolve to a Revision are skipped.
                    if (!(doc.GetElement(rid) is Revision r)) continue;
                    var j = SheetShared.RevisionJson(doc, r);
                    // A revision on no sheet gets an empty array; the numbers are ordered through
                    // McpSort.Names.
                    if (includeSheets) j["sheetNumbers"] = new JArray(McpSort.Names(byRev.TryGetValue(rid, out var l) ? l : new List<string>()).ToArray());
                    if (includeClouds) j["clouds"] = cloudsByRev.TryGetValue(rid, out var c) ? c : new JArray();
                    arrOut.Add(j);
                }
                return new JObject { ["count"] = arrOut.Count, ["revisions"] = arrOut };
            });
        }
    }
}
