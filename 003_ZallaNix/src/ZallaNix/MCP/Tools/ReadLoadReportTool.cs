/*
 * Answers a tool call that reads a systems analysis report view. ExecuteAsync checks and parses
 * its arguments before calling Revit, then inside RevitDispatcher.RunAsync resolves the document
 * and view and starts the result with Header. When the report content is a path to an .htm file,
 * it swaps in zone loads from the sibling .js and text from the sibling table report. The text is
 * converted by HtmlToText unless HTML is asked for, then either searched or paged. Run diagnostics
 * and, optionally, each space's calculated loads are added to the same object.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reads a finished system load analysis report (a <see cref="ViewSystemsAnalysisReport"/>). When <c>GetReportContent()</c> names an
    /// <c>.htm</c> file, the per-zone design loads come from the sibling <c>.js</c> file and the text from the largest sibling <c>.htm</c>
    /// table report. The run's diagnostics and, on request, each space's calculated loads are added.
    /// </summary>
    internal static partial class ReadLoadReportTool
    {
        /// <summary>
        /// Each report property is read in its own try, so a property that throws only leaves its
        /// key out; views of other types get just id and name.
        /// </summary>
        public static JObject Header(View v)
        {
            var o = new JObject { ["reportViewId"] = v.Id.GetIdValue(), ["name"] = v.Name };
            if (v is ViewSystemsAnalysisReport r)
            {
                o["engine"] = "systems";
                try { o["completed"] = r.IsAnalysisCompleted(); } catch { }
                // The "s" format gives a sortable, culture-independent date and time.
                try { o["analysisDateAndTime"] = r.AnalysisDateAndTime.ToString("s", CultureInfo.InvariantCulture); } catch { }
                try { o["reportStyle"] = r.ReportStyle.ToString(); } catch { }
                try { o["weatherFile"] = r.WeatherFile; } catch { }
                try { o["workflowFile"] = r.SystemsAnalysisWorkflowFile; } catch { }
                try { o["outputFolder"] = r.SystemsAnalysisOutputFolder; } catch { }
            }
            return o;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var id = args.Value<long?>("reportViewId");
            // Any format other than text or html is rejected with -32602 before Revit is touched.
            var format = (args.Value<string>("format") ?? "text").Trim().ToLowerInvariant();
            if (format != "text" && format != "html") throw new McpException(-32602, "format must be 'text' (default) or 'html'.");
            // Negative offsets and maxChars are clamped to 0; maxChars 0 yields empty content and
            // no nextOffset.
            var offset = Math.Max(0, args.Value<int?>("offset") ?? 0);
            var maxChars = Math.Max(0, args.Value<int?>("maxChars") ?? 20000);
            string find = args.Value<string>("find");
            bool includeSpaces = args.Value<bool?>("includeSpaces") == true;
            // Per-load-source components are off by default.
            bool components = args.Value<bool?>("includeComponents") == true;
            string nameFilter = args.Value<string>("nameFilter");
            int max = ArgParse.ReadMaxResults(args, 20);
            // Zones are sent when maxResults is passed explicitly, or on the first page without
            // find; offset 20000 alone gets only zonesNote.
            bool zonesWanted = args["maxResults"] != null || (offset == 0 && string.IsNullOrEmpty(find));
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                View v;
                // An id that names no view, or a non-view element, gives null and so the error
                // below.
                if (id != null) v = doc.GetElement(id.Value.MakeElementId()) as View;
                else v = DescribeLoadSettingsTool.ReportViews(doc).LastOrDefault();
                // The error data marks the id's actual kind when one was given, else "NotFound".
                if (v == null || !(v is ViewSystemsAnalysisReport))
                    throw new McpException(-32002,
                        id != null
                            ? $"reportViewId {id.Value} is not a load analysis report view."
                            : "The model has no load analysis report; run_load_analysis makes one.",
                        id != null ? LoadShared.KindNotA(doc, id.Value, "ReportView") : new JObject { ["kind"] = "NotFound" });

                var o = Header(v);
                string text = null;
                if (v is ViewSystemsAnalysisReport sys)
                {
                    // A failed content read is noted, and the diagnostics below still run.
                    try { text = sys.GetReportContent(); }
                    catch (Exception e) { o["contentNote"] = "Revit gave no content: " + e.Message; }

                    // When the content is a single-line path to an existing .htm file, the zones are read from its sibling .js
                    // and the text from its sibling table report.
                    string t = text?.Trim();
                    // Only single-line content that ends in .htm and names an existing file is
                    // treated as a path.
                    if (!string.IsNullOrEmpty(t) && t.IndexOf('\n') < 0 && t.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) && File.Exists(t))
                    {
                        o["reportFile"] = t;
                        // The path itself is not served as text; only the sibling table report is.
                        text = null;
                        var sib = SiblingReportFiles(t);
                        if (sib.Js != null)
                        {
                            try
                            {
                                // zoneCount counts the zones after nameFilter and before the
                                // maxResults cut.
                                var zs = ZonesFromJs(doc, sib.Js, components, nameFilter);
                                o["zoneCount"] = zs.Count;
                                if (!zonesWanted) o["zonesNote"] = "Zones are left out of a find / a later page of the text; pass maxResults (or read offset 0 without find) for them.";
                                else { o["zones"] = new JArray(zs.Take(max).ToArray()); if (zs.Count > max) { o["truncated"] = true; o["truncatedNote"] = $"{max} of {zs.Count} zones; maxResults or nameFilter for others."; } }
                            }
                            catch (Exception e) { o["zonesNote"] = "Could not read the zone loads from " + sib.Js + ": " + e.Message; }
                        }
                        // Without a sibling table report, text stays null, so no content, matches
                        // or offset are returned.
                        if (sib.Htm != null) { o["contentFile"] = sib.Htm; text = File.ReadAllText(sib.Htm); }
                        else o["contentNote"] = "No EnergyPlus table report was found beside " + t + ".";
                    }
                }

                if (!string.IsNullOrEmpty(text))
                {
                    // contentLength is measured on the converted body, the same text the offsets
                    // index.
                    string body = format == "html" ? text : HtmlToText(text);
                    o["contentLength"] = body.Length;
                    if (!string.IsNullOrEmpty(find))
                    {
                        var lines = body.Split('\n');
                        var hits = new JArray();
                        for (int i = 0; i < lines.Length && hits.Count < 50; i++)
                            if (lines[i].IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                                hits.Add(string.Join("\n", lines.Skip(Math.Max(0, i - 2)).Take(8)));
                        o["matches"] = hits;
                    }
                    else
                    {
                        o["offset"] = offset;
                        // With a 50000-char body, offset 40000 and maxChars 20000 return 10000
                        // chars and no nextOffset, since 60000 is past the end.
                        o["content"] = offset >= body.Length ? "" : body.Substring(offset, Math.Min(maxChars, body.Length - offset));
                        if (maxChars > 0 && offset + maxChars < body.Length) o["nextOffset"] = offset + maxChars;
                    }
                }

                // The run's diagnostics from the report's output folder: the workflow result (out.osw) and EnergyPlus's error file.
                if (v is ViewSystemsAnalysisReport diagR) RunDiagnostics(diagR, o);

                if (includeSpaces)
                {
                    var ss = new JArray();
                    // Only spaces with a positive area are listed, ordered by McpSort.ByName on
                    // number then name.
                    var list = McpSort.ByName(LoadShared.AllSpaces(doc).Where(x => x.Area > 0).ToList(), x => x.Number ?? "", x => x.Name ?? "");
                    o["spaceCount"] = list.Count;
                    // The truncated flag is shared with the zone list, so either cut sets it.
                    if (list.Count > max) { o["truncated"] = true; o["spacesTruncatedNote"] = $"{max} of {list.Count} spaces; maxResults for more (describe_spaces filters by level / name)."; }
                    foreach (var sp in list.Take(max))
                    {
                        // The name comes from the ROOM_NAME parameter rather than from a property.
                        var so = new JObject { ["spaceId"] = sp.Id.GetIdValue(), ["number"] = sp.Number, ["name"] = sp.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() };
                        McpUnits.Fields(sp, so, ("calculatedCoolingLoad", "ROOM_CALCULATED_COOLING_LOAD_PARAM"), ("calculatedHeatingLoad", "ROOM_CALCULATED_HEATING_LOAD_PARAM"),
                            ("calculatedSupplyAirflow", "ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM"));
                        ss.Add(so);
                    }
                    o["spaces"] = ss;
                }
                return (JToken)o;
            });
        }

        /// <summary>Plain text from report HTML: scripts and styles dropped, table cells joined by " | ", one line per block.</summary>
        public static string HtmlToText(string html)
        {
            // Scripts and styles go first so their inner text is not kept as report text.
            string s = Scripts.Replace(html, "");
            // Cell ends become separators before Tag strips the rest, e.g.
            // "<tr><td>A</td><td>1</td></tr>" becomes "A | 1" once the trailing bar is trimmed.
            s = Cell.Replace(s, " | ");
            s = Block.Replace(s, "\n");
            s = Tag.Replace(s, "");
            // Entities are decoded only after tags are stripped, so an encoded "&lt;" is never
            // read as a tag.
            s = WebUtility.HtmlDecode(s);
            s = Spaces.Replace(s, " ");
            // Each line loses the trailing bar left by its last cell.
            s = string.Join("\n", s.Split('\n').Select(l => l.Trim().TrimEnd('|').Trim()));
            // Each run of blank lines collapses to a single line break, removing empty lines.
            s = Blank.Replace(s, "\n");
            return s.Trim();
        }

        /// <summary>
        /// The backreference closes the same tag name that opened; the lazy match with Singleline
        /// spans lines and stops at the first closing tag.
        /// </summary>
        private static readonly Regex Scripts = new Regex(@"<(script|style)[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex Cell = new Regex(@"</t[dh]>\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Block = new Regex(@"<(br|/tr|/p|/div|/h\d|/li|/table|tr|h\d)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Tag = new Regex(@"<[^>]+>", RegexOptions.CultureInvariant);
        /// <summary>
        /// Non-breaking spaces are included because HtmlDecode turns "&amp;nbsp;" into U+00A0.
        /// </summary>
        private static readonly Regex Spaces = new Regex(@"[ \t\u00A0]+", RegexOptions.CultureInvariant);
        private static readonly Regex Blank = new Regex(@"\n\s*\n+", RegexOptions.CultureInvariant);
    }
}
