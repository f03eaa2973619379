#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// export_sheets — exports sheets and/or views, given by ElementId, to PDF or DWG through
    /// Document.Export; the work runs on the Revit thread through the dispatcher.
    /// 
    /// PDF writes one file per view, or with combine:true a single file named fileName (defaulting to
    /// the document title) holding all of them in the order passed. DWG writes one file per view with
    /// merged views, using the named predefined export setup when dwgSetupName is given.
    /// 
    /// folder defaults to Documents\Revit Exports\&lt;document title&gt; and is created first. colorDepth is
    /// color, grayscale or blackLine and applies to PDF. A view whose export fails, or whose file already
    /// exists while overwrite is false, is reported in failures rather than failing the batch; "files"
    /// lists what this call wrote and "otherFiles" any other new file found in the folder.
    /// </summary>
    internal static class ExportSheetsTool
    {
        /// <summary>
        /// Arguments are checked before the dispatcher runs, so bad input fails without touching
        /// Revit.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            List<long> sheetIds = ArgParse.ReadIdList(args["sheetIds"]);
            List<long> viewIds = ArgParse.ReadIdList(args["viewIds"]);
            if (sheetIds.Count + viewIds.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass sheetIds and/or viewIds (list_views viewType:'DrawingSheet' lists the sheets).");
            // The 500 limit counts sheetIds and viewIds together.
            if (sheetIds.Count + viewIds.Count > 500)
                throw new McpException(McpErrorCodes.InvalidParams, "At most 500 sheets and views per call.");

            string format = (args.Value<string>("format") ?? "pdf").Trim().ToLowerInvariant();
            if (format != "pdf" && format != "dwg")
                throw new McpException(McpErrorCodes.InvalidParams, $"format '{format}' is not pdf or dwg.");

            // combine is refused for DWG rather than ignored.
            bool combine = args.Value<bool?>("combine") ?? false;
            if (combine && format != "pdf")
                throw new McpException(McpErrorCodes.InvalidParams, "combine applies to PDF only.");
            // fileName is read only when combine is true.
            string? fileName = args.Value<string>("fileName");

            string colorDepthName = (args.Value<string>("colorDepth") ?? "color").Trim().ToLowerInvariant();
            ColorDepthType depth = colorDepthName switch
            {
                "color" => ColorDepthType.Color,
                "grayscale" => ColorDepthType.GrayScale,
                "blackline" => ColorDepthType.BlackLine,
                _ => throw new McpException(McpErrorCodes.InvalidParams, $"colorDepth '{colorDepthName}' is not color, grayscale or blackLine."),
            };

            string? dwgSetup = args.Value<string>("dwgSetupName");

            // The target folder is validated here so a malformed path reaches the client as an
            // invalidParams result.
            string? folderArg = args.Value<string>("folder");
            // A blank folder falls back to the default below; a relative one is refused.
            if (!string.IsNullOrWhiteSpace(folderArg) && !Path.IsPathRooted(folderArg.Trim()))
                throw new McpException(McpErrorCodes.InvalidParams, $"folder '{folderArg}' is not an absolute path.",
                    new JObject { ["kind"] = "FolderNotAbsolute" });

            bool overwrite = args.Value<bool?>("overwrite") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Order is sheetIds first then viewIds, matching what the caller passed; which, for a
                // combined PDF, is the order the sheets come out in.
                List<View> views = sheetIds.Select(id => SheetShared.RequireSheet(doc, id, "sheetIds entry"))
                    .Cast<View>()
                    .Concat(viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", false)))
                    .ToList();

                // Views that cannot be printed are refused before anything is written.
                foreach (View view in views)
                {
                    // Every view is checked before the folder is created, so one unprintable view
                    // writes nothing.
                    if (!view.CanBePrinted)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"'{view.Name}' ({view.ViewType}) cannot be printed or exported on its own"
                            + (view is ViewSchedule ? "; edit_sheets op place it and export the sheet." : "."),
                            new JObject { ["kind"] = "NotPrintable", ["viewId"] = view.Id.GetIdValue() });
                }

                // Default: Documents\Revit Exports\ followed by the document title made safe for a
                // file name.
                string folder = string.IsNullOrWhiteSpace(folderArg)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "Revit Exports", SheetShared.SafeFileName(doc.Title))
                    : folderArg!.Trim();
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Could not create or open folder '{folder}': {ex.Message}", new JObject { ["kind"] = "FolderUnavailable" });
                }

                // Files already in the folder before this call; they are left out of otherFiles.
                var before = new HashSet<string>(Directory.GetFiles(folder), StringComparer.OrdinalIgnoreCase);

                var files = new JArray();
                var failures = new JArray();

                // With overwrite true this never skips; otherwise an existing file is left as it
                // is and reported under failures.
                bool SkipExisting(string name, string path)
                {
                    if (overwrite || !File.Exists(path)) return false;
                    failures.Add(new JObject
                    {
                        ["name"] = name,
                        ["kind"] = "FileExists",
                        ["reason"] = $"'{Path.GetFileName(path)}' already exists in the folder and was left as it is; pass overwrite:true to replace it.",
                    });
                    return true;
                }

                using (var scope = new McpWriteScope(uiapp, 1))
                {
                    if (format == "pdf")
                    {
                        IEnumerable<(string name, List<View> views)> groups;
                        // Without combine, each view is its own group and file, named by
                        // SheetFileName.
                        if (!combine)
                            groups = views.Select(v => (ExportSheetsTool.SheetFileName(v), new List<View> { v }));
                        else
                        {
                            groups = new List<(string, List<View>)>();
                            ((List<(string, List<View>)>)groups).Add((SheetShared.SafeFileName(string.IsNullOrWhiteSpace(fileName) ? doc.Title : fileName!), views));
                        }

                        foreach ((string name, List<View> groupViews) in groups)
                        {
                            // The expected path matches the FileName given in PdfOptions, so the
                            // existence check below finds what this group wrote.
                            string path = Path.Combine(folder, name + ".pdf");
                            if (SkipExisting(name, path)) continue;

                            try
                            {
                                bool ok = doc.Export(folder,
                                    groupViews.Select(v => v.Id).ToList(),
                                    PdfOptions(name, depth));

                                // Export's return value alone is not trusted: the file must exist
                                // to count as written.
                                if (ok && File.Exists(path))
                                    files.Add(FileEntry(path, groupViews));
                                else
                                    failures.Add(new JObject
                                    {
                                        ["name"] = name,
                                        ["reason"] = ok ? "Revit reported success but wrote no file"
                                                        : "Revit reported the export failed",
                                    });
                            }
                            catch (Exception ex)
                            {
                                // An exception fails only this group; the batch continues.
                                failures.Add(new JObject { ["name"] = name, ["reason"] = ex.Message });
                            }
                        }
                    }
                    else
                    {
                        DWGExportOptions? opts = null;
                        if (!string.IsNullOrWhiteSpace(dwgSetup))
                        {
                            // An unknown setup name is refused rather than exported with defaults.
                            try { opts = DWGExportOptions.GetPredefinedOptions(doc, dwgSetup!); }
                            catch { opts = null; }
                            if (opts == null)
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"No DWG export setup named '{dwgSetup}' in this project.",
                                    new JObject { ["kind"] = "UnknownExportSetup" });
                        }
                        // Without dwgSetupName, default DWG options are used.
                        opts ??= new DWGExportOptions();
                        // Merged views: one file per view, without separate reference files.
                        opts.MergedViews = true;

                        foreach (View view in views)
                        {
                            string name = ExportSheetsTool.SheetFileName(view);
                            string path = Path.Combine(folder, name + ".dwg");
                            if (SkipExisting(name, path)) continue;

                            try
                            {
                                bool ok = doc.Export(folder, name, new List<ElementId> { view.Id }, opts);
                                if (ok && File.Exists(path))
                                    files.Add(FileEntry(path, new View[] { view }));
                                else
                                    failures.Add(new JObject
                                    {
                                        ["name"] = name,
                                        ["reason"] = ok ? "Revit reported success but wrote no file"
                                                        : "Revit reported the export failed",
                                    });
                            }
                            catch (Exception ex)
                            {
                                failures.Add(new JObject { ["name"] = name, ["reason"] = ex.Message });
                            }
                        }
                    }

                    var main = new JObject
                    {
                        ["format"] = format,
                        ["folder"] = folder,
                        ["fileCount"] = files.Count,
                        ["files"] = files,
                    };
                    // New files in the folder that this call did not report under files.
                    var mainPaths = new HashSet<string>(
                        files.Select(f => (string)f["path"]!), StringComparer.OrdinalIgnoreCase);
                    // Any file new since the snapshot and not listed under files.
                    var otherFiles = Directory.GetFiles(folder)
                        .Where(p => !before.Contains(p) && !mainPaths.Contains(p))
                        .ToList();
                    if (otherFiles.Count > 0)
                        main["otherFiles"] = new JArray(otherFiles.Select(p => (JToken)Path.GetFileName(p)).ToArray());
                    if (failures.Count > 0)
                        main["failures"] = failures;

                    scope.AttachWarnings(main);
                    return (JToken)main;
                }
            });
        }

        /// <summary>
        /// Combine is always true, so every group, single-view ones included, is written as one
        /// file named by FileName.
        /// </summary>
        private static PDFExportOptions PdfOptions(string name, ColorDepthType depth) => new PDFExportOptions
        {
            Combine = true,
            FileName = name,
            ColorDepth = depth,
            // Crop boundaries, scope boxes and reference planes are left out of the output.
            HideCropBoundaries = true,
            HideScopeBoxes = true,
            HideReferencePlane = true,
            HideUnreferencedViewTags = false,
        };

        internal static JObject FileEntry(string path, IEnumerable<View> views)
        {
            var f = new JObject
            {
                ["path"] = path,
                ["viewIds"] = McpJson.Ids(views.Select(v => v.Id.GetIdValue())),
            };
            // Size is best effort; an unreadable file just has no bytes entry.
            try { f["bytes"] = new FileInfo(path).Length; } catch { }
            return f;
        }

        /// <summary>
        /// The file name a view is exported under: a sheet's number and name, otherwise the view's type and name.
        /// </summary>
        internal static string SheetFileName(View v) => SheetShared.SafeFileName(v is ViewSheet s
            ? $"{s.SheetNumber} - {s.Name}" : $"{v.ViewType} - {v.Name}");
    }
}
