/*
 * Adds and removes nominal duct sizes for one duct shape in the project's duct size settings, and
 * reports what changed. The shape and the add/remove lists are checked before any Revit work.
 * Then, on the Revit dispatcher, the target document is resolved and every edit runs inside one
 * named write scope. Removals are applied before additions, and the size list is re-read after
 * each change. The reply always has added, removed and the resulting sizes, and has alreadyPresent
 * and notFound only when they are non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static class EditDuctSizesTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(-32602, "request is required.");

        string shapeArg = (args.Value<string>("shape")
            ?? throw new McpException(-32602, "shape is required: 'round', 'rectangular' or 'oval'.")).Trim().ToLowerInvariant();
        // Matching uses the trimmed, lower-cased text, so " Round " maps to Round, and the reply
        // echoes that normalized string.
        DuctShape shape = shapeArg switch
        {
            "round"       => DuctShape.Round,
            "rectangular" => DuctShape.Rectangular,
            "oval"        => DuctShape.Oval,
            _ => throw new McpException(-32602, "shape must be 'round', 'rectangular' or 'oval'.")
        };

        var add    = CurveTypeSizes.ReadNominals(args, "add", SpecTypeId.DuctSize);
        var remove = CurveTypeSizes.ReadNominals(args, "remove", SpecTypeId.DuctSize);
        // Both flags default to true when absent or null, and they apply to every size added in
        // this call.
        bool usedInSizeLists = args.Value<bool?>("usedInSizeLists") ?? true;
        bool usedInSizing    = args.Value<bool?>("usedInSizing")    ?? true;

        // An empty request is rejected here, before any document is touched or a transaction
        // opened.
        if (add.Count == 0 && remove.Count == 0)
            throw new McpException(-32602, "Nothing to change: pass add (or addInches / addMm) and/or remove " +
                "(or removeInches / removeMm).");

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;
            return McpWriteScope.Write(uiapp, doc, "Edit duct sizes", () =>
            {
                var settings = DuctSizeSettings.GetDuctSizeSettings(doc);
                // This is a local function, not a snapshot: each call reads the settings again, so
                // later lookups see sizes removed or added earlier in this call.
                IList<double> Sizes() => settings[shape].Cast<MEPSize>().Select(s => s.NominalDiameter).ToList();

                var added = new List<double>();
                var skipped = new List<double>();
                var removed = new List<double>();
                var notFound = new List<double>();

                // Removals go first.
                foreach (var wanted in remove)
                {
                    // Matching allows a tolerance of 0.0005 in the stored units, and the stored
                    // value that matched is the one removed and reported. For example, asking to
                    // remove 1.0 removes a stored 1.0003.
                    var hit = Sizes().Where(s => Math.Abs(s - wanted) < 0.0005)
                                     .Select(s => (double?)s).FirstOrDefault();
                    if (hit is null) { notFound.Add(wanted); continue; }
                    settings.RemoveSize(shape, hit.Value);
                    removed.Add(hit.Value);
                }

                foreach (var wanted in add)
                {
                    // Because removals run first, a size given in both lists is removed and then
                    // added back. A size repeated in add gives one added entry and one
                    // alreadyPresent entry, since the second check sees the first addition.
                    if (Sizes().Any(s => Math.Abs(s - wanted) < 0.0005))
                    { skipped.Add(wanted); continue; }
                    // The nominal value is used as the nominal, inner and outer diameter alike.
                    settings.AddSize(shape, new MEPSize(wanted, wanted, wanted, usedInSizeLists, usedInSizing));
                    added.Add(wanted);
                }

                // sizes is read after all edits and sorted ascending.
                var payload = new JObject
                {
                    ["shape"]   = shapeArg,
                    ["added"]   = MepCurveShared.SizeList(SpecTypeId.DuctSize, added),
                    ["removed"] = MepCurveShared.SizeList(SpecTypeId.DuctSize, removed),
                    ["sizes"]   = MepCurveShared.SizeList(SpecTypeId.DuctSize, Sizes().OrderBy(x => x))
                };
                if (skipped.Count > 0) payload["alreadyPresent"] = MepCurveShared.SizeList(SpecTypeId.DuctSize, skipped);
                if (notFound.Count > 0) payload["notFound"] = MepCurveShared.SizeList(SpecTypeId.DuctSize, notFound);
                return payload;
            });
        });
    }
}
