/*
 * Lists the loaded FamilySymbols of the resolved document as JSON, either one entry per type or
 * grouped per family. Arguments are checked before the work is handed to RevitDispatcher, so a bad
 * detail or category fails without touching the model. Inside the dispatched callback the symbols
 * are narrowed by category, sorted by family then type name, filtered by case-insensitive
 * substring, and then either folded into per-family entries or emitted as capped symbol entries.
 * Totals keep counting past the cap so that the truncation block can report how much was left out.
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
    // Catalogs placeable FamilySymbols (types), with IDs for
    // place_family_instance. Optional filters narrow by category, family
    // name and type name.
    //
    // detail:
    //   "families" — one entry per FAMILY with its type count; the cheapest
    //                way to answer "what is loaded".
    //   "ids"      — symbolId + family/type name only.
    //   "standard" — (default) adds category, isActive and placementType.
    internal static class ListFamilySymbolsTool
    {
        private const int DefaultMax = 50;

        /// <summary>
        /// Argument errors are thrown synchronously, before any task exists; only the model read
        /// runs through RevitDispatcher.RunAsync.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) args = new JObject();
            string category = args.Value<string>("category");
            string familyNameMatch = args.Value<string>("familyNameFilter");
            string typeNameMatch = args.Value<string>("typeNameFilter");
            int maxResults = ArgParse.ReadMaxResults(args, DefaultMax);
            // A missing detail defaults to "standard", and trimming plus lower-casing lets " IDS "
            // match "ids".
            string detail = (args.Value<string>("detail") ?? "standard").Trim().ToLowerInvariant();
            if (detail != "families" && detail != "ids" && detail != "standard")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown detail '" + detail + "'. Use 'families' (one entry per FAMILY with its typeCount — the cheapest way to see what is loaded), 'ids' (symbolId + family/type name only), or 'standard' (default — adds category, isActive and placementType).");

            BuiltInCategory? bicFilter = null;
            if (!string.IsNullOrEmpty(category))
            {
                // Parsing ignores case, so "ost_doors" resolves to the same filter as "OST_Doors".
                if (!Enum.TryParse(category, true, out BuiltInCategory parsed))
                    throw new McpException(McpErrorCodes.InvalidParams, "Unknown BuiltInCategory '" + category + "'. Use enum names like OST_Doors, OST_LightingFixtures.");
                bicFilter = parsed;
            }

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                var col = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
                if (bicFilter.HasValue) col = col.OfCategory(bicFilter.Value);

                var symbols = new JArray();
                // Both collections compare family names ignoring case, so "Desk" and "desk" count
                // as one family; distinctFamilies keeps growing after the families dictionary
                // stops taking new entries.
                var families = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                var distinctFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int totalSymbols = 0;
                List<FamilySymbol> ordered;
                // Each sort key is read inside a try, so a symbol whose name throws sorts as an
                // empty string instead of aborting the whole listing.
                using (var nat = McpSort.New())
                    ordered = col.Cast<FamilySymbol>()
                        .OrderBy(x => { try { return x.FamilyName ?? ""; } catch { return ""; } }, nat)
                        .ThenBy(x => { try { return x.Name ?? ""; } catch { return ""; } }, nat)
                        .ToList();
                foreach (FamilySymbol sym in ordered)
                {
                    // The filter is a plain substring test, e.g. familyNameFilter "desk" keeps
                    // "Office Desk" and "Desk Lamp".
                    if (!string.IsNullOrEmpty(familyNameMatch))
                    {
                        string fn = sym.FamilyName ?? "";
                        if (fn.IndexOf(familyNameMatch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    if (!string.IsNullOrEmpty(typeNameMatch))
                    {
                        string tn = sym.Name ?? "";
                        if (tn.IndexOf(typeNameMatch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }

                    string catName;
                    if (sym.Category != null)
                    {
                        BuiltInCategory bic = sym.Category.GetBuiltInCategory();
                        // When the built-in category comes back as -1 its enum name would not
                        // identify anything, so the category's display name is used instead.
                        catName = (long)bic != -1 ? bic.ToString() : sym.Category.Name;
                    }
                    else catName = "(no category)";

                    string placement = "";
                    // If reading the placement type throws, placement stays empty rather than
                    // failing the call.
                    try { placement = sym.Family?.FamilyPlacementType.ToString() ?? ""; } catch { }

                    // Every symbol that passes the filters is counted here, before any cap, in all
                    // three modes.
                    totalSymbols++;
                    if (detail == "families")
                    {
                        string fam = sym.FamilyName ?? "";
                        distinctFamilies.Add(fam);
                        // Families already listed keep adding to typeCount after the cap is
                        // reached; only new families are refused. With maxResults 2 and families
                        // A, B, C, the output holds A and B while totalFamilyCount is 3.
                        if (families.TryGetValue(fam, out JObject entry))
                            entry["typeCount"] = (int)entry["typeCount"] + 1;
                        else if (families.Count < maxResults)
                            families[fam] = new JObject
                            {
                                ["familyName"] = fam,
                                ["category"] = catName,
                                ["placementType"] = placement,
                                ["typeCount"] = 1
                            };
                        continue;
                    }

                    // This uses continue, not break, so totalSymbols still counts the remaining
                    // matches for the truncation report.
                    if (symbols.Count >= maxResults) continue;
                    var obj = new JObject
                    {
                        ["symbolId"] = sym.Id.GetIdValue(),
                        ["familyName"] = sym.FamilyName ?? "",
                        ["typeName"] = sym.Name ?? ""
                    };
                    // The "ids" mode stops at the three base fields.
                    if (detail == "standard")
                    {
                        obj["category"] = catName;
                        obj["isActive"] = sym.IsActive;
                        obj["placementType"] = placement;
                    }
                    symbols.Add(obj);
                }

                if (detail == "families")
                {
                    // The entries are sorted by name again here because the order in which the
                    // dictionary yields its values is not something the code relies on.
                    var famSorted = new JArray(McpSort.ByName(families.Values, f => (string)f["familyName"]).ToArray());
                    var famOut = new JObject
                    {
                        ["detail"] = detail,
                        ["familyCount"] = famSorted.Count,
                        ["totalFamilyCount"] = distinctFamilies.Count,
                        ["symbolCount"] = totalSymbols,
                        ["families"] = famSorted
                    };
                    // The total is given as distinct families, not symbols, so truncation is
                    // reported in families.
                    ArgParse.AttachTruncation(famOut, distinctFamilies.Count, famSorted.Count, "Narrow with category / familyNameFilter.");
                    return famOut;
                }

                var outObj = new JObject
                {
                    ["detail"] = detail,
                    ["symbolCount"] = symbols.Count,
                    ["totalSymbolCount"] = totalSymbols,
                    ["symbols"] = symbols
                };
                ArgParse.AttachTruncation(outObj, totalSymbols, symbols.Count,
                    "Narrow with category, familyNameFilter or typeNameFilter — or use detail:'families' to see what is loaded without every type.");
                return outObj;
            });
        }
    }
}
