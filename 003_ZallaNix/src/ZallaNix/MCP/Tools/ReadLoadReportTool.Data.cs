/*
 * Reads the per-zone design loads and the run diagnostics kept in files next to a systems analysis
 * report. SiblingReportFiles finds the .js and the other .htm beside a report path. ZonesFromJs
 * pulls the string literal out of the .js through EmbeddedJson, parses it and builds one object
 * per zone. Within it, SideLoad turns each cooling or heating block into formatted quantities
 * through Q, QFlow and QT, and Put leaves out null values. RunDiagnostics separately reads the
 * output folder's out.osw and eplusout.err into the result object the caller passes in.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The data under the report text: the sibling report files, the per-zone loads from the report's .js file and the run's diagnostics.
    /// </summary>
    internal static partial class ReadLoadReportTool
    {
        /// <summary>The siblings of a ".htm" path: its ".js" (by name) and the largest other "….htm" file with the same stem.</summary>
        private static (string Js, string Htm) SiblingReportFiles(string htm)
        {
            var dir = Path.GetDirectoryName(htm);
            var stem = Path.GetFileNameWithoutExtension(htm);
            // A dot and four trailing digits are stripped, so "X.2005.htm" and "X.htm" both get
            // stem "X" and both match the "X*.htm" search below.
            stem = Regex.Replace(stem, @"\.\d{4}$", "");   // "X.2005.htm" → "X"
            string js = Path.Combine(dir, stem + ".js");
            // The pattern also matches the input file itself, which is dropped by full path
            // ignoring case; the largest remaining file wins, or null if none is left.
            string htm2 = new DirectoryInfo(dir).GetFiles(stem + "*.htm")
                .Where(f => !string.Equals(f.FullName, htm, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Length).Select(f => f.FullName).FirstOrDefault();
            // The .js is returned only if it exists, so either element can be null and the caller
            // checks each.
            return (File.Exists(js) ? js : null, htm2);
        }

        /// <summary>
        /// Every zone's design loads from the report .js: JSON.parse('…the report JSON…') with zone_load_summarys keyed by zone name.
        /// </summary>
        private static List<JToken> ZonesFromJs(Document doc, string jsPath, bool components, string filter)
        {
            var js = File.ReadAllText(jsPath);
            // The decoded text is parsed first; the raw body is kept for a fallback parse.
            var (json, rawEscaped) = EmbeddedJson(js);
            JObject root;
            // If both parses fail, the first exception is rethrown so the message describes the
            // decoded attempt.
            try { root = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException je)
            {
                // Second try: the raw literal with only the escaped single quotes undone.
                try { root = JObject.Parse(rawEscaped.Replace("\\'", "'")); }
                catch (Newtonsoft.Json.JsonException) { throw je; }
            }

            // A zone name's first word is matched to a space number; only a number held by a single space maps to it.
            var byNumber = LoadShared.AllSpaces(doc).GroupBy(sp => (sp.Number ?? "").Trim())
                .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var list = new List<JToken>();
            // A missing or non-object key throws InvalidDataException, which the caller reports as
            // zonesNote.
            var summaries = root["zone_load_summarys"] as JObject ?? throw new InvalidDataException("its JSON has no zone_load_summarys object.");
            // Zones are emitted in the order of the McpSort.New() comparer, not in the JSON key
            // order.
            foreach (var prop in summaries.Properties().OrderBy(p => p.Name, McpSort.New()))
            {
                // The filter is a case-insensitive substring test; a null or empty filter keeps
                // every zone.
                if (!string.IsNullOrEmpty(filter) && prop.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A value that is not an object gives null here, so cooling and heating both
                // become null through the z?. reads.
                var z = prop.Value as JObject;
                var zo = new JObject { ["zone"] = prop.Name };
                // The first space-separated word is the key, e.g. "101 Office" gives "101"; a name
                // without spaces is used whole.
                string prefix = prop.Name.Split(' ')[0];
                // A number shared by two spaces was dropped from byNumber, so such zones get no
                // spaceId.
                if (byNumber.TryGetValue(prefix, out Space sp)) zo["spaceId"] = sp.Id.GetIdValue();
                zo["cooling"] = SideLoad(z?["cooling"] as JObject, ref doc, components);
                zo["heating"] = SideLoad(z?["heating"] as JObject, ref doc, components);
                // numberOfPeople is taken only from the cooling side's engineering_check, and only
                // when it is numeric.
                var eng = z?["cooling"]?["engineering_check"] as JObject;
                if (eng?.Value<double?>("number_of_people") is double np) zo["numberOfPeople"] = np;
                list.Add(zo);
            }
            return list;
        }

        /// <summary>A JavaScript string literal read one escape at a time; returns the decoded text AND the raw (still-escaped) literal body.</summary>
        internal static (string Decoded, string RawEscaped) EmbeddedJson(string js)
        {
            // The ordinal search requires the literal to begin with the zone_load_summarys key;
            // only the first such call is used.
            int at = js.IndexOf("JSON.parse('{\"zone_load_summarys\"", StringComparison.Ordinal);
            if (at < 0) throw new InvalidDataException("it has no JSON.parse('{\"zone_load_summarys\"…') (a changed report format?).");
            var sb = new System.Text.StringBuilder();
            // The body starts right after the opening quote, so both returned strings begin with
            // "{".
            int bodyStart = at + "JSON.parse('".Length;
            for (int i = bodyStart; i < js.Length; i++)
            {
                char c = js[i];
                // The first unescaped single quote closes the literal; escaped quotes are consumed
                // by the escape branch below and never reach this test.
                if (c == '\'') return (sb.ToString(), js.Substring(bodyStart, i - bodyStart));
                // A backslash that is the last character has nothing to escape and falls through
                // to be appended as is.
                if (c == '\\' && i + 1 < js.Length)
                {
                    char e = js[++i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;  case 'r': sb.Append('\r'); break;  case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;  case 'f': sb.Append('\f'); break;  case 'v': sb.Append('\v'); break;
                        case '0': sb.Append('\0'); break;
                        // A backslash before CRLF or LF is a line continuation and adds nothing to
                        // the text.
                        case '\r': if (i + 1 < js.Length && js[i + 1] == '\n') i++; break;   // line continuation
                        case '\n': break;
                        // Two hex digits follow \x; i is moved onto the last digit so the loop's
                        // increment lands on the next character.
                        case 'x': sb.Append((char)int.Parse(js.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 2; break;
                        case 'u':
                            if (i + 1 < js.Length && js[i + 1] == '{')
                            {
                                int close = js.IndexOf('}', i);                   // ES2015 \u{1F600}
                                sb.Append(char.ConvertFromUtf32(int.Parse(js.Substring(i + 2, close - i - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
                                i = close;
                            }
                            else { sb.Append((char)int.Parse(js.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; }
                            break;
                        default: sb.Append(e); break;   // \' \" \\ \/ — the escaped character itself
                    }
                }
                else sb.Append(c);
            }
            // Reached only when the text ends before an unescaped closing quote.
            throw new InvalidDataException("its JSON.parse('…') string is not closed.");
        }

        /// <summary>
        /// The run's diagnostics from the report's output folder: out.osw gives the workflow status and each failed step's errors;
        /// the newest eplusout.err gives EnergyPlus' Severe/Fatal lines.
        /// </summary>
        private static void RunDiagnostics(ViewSystemsAnalysisReport r, JObject o)
        {
            // Reading the folder property can throw; the exception is swallowed and the method
            // then adds nothing.
            string dir = null;
            try { dir = r.SystemsAnalysisOutputFolder; } catch { }
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                string osw = Path.Combine(dir, "out.osw");
                if (File.Exists(osw))
                {
                    var root = JObject.Parse(File.ReadAllText(osw));
                    // completed_status is copied as reported, only when non-empty.
                    var cs = root.Value<string>("completed_status");
                    if (!string.IsNullOrEmpty(cs)) o["runStatus"] = cs;
                    var failed = new JArray();
                    // A missing or non-array "steps" is treated as no steps.
                    foreach (var step in root["steps"] as JArray ?? new JArray())
                    {
                        var res = step["result"] as JObject;
                        // Only steps whose step_result is "Fail", ignoring case, are listed.
                        if (res == null || !string.Equals(res.Value<string>("step_result"), "Fail", StringComparison.OrdinalIgnoreCase)) continue;
                        // Each error keeps only its first line, and at most three errors are kept
                        // per step.
                        var errs = (res["step_errors"] as JArray ?? new JArray()).Select(e => e.ToString().Split('\n')[0]).Take(3);
                        failed.Add(new JObject { ["step"] = step.Value<string>("measure_dir_name"), ["errors"] = new JArray(errs.Cast<object>().ToArray()) });
                    }
                    if (failed.Count > 0) o["failedSteps"] = failed;
                }
                // The search covers all subfolders, so several copies can exist; the one last
                // written is read.
                var epe = new DirectoryInfo(dir).GetFiles("eplusout.err", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();   // newest copy wins
                if (epe != null)
                {
                    // Severe and Fatal lines are matched by their literal prefixes, trimmed,
                    // de-duplicated and capped at 15.
                    var lines = File.ReadAllLines(epe.FullName).Where(l => l.Contains("** Severe") || l.Contains("**  Fatal")).Select(l => l.Trim()).Distinct().Take(15).ToList();
                    if (lines.Count > 0) o["energyPlusErrors"] = new JArray(lines.Cast<object>().ToArray());
                }
            }
            catch (Exception e) { o["diagnosticsNote"] = "Could not read the run's output folder: " + e.Message; }
        }

        /// <summary>
        /// Q treats its value as watts and converts it to internal units for LoadShared.Q; a null
        /// input yields null so Put skips the key.
        /// </summary>
        private static JToken Q(Document doc, ForgeTypeId spec, double? si) => !si.HasValue ? null : LoadShared.Q(doc, spec, UnitUtils.ConvertToInternalUnits(si.Value, UnitTypeId.Watts));
        private static JToken QFlow(Document doc, double? m3s) => !m3s.HasValue ? null : LoadShared.Q(doc, SpecTypeId.AirFlow, UnitUtils.ConvertToInternalUnits(m3s.Value, UnitTypeId.CubicMetersPerSecond));
        /// <summary>
        /// QFlow converts from m³/s and QT from °C in the same way.
        /// </summary>
        private static JToken QT(Document doc, double? c) => !c.HasValue ? null : LoadShared.Q(doc, SpecTypeId.HvacTemperature, UnitUtils.ConvertToInternalUnits(c.Value, UnitTypeId.Celsius));

        /// <summary>
        /// Null values are left out entirely rather than written as JSON null.
        /// </summary>
        private static void Put(JObject o, string key, JToken v)
        {
            if (v != null) o[key] = v;
        }

        /// <summary>
        /// The result keeps its keys in a fixed order: peak, estimated totals, time and conditions,
        /// then components.
        /// </summary>
        private static JObject SideLoad(JObject side, ref Document doc, bool components)
        {
            if (side == null) return null;
            // A missing peak_condition becomes an empty object, so every peak value read from it
            // is null.
            var peak = side["peak_condition"] as JObject ?? new JObject();
            // The peak is reported as a magnitude.
            double? peakLoad = peak.Value<double?>("peak_sensible_load_with_sizing_factor") ?? peak.Value<double?>("peak_sensible_load");
            var o = new JObject();
            // The magnitude is reported: e.g. -2500 becomes 2500, converted as watts.
            Put(o, "peakSensibleLoad", Q(doc, SpecTypeId.CoolingLoad, peakLoad.HasValue ? Math.Abs(peakLoad.Value) : (double?)null));
            var tbl = side["estimated_peak_load_component_table"] as JObject;
            if (tbl != null)
            {
                // The totals are sums of the component rows; the grand_total row itself is not
                // used.
                var rows = tbl.Properties().Where(p => p.Name != "grand_total" && p.Value is JObject).ToList();
                double stot = rows.Sum(p => p.Value.Value<double?>("total") ?? 0);
                double slat = rows.Sum(p => p.Value.Value<double?>("latent") ?? 0);
                // A negative total flips the sign of the totals and of every component.
                double sgn = stot < 0 ? -1 : 1;
                // The latent sum takes the sign of the total sum: rows totalling -3000 with latent
                // 200 give 3000 and -200.
                Put(o, "estimatedTotalLoad", Q(doc, SpecTypeId.CoolingLoad, sgn * stot));
                Put(o, "estimatedLatentLoad", Q(doc, SpecTypeId.CoolingLoad, sgn * slat));
            }
            // Unlike the keys set through Put, this one is set even when absent, giving a JSON
            // null.
            o["timeOfPeak"] = peak.Value<string>("time_of_peak_load");
            Put(o, "peakAirflow", QFlow(doc, peak.Value<double?>("main_fan_air_flow")));
            Put(o, "outdoorAirflow", QFlow(doc, peak.Value<double?>("outside_air_flow")));
            Put(o, "supplyAirTemperature", QT(doc, peak.Value<double?>("supply_air_temperature")));
            Put(o, "outdoorDryBulb", QT(doc, peak.Value<double?>("outside_dry_bulb_temperature")));
            Put(o, "zoneDryBulb", QT(doc, peak.Value<double?>("zone_dry_bulb_temperature")));
            // Components are added only when requested and only when the table exists.
            if (components && tbl != null)
            {
                // Every component row of the table except the grand total.
                var comp = new JObject();
                double stot2 = tbl.Properties().Where(p => p.Name != "grand_total" && p.Value is JObject).Sum(p => p.Value.Value<double?>("total") ?? 0);
                // The same sign rule as the totals applies, so each component shares
                // estimatedTotalLoad's sign.
                double rowSign = stot2 < 0 ? -1 : 1;
                foreach (var c in tbl.Properties().Where(p => p.Name != "grand_total" && p.Value is JObject))
                {
                    var t = c.Value.Value<double?>("total");
                    // A row with no total or with a magnitude under 0.005, such as 0.004, is left
                    // out.
                    if (t == null || Math.Abs(t.Value) < 0.005) continue;   // skip blank rows
                    comp[c.Name] = Q(doc, SpecTypeId.CoolingLoad, rowSign * t.Value);
                }
                o["components"] = comp;
            }
            return o;
        }
    }
}
