/*
 * Reads the content of a Revit cooling/heating load analysis report and returns it as one JSON
 * object that every step adds keys to. ExecuteAsync checks its arguments first, then inside
 * RevitDispatcher.RunAsync it resolves the report view and starts the object with Header. For a
 * systems report it reads GetReportContent; if that names an .htm, it takes zone loads from the
 * sibling .js (EmbeddedJson, ZonesFromJs, LoadSideFromTable) and text from the sibling table
 * report. For a loads report, LoadsHtml gets the temp ILR*.htm, and ParseLoadsHtml with
 * ParseSection turns its tables into values through LoadValue and Num. The text is then searched
 * or paged, and systems runs also get RunDiagnostics.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// read_load_report — a cooling/heating analysis report's content: building-level peaks, each
/// zone's and space's loads (+ optionally the per-item components), and the plant run
/// ("ran successfully" / failed steps / EnergyPlus errors), plus the generated .htm/.csv.
/// </summary>
internal static class ReadLoadReportTool
{
    /// <summary>
    /// Heading text of a report section: the text after <c>class="ReportHeader"&gt;</c>
    /// (surrounding whitespace trimmed), non-greedy up to the first <c>&lt;/span&gt;</c>.
    /// </summary>
    private static readonly Regex Section = new(@"class=""ReportHeader"">\s*([^<]*?)\s*</span>",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the inner HTML of each table row; the lazy match stops at the first closing row
    /// tag, and Singleline lets a row span several source lines.
    /// </summary>
    private static readonly Regex Row = new(@"<tr[^>]*>(.*?)</tr>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the inner HTML of each data or header cell, so ParseSection reads header cells and
    /// data cells the same way.
    /// </summary>
    private static readonly Regex CellRx = new(@"<t[dh][^>]*>(.*?)</t[dh]>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits a label from its trailing parenthesised unit, e.g. "Peak Cooling Total Load (Btu/h)"
    /// gives "Peak Cooling Total Load" and "Btu/h"; the unit may not itself contain parentheses,
    /// and a label with no unit does not match.
    /// </summary>
    private static readonly Regex LabelUnit = new(@"^(.*?)\s*\(([^()]*)\)\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each Revit property read has its own try, so a property that throws leaves out only its key
    /// and the other keys still appear; the analysis time uses the invariant sortable "s" format.
    /// </summary>
    public static JObject Header(View v)
    {
        var o = new JObject
        {
            ["reportViewId"] = v.Id.GetIdValue(),
            ["name"] = v.Name,
        };
        if (v is ViewSystemsAnalysisReport r)
        {
            o["engine"] = "systems";
            try { o["completed"] = r.IsAnalysisCompleted(); } catch { }
            try { o["analysisDateAndTime"] = r.AnalysisDateAndTime.ToString("s", CultureInfo.InvariantCulture); } catch { }
            try { o["reportStyle"] = r.ReportStyle.ToString(); } catch { }
            try { o["weatherFile"] = r.WeatherFile; } catch { }
            try { o["workflowFile"] = r.SystemsAnalysisWorkflowFile; } catch { }
            try { o["outputFolder"] = r.SystemsAnalysisOutputFolder; } catch { }
        }
        else if (v is ViewHVACLoadsReport l)
        {
            // A loads report only exposes whether its analysis completed; its figures come from
            // the HTML that LoadsHtml reads.
            o["engine"] = "loads";
            try { o["completed"] = l.IsAnalysisCompleted(); } catch { }
        }
        return o;
    }

    /// <summary>
    /// Arguments are parsed and checked before dispatching, so a bad format fails without touching
    /// the document; the lambda captures the parsed values.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        args ??= new JObject();
        var id = args.Value<long?>("reportViewId");
        // "text" (default) strips the HTML to lines; "html" is the document as Revit wrote it.
        var format = (args.Value<string>("format") ?? "text").Trim().ToLowerInvariant();
        if (format != "text" && format != "html")
            throw new McpException(McpErrorCodes.InvalidParams, "format must be 'text' (default) or 'html'.");
        // Negative offset and maxChars are clamped to 0; maxChars 0 yields empty content and,
        // through the guard below, no nextOffset.
        var offset = Math.Max(0, args.Value<int?>("offset") ?? 0);
        var maxChars = Math.Max(0, args.Value<int?>("maxChars") ?? 20000);
        var find = args.Value<string>("find");
        var includeSpaces = args.Value<bool?>("includeSpaces") ?? false;
        var components = args.Value<bool?>("includeComponents") ?? false;
        var nameFilter = args.Value<string>("nameFilter");
        // Caps the zone and space lists; 20 is passed as the default.
        var max = ArgParse.ReadMaxResults(args, 20);
        // Zones are listed only when maxResults is given explicitly or on the first page of an
        // unsearched read. For example, offset 20000 with no maxResults lists none, so later pages
        // do not repeat the zone list, but zoneCount is still reported.
        var zonesWanted = args["maxResults"] != null
            || (offset == 0 && string.IsNullOrEmpty(find));

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // Without an id the last view from ReportViews is used; an id naming a non-View
            // element gives null here and ends in the error below.
            View? view = id != null
                ? doc.GetElement(id.Value.MakeElementId()) as View
                : DescribeLoadSettingsTool.ReportViews(doc).LastOrDefault();
            // The type pattern rejects null as well as any other view type; the error data says
            // whether the id was of a different kind or whether no report exists at all.
            if (view is not (ViewSystemsAnalysisReport or ViewHVACLoadsReport))
            {
                throw new McpException(-32002,
                    id != null ? $"reportViewId {id.Value} is not a load analysis report view."
                    : "The model has no load analysis report; run_load_analysis makes one.",
                    id != null ? LoadShared.KindNotA(doc, id.Value, "ReportView") : new JObject { ["kind"] = "NotFound" });
            }

            var o = Header(view);

            // The content: the systems engine returns it itself (or the path of the .htm it
            // wrote); the loads engine's report is read from the .htm Revit writes when its
            // view is shown.
            string? content = null;
            if (view is ViewSystemsAnalysisReport reportView)
            {
                try { content = reportView.GetReportContent(); }
                catch (Exception e) { o["contentNote"] = $"Revit gave no content: {e.Message}"; }
                // A single-line content naming an existing .htm is the report file's path; the
                // zone loads are then read from the .js beside it.
                var path = content?.Trim();
                // The content is treated as a path only if it is one line, ends in .htm and names
                // an existing file; anything else is served as the report body itself.
                if (!string.IsNullOrEmpty(path) && path.IndexOf('\n') < 0
                    && path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                {
                    o["reportFile"] = path;
                    // The path string is dropped from content so that it is not served as text;
                    // the sibling table report replaces it below when one exists.
                    content = null;
                    var siblings = SiblingReportFiles(path);
                    if (siblings.Js != null)
                    {
                        try
                        {
                            // zoneCount counts zones after nameFilter, so truncatedNote compares
                            // max with the filtered total.
                            var all = ZonesFromJs(doc, siblings.Js, components, nameFilter);
                            o["zoneCount"] = all.Count;
                            if (!zonesWanted)
                                o["zonesNote"] =
                                    "Zones are left out of a find / a later page of the text; pass "
                                    + "maxResults (or read offset 0 without find) for them.";
                            else
                            {
                                o["zones"] = new JArray(all.Take(max).ToArray());
                                if (all.Count > max)
                                {
                                    o["truncated"] = true;
                                    o["truncatedNote"] = $"{max} of {all.Count} zones; maxResults or "
                                        + "nameFilter for others.";
                                }
                            }
                        }
                        catch (Exception e) { o["zonesNote"] = $"Could not read the zone loads from {siblings.Js}: {e.Message}"; }
                    }
                    // The table report is read whole; paging by offset and maxChars happens later
                    // on the converted text.
                    if (siblings.Text != null)
                    {
                        o["contentFile"] = siblings.Text;
                        content = File.ReadAllText(siblings.Text);
                    }
                    else
                        o["contentNote"] = $"No EnergyPlus table report was found beside {path}.";
                }
            }
            else
            {
                try
                {
                    // LoadsHtml returns null after writing its own contentNote, and then nothing
                    // is parsed here.
                    content = LoadsHtml(uiapp, doc, view, o);
                    if (content != null)
                    {
                        // Parses building, zone and space tables in one pass; nameFilter applies
                        // to zones and spaces but not to the building summary.
                        var (building, zones, spaces) = ParseLoadsHtml(doc, content, components, nameFilter);
                        if (building != null) o["building"] = building;
                        o["zoneCount"] = zones.Count;
                        if (!zonesWanted)
                            o["zonesNote"] = "Zones are left out of a find / a later page of the text; "
                                + "pass maxResults (or read offset 0 without find) for them.";
                        else
                        {
                            o["zones"] = new JArray(zones.Take(max).ToArray());
                            if (zones.Count > max)
                            {
                                o["truncated"] = true;
                                o["truncatedNote"] = $"{max} of {zones.Count} zones; maxResults or "
                                    + "nameFilter for others.";
                            }
                        }
                        // With a nameFilter the parsed space table is emitted even when empty, so
                        // spaceCount 0 is reported rather than the unfiltered parameter list
                        // further down.
                        if (includeSpaces && (spaces.Count > 0 || !string.IsNullOrEmpty(nameFilter)))
                        {
                            o["spaceCount"] = spaces.Count;
                            o["spaces"] = new JArray(spaces.Take(max).ToArray());
                            if (spaces.Count > max)
                            {
                                o["truncated"] = true;
                                o["spacesTruncatedNote"] = $"{max} of {spaces.Count} spaces; "
                                    + "maxResults or nameFilter for others.";
                            }
                            // Clearing the flag stops the parameter-based space list at the end
                            // from overwriting the spaces just written.
                            includeSpaces = false;   // the space table already covers them
                        }
                    }
                }
                catch (Exception e) { o["contentNote"] = $"Could not read the loads report: {e.Message}"; }
            }

            if (!string.IsNullOrEmpty(content))
            {
                // html format returns the document unchanged; text format goes through HtmlToText,
                // and offsets refer to whichever string results.
                var text = format == "html" ? content! : HtmlToText(content!);
                o["contentLength"] = text.Length;
                if (!string.IsNullOrEmpty(find))
                {
                    var lines = text.Split('\n');
                    var hits = new JArray();
                    for (var i = 0; i < lines.Length && hits.Count < 50; i++)
                        if (lines[i].IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                            hits.Add(string.Join("\n", lines.Skip(Math.Max(0, i - 2)).Take(8)));
                    o["matches"] = hits;
                }
                else
                {
                    o["offset"] = offset;
                    // Example: for a text length of 50000 and maxChars 20000, offset 0 returns
                    // characters 0 to 19999 with nextOffset 20000, and offset 40000 returns 10000
                    // characters with no nextOffset; an offset past the end returns "".
                    o["content"] = offset >= text.Length ? "" : text.Substring(offset, Math.Min(maxChars, text.Length - offset));
                    // The maxChars check keeps nextOffset from equalling offset, which would page
                    // in place forever.
                    if (maxChars > 0 && offset + maxChars < text.Length) o["nextOffset"] = offset + maxChars;
                }
            }

            // Run diagnostics are read from the output folder whether or not any content was
            // found.
            if (view is ViewSystemsAnalysisReport run)
                RunDiagnostics(run, o);

            // Falls back to the spaces' own calculated-load parameters. Only spaces with positive
            // area are listed, sorted through McpSort.ByName on number then name, with at most max
            // entries.
            if (includeSpaces)
            {
                var spaces = new JArray();
                var all = McpSort.ByName(
                    LoadShared.AllSpaces(doc).Where(x => x.Area > 0), x => x.Number ?? "", x => x.Name ?? "");
                o["spaceCount"] = all.Count;
                if (all.Count > max)
                {
                    o["truncated"] = true;
                    o["spacesTruncatedNote"] = $"{max} of {all.Count} spaces; maxResults for more "
                        + "(describe_spaces filters by level / name).";
                }
                foreach (var s in all.Take(max))
                {
                    var e = new JObject
                    {
                        ["spaceId"] = s.Id.GetIdValue(),
                        ["number"] = s.Number,
                        ["name"] = s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                    };
                    McpUnits.Fields(s, e,
                        ("calculatedCoolingLoad", "ROOM_CALCULATED_COOLING_LOAD_PARAM"),
                        ("calculatedHeatingLoad", "ROOM_CALCULATED_HEATING_LOAD_PARAM"),
                        ("calculatedSupplyAirflow", "ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM"));
                    spaces.Add(e);
                }
                o["spaces"] = spaces;
            }

            return o;
        });
    }

    /// <summary>
    /// The Heating and Cooling Loads report's HTML: Revit writes it (ILR*.htm in the temp
    /// folder) when the report view is shown, so the view is opened unless it is already the
    /// active view, and the newest such file written since then is read.
    /// </summary>
    internal static string? LoadsHtml(UIApplication uiapp, Document doc, View view, JObject o)
    {
        var active = uiapp.ActiveUIDocument;
        // The view counts as already shown only if the active UI document is this document and its
        // active view has this view's id.
        var shownHere = active != null && Equals(active.Document, doc)
            && active.ActiveView != null && active.ActiveView.Id == view.Id;

        // When the view is opened here, only a file written from (just before) that moment counts.
        var since = DateTime.MinValue;
        if (!shownHere)
        {
            // The cutoff is set one second before activation so a file written at that moment
            // still counts, while an older report left in the temp folder does not; when the view
            // is already shown the cutoff stays at MinValue.
            since = DateTime.Now.AddSeconds(-1);
            var r = DocumentTarget.ActivateView(uiapp, doc, view, out var why);
            // reportOpened is true only for Applied; any result other than Failed goes on to look
            // for the file.
            o["reportOpened"] = r == DocumentTarget.ActivationResult.Applied;
            if (r == DocumentTarget.ActivationResult.Failed)
            {
                o["contentNote"] = "Revit generates the Heating and Cooling Loads report only when "
                    + "its view is shown, and the view could not be opened: " + why;
                return null;
            }
        }

        var temp = Path.GetTempPath();
        // Takes the most recently written ILR*.htm larger than 1000 bytes that was written at or
        // after the cutoff, comparing local write times with the local cutoff.
        var newest = Directory.Exists(temp)
            ? new DirectoryInfo(temp).GetFiles("ILR*.htm")
                .Where(f => f.Length > 1000 && f.LastWriteTime >= since)
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest == null)
        {
            // After opening the view here the file may not be written yet, so the note asks the
            // caller to retry rather than reporting it missing.
            o["contentNote"] = "Revit generates the Heating and Cooling Loads report when its view is "
                + "shown" + (shownHere
                    ? $", and no generated report was found in '{temp}'."
                    : "; the view has just been opened, so call read_load_report again in a few seconds.");
            return null;
        }

        o["contentFile"] = newest.FullName;
        return File.ReadAllText(newest.FullName);
    }

    /// <summary>
    /// The loads report .htm's three table kinds: a "Building Summary" section, prefixed
    /// "Zone Summary - " sections, and "Space Summary - " sections.
    /// </summary>
    internal static (JObject? Building, List<JToken> Zones, List<JToken> Spaces) ParseLoadsHtml(
        Document doc, string html, bool components, string? filter)
    {
        // Numbers are read with the project's decimal symbol: with a comma, "1.234,5" becomes
        // 1234.5, because Num keeps the comma as the decimal point and drops the dot.
        var dec = doc.GetUnits().DecimalSymbol == DecimalSymbol.Comma ? ',' : '.';
        // Only space numbers held by exactly one space are kept, so a duplicated number is never
        // linked to one of its spaces; keys are trimmed and matched without regard to case.
        var byNumber = LoadShared.AllSpaces(doc)
            .GroupBy(sp => (sp.Number ?? "").Trim()).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Each heading starts a section that runs up to the next heading or to the end of the
        // document.
        var matches = Section.Matches(html).Cast<Match>().ToList();
        JObject? building = null;
        var zones = new List<JToken>();
        var spaces = new List<JToken>();

        for (var i = 0; i < matches.Count; i++)
        {
            var heading = WebUtility.HtmlDecode(matches[i].Groups[1].Value).Trim();
            var start = matches[i].Index;
            var end = i + 1 < matches.Count ? matches[i + 1].Index : html.Length;
            var section = html.Substring(start, end - start);

            if (heading == "Building Summary")
            {
                building = ParseSection(section, components, dec, doc);
                continue;
            }
            bool isZone = heading.StartsWith("Zone Summary - ", StringComparison.Ordinal);

            bool isSpace = heading.StartsWith("Space Summary - ", StringComparison.Ordinal);
            if (!isZone && !isSpace)
            {
                continue;
            }
            // The name is the text after the first " - ", e.g. "Zone Summary - 101 Office" gives
            // "101 Office", whose first word "101" is then looked up as a space number.
            var name = heading[(heading.IndexOf(" - ", StringComparison.Ordinal) + 3)..].Trim();
            if (!string.IsNullOrEmpty(filter) && name.IndexOf(filter!, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            var row = new JObject { [isZone ? "zone" : "space"] = name };
            if (byNumber.TryGetValue(name.Split(' ')[0], out var sp))
            {
                row["spaceId"] = sp.Id.GetIdValue();
            }
            // The section's fields are copied after zone and spaceId, so cooling, heating,
            // numberOfPeople and similar keys sit beside the name.
            foreach (var f in ParseSection(section, components, dec, doc).Properties())
                row[f.Name] = f.Value;
            (isZone ? zones : spaces).Add(row);
        }
        return (building, zones, spaces);
    }

    /// <summary>
    /// The files beside a systems report .htm: the .js of the same base name (the zone loads),
    /// and the largest other .htm starting with that base name (the EnergyPlus table report).
    /// </summary>
    private static (string? Js, string? Text) SiblingReportFiles(string htm)
    {
        // The zone-load .js and the table report are looked for beside the given .htm.
        var dir = Path.GetDirectoryName(htm)!;
        var baseName = Path.GetFileNameWithoutExtension(htm);
        // A trailing '.NNNN' on the name is not part of the base name.
        baseName = Regex.Replace(baseName, @"\.\d{4}$", "");
        var js = Path.Combine(dir, baseName + ".js");
        // Of the other .htm files sharing the base name, the largest by length is taken.
        var text = Directory.GetFiles(dir, baseName + "*.htm")
            .Where(f => !string.Equals(f, htm, StringComparison.OrdinalIgnoreCase))
            .Select(f => new FileInfo(f)).OrderByDescending(f => f.Length).FirstOrDefault()?.FullName;
        return (File.Exists(js) ? js : null, text);
    }

    private static List<JToken> ZonesFromJs(Document doc, string jsPath, bool components, string? filter)
    {
        // The decoded literal is parsed first; if that fails, the raw script text with \'
        // unescaped is tried, and if both fail the first parse error is thrown.
        var (json, script) = EmbeddedJson(File.ReadAllText(jsPath));
        JObject all;
        try { all = JObject.Parse(json); }
        catch (JsonException parseError)
        {
            // oddities: the value as it sat in the script, its quote escapes put back
            try { all = JObject.Parse(script.Replace("\\'", "'")); }
            catch (JsonException) { throw parseError; }
        }

        var byNumber = LoadShared.AllSpaces(doc)
            .GroupBy(sp => (sp.Number ?? "").Trim()).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var zones = new List<JToken>();
        // Zones are ordered with McpSort.New(); a JSON without zone_load_summarys throws, and
        // ExecuteAsync turns that into a zonesNote.
        foreach (var p in (all["zone_load_summarys"] as JObject
                           ?? throw new InvalidDataException("its JSON has no zone_load_summarys object."))
                 .Properties().OrderBy(p => p.Name, McpSort.New()))
        {
            if (!string.IsNullOrEmpty(filter) && p.Name.IndexOf(filter!, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var z = p.Value as JObject;
            var row = new JObject { ["zone"] = p.Name };
            // the label's leading space number, when exactly one space carries it
            var zn = p.Name.Split(' ')[0];
            if (byNumber.TryGetValue(zn, out var zs)) row["spaceId"] = zs.Id.GetIdValue();
            // A missing cooling or heating side is stored as null, because LoadSideFromTable
            // returns null for it.
            row["cooling"] = LoadSideFromTable(z?["cooling"] as JObject, doc, components);
            row["heating"] = LoadSideFromTable(z?["heating"] as JObject, doc, components);
            // The occupant count is read only from the cooling side's engineering_check block.
            var people = (z?["cooling"]?["engineering_check"] as JObject)?.Value<double?>("number_of_people");
            if (people != null) row["numberOfPeople"] = people;
            zones.Add(row);
        }
        return zones;
    }

    /// <summary>
    /// JavaScript's own string rules over the SCRIPT SOURCE (not a JSON parse): the value is a
    /// single-quoted literal with \X escapes, and \ before a line break is a continuation (line +
    /// separator dropped; CRLF is one break).
    /// </summary>
    internal static (string Json, string Script) EmbeddedJson(string js)
    {
        // The exact marker text, including its double quotes, must appear; otherwise the report
        // format is rejected.
        var start = js.IndexOf("JSON.parse('{\"zone_load_summarys\"", StringComparison.Ordinal);
        if (start < 0)
            throw new InvalidDataException(
                "it has no JSON.parse('{\"zone_load_summarys\"…') (a changed report format?).");
        var v = new StringBuilder();
        // Scanning starts just after the opening single quote; v collects the decoded value.
        var scriptStart = start + "JSON.parse('".Length;
        var i = scriptStart;
        while (i < js.Length)
        {
            var c = js[i];
            // The first unescaped single quote closes the literal; the raw text between the quotes
            // is returned along with the decoded value for the fallback parse.
            if (c == '\'') return (v.ToString(), js.Substring(scriptStart, i - scriptStart));
            // A backslash as the very last character is kept as a literal backslash.
            if (c != '\\' || i + 1 >= js.Length) { v.Append(c); i++; continue; }
            // i now points at the escape character; the shared i++ at the bottom of the loop steps
            // past it.
            var n = js[++i];
            switch (n)
            {
                case 'n': v.Append('\n'); break;
                case 'r': v.Append('\r'); break;
                case 't': v.Append('\t'); break;
                case 'b': v.Append('\b'); break;
                case 'f': v.Append('\f'); break;
                case 'v': v.Append('\v'); break;
                case '0': v.Append('\0'); break;
                case '\r':
                    if (i + 1 < js.Length && js[i + 1] == '\n') i++;  // \ + CRLF: one continuation
                    break;
                case '\n': break;   // \ + LF: continuation
                // Two hex digits follow \x, e.g. \x41 gives 'A'; i skips them.
                case 'x': v.Append((char)int.Parse(js.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 2; break;
                case 'u':
                    if (i + 1 < js.Length && js[i + 1] == '{')
                    {
                        var end = js.IndexOf('}', i);
                        v.Append(char.ConvertFromUtf32(int.Parse(js.Substring(i + 2, end - i - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
                        i = end;
                    }
                    else { v.Append((char)int.Parse(js.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; }
                    break;
                // Unrecognised escapes give the character itself, as JavaScript does for \' \" and
                // \\.
                default:
                    v.Append(n);   // \' \" \\ \; …: the escaped character itself
                    break;
            }
            i++;
        }
        // Reaching the end of the script without a closing quote means the literal is truncated.
        throw new InvalidDataException("its JSON.parse('…') string is not closed.");
    }

    /// <summary>
    /// Adds run status, failed workflow steps and EnergyPlus error lines from the output folder; a
    /// missing or unreadable folder adds nothing, and read errors become diagnosticsNote.
    /// </summary>
    private static void RunDiagnostics(ViewSystemsAnalysisReport r, JObject o)
    {
        string? folder = null;
        try { folder = r.SystemsAnalysisOutputFolder; } catch { }
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder!)) return;
        try
        {
            // out.osw is the workflow result: completed_status gives runStatus, and a step whose
            // step_result is Fail gives its measure_dir_name and the first line of at most three
            // of its errors.
            var osw = Path.Combine(folder!, "out.osw");
            if (File.Exists(osw))
            {
                var job = JObject.Parse(File.ReadAllText(osw));
                var status = job.Value<string>("completed_status");
                if (!string.IsNullOrEmpty(status)) o["runStatus"] = status;
                var failed = new JArray();
                foreach (var step in job["steps"] as JArray ?? new JArray())
                {
                    var result = step["result"] as JObject;
                    if (result == null
                        || !string.Equals(result.Value<string>("step_result"), "Fail", StringComparison.OrdinalIgnoreCase)) continue;
                    var errors = (result["step_errors"] as JArray ?? new JArray()).Select(e => e.ToString().Split('\n')[0]).Take(3);
                    failed.Add(new JObject { ["step"] = step.Value<string>("measure_dir_name"), ["errors"] = new JArray(errors.Cast<object>().ToArray()) });
                }
                if (failed.Count > 0) o["failedSteps"] = failed;
            }
            // EnergyPlus's error file: its Severe / Fatal lines explain a failed or wrong run
            var errFile = Directory.GetFiles(folder!, "eplusout.err", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (errFile != null)
            {
                // Only the Severe and Fatal lines are kept, trimmed and deduplicated, and at most
                // 15 are returned; the Fatal marker is matched with two spaces after the
                // asterisks.
                var lines = File.ReadAllLines(errFile.FullName)
                    .Where(l => l.Contains("** Severe") || l.Contains("**  Fatal")).Select(l => l.Trim()).Distinct();
                var sevs = lines.Take(15).ToList();
                if (sevs.Count > 0)
                    o["energyPlusErrors"] = new JArray(sevs.Cast<object>().ToArray());
            }
        }
        catch (Exception e) { o["diagnosticsNote"] = $"Could not read the run's output folder: {e.Message}"; }
    }

    /// <summary>
    /// The order matters. Scripts go first so their code does not become text, cell ends become
    /// separators and block tags become line breaks before the remaining tags are stripped, and
    /// entities are decoded only after stripping so a decoded '&lt;' is not taken for a tag. For
    /// example, a row of two cells A and 1 ends up as the line "A | 1".
    /// </summary>
    public static string HtmlToText(string html)
    {
        // Rows and paragraphs become lines, cells become " | ".
        var s = Scripts.Replace(html, "");
        s = Cell.Replace(s, " | ");
        s = Block.Replace(s, "\n");
        s = Tag.Replace(s, "");
        s = WebUtility.HtmlDecode(s);
        s = Spaces.Replace(s, " ");
        s = string.Join("\n", s.Split('\n').Select(l => l.Trim().TrimEnd('|').Trim()));
        s = Blank.Replace(s, "\n");
        return s.Trim();
    }

    /// <summary>
    /// The backreference makes a script block end only at the matching closing tag.
    /// </summary>
    private static readonly Regex Scripts = new(@"<(script|style)[^>]*>.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Cell = new(@"</t[dh]>\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Opening row and heading tags also break lines, so a row starts on its own line even if the
    /// previous one was not closed.
    /// </summary>
    private static readonly Regex Block = new(@"<(br|/tr|/p|/div|/h\d|/li|/table|tr|h\d)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"[ \t\u00A0]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs of blank lines collapse into a single line break, so the text has no empty lines.
    /// </summary>
    private static readonly Regex Blank = new(@"\n\s*\n+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps only digits, minus signs and the decimal mark (as '.'), dropping thousands separators,
    /// spaces, units and a trailing percent. For example, "12,345" with '.' gives 12345, with ','
    /// gives 12.345, and "1.5kW" gives 1.5; a string without digits gives null.
    /// </summary>
    private static double? Num(string? s, char dec)
    {
        s = (WebUtility.HtmlDecode(s ?? "").Replace("\u00A0", "").Replace(" ", "")).TrimEnd('%');
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            if (char.IsDigit(c) || c == '-') sb.Append(c);
            else if (c == dec) sb.Append('.');
        }
        return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// "12,345" + unit label → the report's number as a load or airflow value; an unknown
    /// unit gives {value, unit, display}.
    /// </summary>
    private static JToken? LoadValue(string? unit, string text, bool isLoad, char dec, Document doc)
    {
        // An unparseable value gives null, and ParseSection stores that null under its key.
        var v = Num(text, dec);
        if (v == null) return null;
        ForgeTypeId? u = null;
        // isLoad picks the spec: loads use the cooling-load spec, and airflows the airflow spec.
        var spec = isLoad ? SpecTypeId.CoolingLoad : SpecTypeId.AirFlow;
        switch ((unit ?? "").Trim())
        {
            case "Btu/h": u = UnitTypeId.BritishThermalUnitsPerHour; break;
            case "MBH": u = UnitTypeId.ThousandBritishThermalUnitsPerHour; break;
            case "W": u = UnitTypeId.Watts; break;
            case "kW": u = UnitTypeId.Kilowatts; break;
            case "CFM": u = UnitTypeId.CubicFeetPerMinute; break;
            case "L/s": u = UnitTypeId.LitersPerSecond; break;
            case "m³/h": u = UnitTypeId.CubicMetersPerHour; break;
            case "m³/s": u = UnitTypeId.CubicMetersPerSecond; break;
        }
        // An unlisted or missing unit keeps the number raw next to its unit and the cell text,
        // without converting it.
        if (u == null) return new JObject { ["value"] = v, ["unit"] = unit, ["display"] = text.Trim() };
        // A known unit is converted to Revit internal units before LoadShared.Q, e.g. "12,345"
        // with Btu/h and '.' converts 12345 Btu/h.
        return LoadShared.Q(doc, spec, UnitUtils.ConvertToInternalUnits(v.Value, u));
    }

    /// <summary>Report-table cell → its text, tags removed and whitespace collapsed.</summary>
    internal static string? CellText(string cell) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(cell, "<[^>]+>", " ")), @"\s+", " ").Trim();

    /// <summary>Parses one report section (Building/Zone/Space summary) into a JSON shape.</summary>
    private static JObject ParseSection(string section, bool components, char dec, Document doc)
    {
        // Rows are read as a small state machine: while current is null rows are summary fields; a
        // Cooling or Heating Components row starts a component table attached to cooling or
        // heating; and a "Total" row ends it. currentUnit starts at Btu/h and carries over between
        // tables.
        var cooling = new JObject();
        var heating = new JObject();
        var o = new JObject();
        JObject? current = null;
        JObject? currentRaw = null;
        var currentUnit = "Btu/h";

        foreach (Match row in Row.Matches(section))
        {
            var cells = CellRx.Matches(row.Groups[1].Value).Cast<Match>().Select(c => CellText(c.Groups[1].Value)!).ToList();
            if (cells.Count == 0) continue;
            var label = cells[0];

            if (label.StartsWith("Cooling Components", StringComparison.Ordinal)
                || label.StartsWith("Heating Components", StringComparison.Ordinal))
            {
                currentRaw = label.StartsWith("Cooling Components", StringComparison.Ordinal) ? cooling : heating;
                current = new JObject();
                // the unit the section's own "Total" row is stated in
                var head = cells.Select(c => LabelUnit.Match(c)).FirstOrDefault(x => x.Success && x.Groups[1].Value.EndsWith("Total", StringComparison.Ordinal));
                if (head != null) currentUnit = head.Groups[2].Value;
                continue;
            }
            // Rows with one cell carry no value and are skipped once the component header check
            // has run.
            if (cells.Count < 2) continue;

            if (current == null)
            {
                // the section's summary rows: "Label (unit)" | value
                var lm = LabelUnit.Match(label);
                var field = lm.Success ? lm.Groups[1].Value : label;
                var unit = lm.Success ? lm.Groups[2].Value : null;
                var value = cells[1];
                switch (field)
                {
                    case "Peak Cooling Total Load": cooling["peakTotalLoad"] = LoadValue(unit, value, true, dec, doc); break;
                    case "Peak Cooling Sensible Load": cooling["peakSensibleLoad"] = LoadValue(unit, value, true, dec, doc); break;
                    case "Peak Cooling Latent Load": cooling["peakLatentLoad"] = LoadValue(unit, value, true, dec, doc); break;
                    case "Peak Cooling Month and Hour": cooling["timeOfPeak"] = value; break;
                    case "Peak Cooling Airflow": cooling["peakAirflow"] = LoadValue(unit, value, false, dec, doc); break;
                    case "Maximum Cooling Capacity": cooling["maximumCapacity"] = LoadValue(unit, value, true, dec, doc); break;
                    case "Peak Heating Load": heating["peakLoad"] = LoadValue(unit, value, true, dec, doc); break;
                    case "Peak Heating Airflow": heating["peakAirflow"] = LoadValue(unit, value, false, dec, doc); break;
                    case "Peak Ventilation Airflow": o["peakVentilationAirflow"] = LoadValue(unit, value, false, dec, doc); break;
                    case "Number of People":
                        var people = Num(value, dec);
                        if (people != null) o["numberOfPeople"] = people.Value;
                        break;
                    case "Space Type": o["spaceType"] = value; break;
                }
                continue;
            }

            if (label == "Total")
            {
                // The component object is attached only with includeComponents; either way
                // component mode ends here.
                if (components) currentRaw!["components"] = current;   // only with includeComponents
                current = null;
                continue;
            }
            var lu = LabelUnit.Match(label);
            // A "… Total (unit)" row inside a table switches the unit for the component rows after
            // it.
            if (lu.Success && lu.Groups[1].Value.EndsWith("Total", StringComparison.Ordinal))
            {
                currentUnit = lu.Groups[2].Value;
                continue;
            }
            // Each component's value; a zero contribution is left out.
            var m = Num(cells[1], dec);
            // Keys are camel-cased labels, e.g. "Wall Conduction" gives "wallConduction";
            // magnitudes under 0.005 are left out, and every component is read as a load.
            if (components && m != null && Math.Abs(m.Value) >= 0.005)
                current[char.ToLowerInvariant(label[0]) + label.Substring(1).Replace(" ", "")] = LoadValue(currentUnit, cells[1], true, dec, doc);
            continue;
        }

        // A side with no recognised fields is omitted rather than emitted as an empty object.
        if (cooling.Count > 0) o["cooling"] = cooling;
        if (heating.Count > 0) o["heating"] = heating;
        return o;
    }

    /// <summary>
    /// Values in the report's JSON are treated as watts here, as cubic metres per second for flows
    /// and as degrees Celsius for temperatures, and are converted to internal units for
    /// LoadShared.Q.
    /// </summary>
    private static JToken? LoadValue(Document doc, double? watts) =>
        watts == null ? null : LoadShared.Q(doc, SpecTypeId.CoolingLoad, UnitUtils.ConvertToInternalUnits(watts.Value, UnitTypeId.Watts));

    private static JToken? FlowValue(Document doc, double? m3s) =>
        m3s == null ? null : LoadShared.Q(doc, SpecTypeId.AirFlow, UnitUtils.ConvertToInternalUnits(m3s.Value, UnitTypeId.CubicMetersPerSecond));

    private static JToken? TempValue(Document doc, double? c) =>
        c == null ? null : LoadShared.Q(doc, SpecTypeId.HvacTemperature, UnitUtils.ConvertToInternalUnits(c.Value, UnitTypeId.Celsius));

    /// <summary>
    /// One cooling/heating side of a zone from the report's JSON: the peak condition's
    /// sensible load, airflows and temperatures, plus the totals of the estimated peak load
    /// component table (and, with includeComponents, each component's total).
    /// </summary>
    private static JObject? LoadSideFromTable(JObject? side, Document doc, bool components)
    {
        // A missing side gives null, and a missing peak_condition reads as empty so only the table
        // totals can appear.
        if (side == null) return null;
        var peak = side["peak_condition"] as JObject ?? new JObject();
        var o = new JObject();
        double? Abs(double? value) => value == null ? value : Math.Abs(value.Value);
        // The sizing-factor load is preferred over the plain one, and its magnitude is reported.
        var sens = Abs(peak.Value<double?>("peak_sensible_load_with_sizing_factor")
                       ?? peak.Value<double?>("peak_sensible_load"));
        AddLoad("peakSensibleLoad", LoadValue(doc, sens));
        // The component table's totals; a negative sum flips the sign of the sums and of
        // every component alike.
        double sign = 1;
        if (side["estimated_peak_load_component_table"] is JObject table)
        {
            // grand_total and non-object entries are excluded, and a missing total or latent
            // counts as 0.
            var items = table.Properties().Where(p => p.Name != "grand_total" && p.Value is JObject).ToList();
            var estimatedTotal = items.Sum(p => p.Value.Value<double?>("total") ?? 0);
            var estimatedLatent = items.Sum(p => p.Value.Value<double?>("latent") ?? 0);
            // Example: heating components summing to a total of -3000 set sign to -1, so
            // estimatedTotalLoad is 3000 and each component is negated the same way.
            if (estimatedTotal < 0) sign = -1;
            AddLoad("estimatedTotalLoad", LoadValue(doc, sign * estimatedTotal));
            AddLoad("estimatedLatentLoad", LoadValue(doc, sign * estimatedLatent));
        }
        AddLoad("timeOfPeak", peak.Value<string>("time_of_peak_load"));
        AddLoad("peakAirflow", FlowValue(doc, peak.Value<double?>("main_fan_air_flow")));
        AddLoad("outdoorAirflow", FlowValue(doc, peak.Value<double?>("outside_air_flow")));
        AddLoad("supplyAirTemperature", TempValue(doc, peak.Value<double?>("supply_air_temperature")));
        AddLoad("outdoorDryBulb", TempValue(doc, peak.Value<double?>("outside_dry_bulb_temperature")));
        AddLoad("zoneDryBulb", TempValue(doc, peak.Value<double?>("zone_dry_bulb_temperature")));
        // Per-component totals, emitted only under includeComponents.
        if (components && side["estimated_peak_load_component_table"] is JObject compTable)
        {
            var comps = new JObject();
            foreach (var q in compTable.Properties().Where(p => p.Name != "grand_total" && p.Value is JObject))
            {
                var total = q.Value.Value<double?>("total");
                // Components with no total or a magnitude under 0.005 are left out.
                if (total == null || Math.Abs(total.Value) < 0.005) continue;
                comps[q.Name] = LoadValue(doc, sign * total.Value);
            }
            o["components"] = comps;
        }
        return o;

        // Null values are skipped, so absent fields are omitted instead of emitted as null.
        void AddLoad(string key, JToken? v)
        {
            if (v != null)
                o[key] = v;
        }
    }
}
