/*
 * Builds the parameter table for a family document. Validate checks the detail and kind arguments
 * and throws an invalid-params error that names the allowed values. Build reads the same three
 * arguments with the same defaults but rejects nothing: an unrecognised detail reads as standard,
 * and an unrecognised kind matches only a parameter whose kind equals it, so without Validate a
 * mistyped kind yields an empty table. Build walks every family parameter and drops those that
 * fail the kind or name filter. Survivors become table rows or, for parameters with a
 * hidden-family rule, withheld entries that carry setting guidance.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shapes <c>list_family_parameters</c>' parameter table: filters the family's parameters by kind and by name, and withholds the parameters the product manages itself, pointing at how to set them instead.
    /// </summary>
    internal static class FamilyParameterTable
    {
        /// <summary>
        /// These keys are read from the request and also echoed in error messages and the
        /// filteredNote text, so renaming one changes what callers must send.
        /// </summary>
        public const string DetailArg = "parameterDetail";
        public const string KindArg = "parameterKind";
        public const string NameFilterArg = "parameterNameFilter";

        /// <summary>
        /// Rejects an unknown detail or kind up front, so a caller that mistypes one is told the valid values instead of quietly getting an empty table.
        /// </summary>
        public static void Validate(JObject args)
        {
            // Null args or an absent key both default to "standard", and Trim lets " complete "
            // pass.
            var raw = args == null ? null : args.Value<string>(DetailArg);
            if (raw == null) { raw = "standard"; }
            var detail = raw.Trim();

            if (!detail.Equals("standard", StringComparison.OrdinalIgnoreCase)
                && !detail.Equals("complete", StringComparison.OrdinalIgnoreCase))
                throw new McpException(-32602, $"Unknown {DetailArg} '{detail}'. Use 'standard' or 'complete'.");

            var rawKind = args == null ? null : args.Value<string>(KindArg);
            if (rawKind == null) { rawKind = "all"; }
            var kind = rawKind.Trim();
            // The match is case-insensitive, so "BUILTIN" passes here and reaches KindMatches with
            // that spelling unchanged.
            if (!new[] { "all", "userCreated", "builtIn", "shared", "family" }.Any(k => k.Equals(kind, StringComparison.OrdinalIgnoreCase)))
                throw new McpException(-32602, $"Unknown {KindArg} '{kind}'. Use 'all', 'userCreated', 'builtIn', 'shared' or 'family'.");
        }

        public static JObject Build(Document famDoc, FamilyType target, JObject args)
        {
            var rawDetail = args == null ? null : args.Value<string>(DetailArg);
            if (rawDetail == null) { rawDetail = "standard"; }
            // Anything other than "complete", including a value Validate would reject, is treated
            // as standard.
            var complete = rawDetail.Trim().Equals("complete", StringComparison.OrdinalIgnoreCase);

            var rawKind = args == null ? null : args.Value<string>(KindArg);
            if (rawKind == null) { rawKind = "all"; }
            var kind = rawKind.Trim();

            // A null or whitespace filter means no name filtering; the value is trimmed where it
            // is used, not here.
            var nameFilter = args == null ? null : args.Value<string>(NameFilterArg);

            // The full list's count is reported as totalParameterCount whatever the filters drop.
            var all = FamilyManagerCommon.ParameterList(famDoc);
            var rows = new JArray();
            // Parameters the product manages itself are withheld from the table, each with guidance on how to set it instead.
            var withheld = new JArray();
            // A single guidance scope is created per call and asked for guidance on each withheld
            // rule in turn.
            var inspector = new ManagedParameters.GuidanceScope();
            var shown = 0;
            foreach (var fp in all)
            {
                // A parameter with no definition name becomes "", which fails any non-empty name
                // filter.
                var name = FamilyManagerCommon.DefName(fp) ?? "";
                var k = FamilyManagerCommon.KindOf(fp);

                if (!KindMatches(kind, k)) continue;
                // This is a case-insensitive substring test, so the filter "wid" keeps both
                // "Width" and "Overall Width".
                if (!string.IsNullOrWhiteSpace(nameFilter) && name.IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;

                // The count is taken before the withheld check, so parameterCount includes
                // withheld parameters as well as table rows.
                shown++;

                if (ManagedParameters.TryGetHiddenFamilyRule(fp, out var rule))
                {
                    withheld.Add(new JObject
                    {
                        ["name"] = string.IsNullOrEmpty(name) ? rule.Name : name,
                        ["reason"] = $"Not used by {McpServerHost.Product}; Revit's value here is stale.",
                        ["setWith"] = inspector.ForFamily(rule, famDoc),
                    });
                    continue;
                }

                rows.Add(FamilyManagerCommon.ParameterJson(famDoc, fp, target, complete));
            }

            var result = new JObject
            {
                ["detail"] = complete ? "complete" : "standard",
                ["kind"] = kind,
                ["parameterCount"] = shown,
                ["totalParameterCount"] = all.Count,
                ["parameters"] = rows,
            };
            if (withheld.Count > 0)
                result["withheldParameters"] = withheld;
            // The note appears only when a filter dropped something. Example: 40 parameters with
            // kind builtIn keeping 12 gives "12 of 40 parameters shown (parameterKind='builtIn')".
            if (shown < all.Count)
                result["filteredNote"] =
                    $"{shown} of {all.Count} parameters shown " +
                    $"({KindArg}='{kind}'" + (string.IsNullOrWhiteSpace(nameFilter) ? "" : $", {NameFilterArg}='{nameFilter.Trim()}'") +
                    "). Pass parameterKind:'all' with no parameterNameFilter to see the whole table.";
            return result;
        }

        private static bool KindMatches(string want, string actual)
        {
            // want is the trimmed request value and actual comes from FamilyManagerCommon.KindOf.
            if (want.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;
            // 'userCreated' matches every kind except built-in.
            if (want.Equals("userCreated", StringComparison.OrdinalIgnoreCase)) return !actual.Equals("builtIn", StringComparison.Ordinal);
            // The comparison ignores case, so "SHARED" matches a parameter whose kind is "shared".
            return want.Equals(actual, StringComparison.OrdinalIgnoreCase);
        }
    }
}
