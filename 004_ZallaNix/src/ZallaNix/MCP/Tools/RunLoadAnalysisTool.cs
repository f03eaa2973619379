/*
 * Runs a heating and cooling loads report or a Systems Analysis on a Revit document and returns a
 * JSON description of the run. Arguments are read first; all document work then runs on Revit's
 * thread through RevitDispatcher, where readiness checks can refuse an unready model. Both engines
 * share the local WriteWork, which builds or reuses the energy analysis model inside the same
 * write scope that creates the report view and starts the analysis. Each branch fills one shared
 * result object with the checks, energy-model facts, write-scope snapshot, report view id,
 * completion state and a hint for the next tool call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// run_load_analysis -- runs one of Revit's load analyses and returns the report view ID; the
    /// results are on that view, read back by read_load_report.
    ///
    /// The two engines:
    ///
    ///  - "loads" calls ViewHVACLoadsReport.RunLoadsAnalysis() (Revit 2027+).
    ///  - "systems" calls ViewSystemsAnalysisReport.RequestSystemsAnalysis(SystemsAnalysisOptions),
    ///    which runs in the background, so this tool returns at once.
    ///
    /// A model that fails the readiness checks is refused unless ignoreChecks is true. When no output
    /// folder is given for Systems Analysis, each run writes into its own temporary folder.
    /// </summary>
    internal static class RunLoadAnalysisTool
    {
        /// <summary>
        /// Arguments are validated before dispatching, so a bad engine fails without touching the
        /// document. Trimming and lower-casing turn " Loads " into "loads"; a missing engine
        /// becomes "" and is rejected.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var engine = (args.Value<string>("engine") ?? "").Trim().ToLowerInvariant();
            if (engine != "loads" && engine != "systems")
                throw new McpException(-32602,
                    "engine is required: 'systems' (Systems Analysis) or 'loads' (the Heating and Cooling Loads report, Revit 2027+).",
                    null);

            // Absent keys stay null and whitespace-only values become "", which the later
            // IsNullOrEmpty tests treat the same as absent.
            var reportName = args.Value<string>("reportName")?.Trim();
            var weatherFile = args.Value<string>("weatherFile")?.Trim();
            var workflow = args.Value<string>("workflow")?.Trim();
            var outputFolder = args.Value<string>("outputFolder")?.Trim();
            var style = args.Value<string>("reportStyle")?.Trim();
            // Only an explicit true skips the readiness refusal; false, null or a missing key all
            // keep it.
            var force = args.Value<bool?>("ignoreChecks") == true;

            // The delegate runs through RevitDispatcher.RunAsync, and every document read and
            // write happens inside it.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // The readiness facts go back either way, so a refusal is never unexplained.
                JObject checks = LoadShared.Checks(doc);

                // A model is refused when computeVolumes is false or no enclosed space exists. The
                // casts need Checks to supply both keys as a bool and an int. The issue texts are
                // joined with spaces into the message, and the full checks object goes in the
                // error data.
                if (!force && ((bool)checks["computeVolumes"] == false || (int)checks["enclosedSpaceCount"] == 0))
                    throw new McpException(-32003,
                        "The model is not ready for a load analysis: "
                            + string.Join(" ", ((JArray)checks["issues"]).Select(x => x.ToString()))
                            + " (ignoreChecks:true runs it anyway.)",
                        new JObject
                        {
                            ["kind"] = "NotReady",
                            ["checks"] = checks,
                        });

                // The default name carries local time to the second, with dots in the time part,
                // so two runs started in the same second get the same name.
                if (string.IsNullOrEmpty(reportName))
                    reportName = (engine == "loads" ? "Loads Report " : "Systems Analysis ")
                        + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);

                // The nested functions write into this object through the closure; WriteWork adds
                // energyModel to it.
                var result = new JObject { ["engine"] = engine, ["checks"] = checks };

                // When no energy model has been built yet, it is built regardless of rebuildEnergyModel.
                bool rebuild = args.Value<bool?>("rebuildEnergyModel") ?? true;

                // WriteWork is called inside each write scope, so building the energy model and
                // creating the report share one write. It also returns its own object so a refusal
                // error can report whether a model was built.
                JObject WriteWork()
                {
                    var rebuilt = new JObject();

                    // An explicit rebuildEnergyModel:false only skips the build when a main energy
                    // model already exists.
                    if (rebuild || EnergyAnalysisDetailModel.GetMainEnergyAnalysisDetailModel(doc) == null)
                    {
                        using (var options = new EnergyAnalysisDetailModelOptions
                        {
                            Tier = EnergyAnalysisDetailModelTier.Final,
                            EnergyModelType = EnergyModelType.BuildingElement,
                        })
                        {
                            // The options object is disposed when the using block ends, after
                            // Create has used it.
                            var detailModel = EnergyAnalysisDetailModel.Create(doc, options);
                            rebuilt["rebuilt"] = true;
                            // The counts are best-effort: a getter that throws leaves its key out
                            // instead of failing the build.
                            try { rebuilt["analyticalSpaceCount"] = detailModel.GetAnalyticalSpaces().Count; } catch { }
                            try { rebuilt["analyticalSurfaceCount"] = detailModel.GetAnalyticalSurfaces().Count; } catch { }
                        }
                    }
                    else
                        rebuilt["rebuilt"] = false;

                    result["energyModel"] = rebuilt;
                    return rebuilt;
                }

                if (engine == "loads")
                {
                    ViewHVACLoadsReport rep = null;
                    // rep is assigned inside the lambda and read after Write returns, so the code
                    // below relies on Write having run the lambda. The lambda itself returns an
                    // empty object; what Write returns is merged into result.
                    JObject snapshot = McpWriteScope.Write(uiapp, doc, "Run heating and cooling loads", () =>
                    {
                        var ec = WriteWork();
                        rep = ViewHVACLoadsReport.Create(doc, reportName);
                        try { rep.RunLoadsAnalysis(); }
                        catch (Exception ex)
                        {
                            // The error data carries the energy-model facts from WriteWork, so the
                            // caller can see whether a model was built before the refusal.
                            throw new McpException(-32003,
                                "Revit refused to run Heating and Cooling Loads: " + ex.Message
                                + " Nothing was changed.",
                                new JObject { ["kind"] = "AnalysisRefused", ["energyModel"] = ec });
                        }
                        return new JObject();
                    });
                    // Snapshot properties overwrite any result keys with the same name.
                    foreach (var p in snapshot.Properties()) result[p.Name] = p.Value;
                    result["reportViewId"] = rep.Id.GetIdValue();
                    result["reportName"] = rep.Name;
                    bool completed = false;
                    // A call that throws counts as not completed.
                    try { completed = rep.IsAnalysisCompleted(); } catch { }
                    result["completed"] = completed;

                    // Opening the report view is best-effort: a view that cannot be shown does not undo
                    // the analysis.
                    try
                    {
                        // A result that is neither Applied nor Failed leaves reportOpened false
                        // with no note.
                        var act = DocumentTarget.ActivateView(uiapp, doc, rep, out string activateNote);
                        result["reportOpened"] = act == DocumentTarget.ActivationResult.Applied;
                        if (act == DocumentTarget.ActivationResult.Failed)
                            result["reportNote"] =
                                "The report view could not be opened (" + activateNote
                                + "); read_load_report opens it.";
                    }
                    catch (Exception ex)
                    {
                        result["reportOpened"] = false;
                        result["reportNote"] = "The report view could not be opened (" + ex.Message
                            + "); read_load_report opens it.";
                    }
                    result["next"] = "read_load_report reportViewId " + rep.Id.GetIdValue()
                        + ": building, zones (and includeSpaces: spaces) peak cooling / heating loads and"
                        + " airflow, from the report Revit generates when its view is shown. Revit 2027"
                        + " does not write them to the spaces' Calculated load parameters, so"
                        + " describe_spaces / list_zones do not show them.";
                    return result;
                }

                // ----- Systems Analysis (EnergyPlus) -------------------------------------------------

                var analysisOptions = new SystemsAnalysisOptions();

                // The weather file is checked on disk before any write, so a bad path fails
                // without changing the document.
                if (!string.IsNullOrEmpty(weatherFile))
                {
                    if (!File.Exists(weatherFile))
                        throw new McpException(-32602,
                            "weatherFile '" + weatherFile + "' does not exist (an EnergyPlus .epw file).",
                            null);
                    analysisOptions.WeatherFile = weatherFile;
                }

                if (!string.IsNullOrEmpty(workflow))
                {
                    string file = workflow;
                    // An existing file path is used as given; any other value is treated as a
                    // workflow name.
                    if (!File.Exists(file))
                    {
                        // Not a path: it is a workflow NAME, looked up among Revit's Systems Analysis workflows.
                        IDictionary<string, string> names = null;
                        // If listing workflows throws, names stays null, hit becomes null, and the
                        // error lists "(none)".
                        try { names = uiapp.Application.GetSystemsAnalysisWorkflows(); } catch { }
                        // The key match ignores case, so "default" finds a workflow registered as
                        // "Default".
                        var hit = names?.FirstOrDefault(kv =>
                            string.Equals(kv.Key, workflow, StringComparison.OrdinalIgnoreCase));
                        // FirstOrDefault on a KeyValuePair struct returns the DEFAULT, not null, on a
                        // miss, so .Value must be checked rather than the pair.
                        if (hit?.Value == null || string.IsNullOrEmpty(hit.Value.Value))
                            throw new McpException(-32602,
                                "workflow '" + workflow + "' is neither a file nor a Systems Analysis workflow name."
                                + " Names: " + (names == null ? "(none)" : string.Join(", ", names.Keys)) + ".",
                                null);
                        // The workflow's dictionary value is used as the workflow file.
                        file = hit.Value.Value;
                    }
                    analysisOptions.WorkflowFile = file;
                }

                // ownFolder records that this tool made up the path, so the folder can be removed
                // if the request is refused. The millisecond timestamp keeps separate runs in
                // separate folders.
                bool ownFolder = string.IsNullOrEmpty(outputFolder);
                if (ownFolder)
                    outputFolder = Path.Combine(Path.GetTempPath(), "DorleRaSystemsAnalysis",
                        DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // caller folder is reused.
                try { Directory.CreateDirectory(outputFolder); }
                catch (Exception ex)
                {
                    throw new McpException(-32602,
                        "outputFolder '" + outputFolder + "' could not be created: " + ex.Message,
                        null);
                }
                analysisOptions.OutputFolder = outputFolder;
                result["outputFolder"] = outputFolder;

                ViewSystemsAnalysisReport report = null;
                JObject csnap = McpWriteScope.Write(uiapp, doc, "Run systems analysis", () =>
                {
                    // 1. The energy model first, where the caller asked for one.
                    JObject em = WriteWork();

                    // 2. Create the report view, then request the analysis, which runs in the background.
                    report = ViewSystemsAnalysisReport.Create(doc, reportName);
                    // The style is parsed inside the write, so an invalid reportStyle fails after
                    // the energy model work and report creation have begun within that write.
                    if (!string.IsNullOrEmpty(style))
                        report.ReportStyle = LoadShared.ParseEnum<SystemsAnalysisReportStyle>(style, "reportStyle");

                    try { report.RequestSystemsAnalysis(analysisOptions); }
                    catch (Exception ex)
                    {
                        // Directory.Delete without the recursive flag removes only an empty
                        // folder; any failure is ignored so the refusal below is still thrown.
                        if (ownFolder)
                        {
                            // The caller never saw this path.
                            try { Directory.Delete(outputFolder); } catch { }
                        }
                        throw new McpException(-32003,
                            "Revit refused to start Systems Analysis: " + ex.Message + " Nothing was changed.",
                            new JObject { ["kind"] = "AnalysisRefused", ["energyModel"] = em });
                    }

                    return new JObject();
                });
                foreach (var p in csnap.Properties()) result[p.Name] = p.Value;

                // Warnings about what the analysis will get wrong travel in the result; they do not stop
                // the run. Best-effort: a miss here must not lose a started analysis.
                JArray loadWarnings = null;
                try
                {
                    // Warnings are computed after the write scope from the main energy model, so
                    // they describe the model this run built or reused.
                    loadWarnings = DescribeEnergyModelTool.SystemsAnalysisWarnings(doc,
                        EnergyAnalysisDetailModel.GetMainEnergyAnalysisDetailModel(doc));
                }
                catch { }
                // An empty list is left out, which keeps the loadWarnings test in the next hint
                // false.
                if (loadWarnings != null && loadWarnings.Count > 0)
                    result["loadWarnings"] = loadWarnings;

                if (string.IsNullOrEmpty(weatherFile))
                {
                    result["weatherNote"] = "No weatherFile: Revit uses the weather for the project"
                        + " location's weather station (read_load_report shows the file once the run has"
                        + " started). Pass an .epw to use other weather.";
                }
                result["reportViewId"] = report.Id.GetIdValue();
                result["reportName"] = report.Name;
                bool systemsCompleted = false;
                // Completion is read right after the background request, so the caller polls
                // read_load_report to see later progress.
                try { systemsCompleted = report.IsAnalysisCompleted(); } catch { }
                result["completed"] = systemsCompleted;
                // The sentence about loadWarnings is appended only when the key was set above.
                result["next"] = "Systems Analysis runs in the background (EnergyPlus; minutes). Call"
                    + " read_load_report reportViewId " + report.Id.GetIdValue()
                    + " until completed is true: its zones are the results (per-zone peak cooling / heating"
                    + " loads and airflow). Systems Analysis does NOT fill the spaces' Calculated load"
                    + " parameters, so describe_spaces / list_zones will not show these loads."
                    + (result["loadWarnings"] != null
                        ? " The run will SUCCEED, but loadWarnings lists what it will get wrong: tell the"
                          + " user before quoting its numbers."
                        : "");
                return result;
            });
        }
    }
}
