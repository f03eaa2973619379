/*
 * Provides MCP tool handlers that capture one of the product's dialogs or the Revit ribbon as a
 * PNG, and that list, save or apply dialog layout presets. CaptureAsync checks everything it can
 * from the request first. On the Revit side it then checks element ids, writes any preset layout,
 * and opens the dialog inside a transaction group that is rolled back while a capture session is
 * armed. Afterwards it writes the earlier layout back and builds either a result object or a
 * CaptureFailed error. CaptureRibbonAsync starts a ribbon capture and waits for it with a timeout.
 * Shared helpers validate paths and emit the image as base64, and also as a file when one is asked
 * for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.DialogCapture;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>Capturing one of the product's own true dialogs as an image, and showing
/// the layout of a preset as structure.</summary>
internal static class DialogCaptureTools
{
    /// <summary>
    /// The method is not async, so the argument checks before RevitDispatcher.RunAsync throw
    /// straight to the caller instead of faulting the returned Task, and Revit is never reached for
    /// a malformed request.
    /// </summary>
    public static Task<JToken> CaptureAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);

        DialogEntry entry = RequireDialog(args);
        string presetPath = OptionalPath(args, "presetPath");
        bool dryRun = args.Value<bool?>("dryRun") ?? false;
        // A dry run writes no PNG by default, so explicitly asking for one is refused rather
        // than ignored: the caller would otherwise believe an image exists.
        string outputPath = PngOutputPath(args, dryRun);

        // Defaults when a key is absent: strictMatch false, frameBorder true, cornerMask 5 pixels.
        CaptureRequest req = new CaptureRequest
        {
            WindowType = entry.WindowType,
            DryRun = dryRun,
            ScrollTo = ParseScrollTo(args["scrollTo"]),
            IsolateSection = args.Value<string>("isolateSection"),
            StrictMatch = args.Value<bool?>("strictMatch") ?? false,
            FrameBorder = args.Value<bool?>("frameBorder") ?? true,
            CornerMask = args.Value<int?>("cornerMask") ?? 5
        };
        // The range is inclusive, so 0 and 30 pass and 31 is refused.
        if (req.CornerMask < 0 || req.CornerMask > 30)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"cornerMask must be 0..30 pixels (got {req.CornerMask}).", null);

        JObject window = args["window"] as JObject;
        if (window != null)
        {
            // Width and Height stay null when absent.
            req.Width = window.Value<int?>("width");
            req.Height = window.Value<int?>("height");
            // These are lifted comparisons on int?, so a null size compares false and passes. For
            // example {"width":300} alone is accepted with Height null, while {"height":100} is
            // refused because 100 < 150.
            if (req.Width < 200 || req.Height < 150 || req.Width > 4000 || req.Height > 4000)
                throw new McpException(McpErrorCodes.InvalidParams, "window width must be 200..4000 and height 150..4000 pixels.", null);
        }

        JObject grids = args["grids"] as JObject;
        if (grids != null)
        {
            // One converter parses every length string in every grid.
            GridLengthConverter conv = new GridLengthConverter();
            foreach (var kv in grids)
            {
                JObject spec = kv.Value as JObject;
                if (spec == null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"grids.{kv.Key} must be an object {{columns?, rows?}}.", null);
                // Each named grid maps to a (columns, rows) pair. Either side is null when that
                // key was absent or null, which leaves those definitions untouched.
                req.Grids[kv.Key] = (ParseLengths(conv, spec["columns"], $"grids.{kv.Key}.columns"),
                                     ParseLengths(conv, spec["rows"], $"grids.{kv.Key}.rows"));
            }
        }

        JArray expand = args["expand"] as JArray;
        if (expand != null)
            req.Expand = expand.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

        // An absent or non-array value gives an empty list. For each entry, the (long) conversion
        // is applied as it stands.
        List<long> idValues = (args["elementIds"] as JArray)?.Select(t => (long)t).ToList() ?? new List<long>();
        List<long> selectValues = (args["select"] as JArray)?.Select(t => (long)t).ToList() ?? new List<long>();
        // Rejected before Revit begins, with the dialogs that do have a selection.
        if (selectValues.Count > 0 && entry.Choose == null)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"select: {entry.Title} has nothing to choose. Dialogs that take select: " +
                string.Join(", ", DialogCatalog.All.Where(e => e.Choose != null).Select(e => e.Key)) + ".", null);

        // Everything from here on runs through RevitDispatcher with the UIApplication. The lambda
        // uses entry, req, idValues and selectValues prepared above.
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            // DocumentTarget.Resolve picks the document from the request's arguments.
            // NeedsDmProject dialogs then also require a project accepted by RequireDmProject.
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            Document doc = uidoc.Document;
            if (entry.NeedsDmProject) DocumentTarget.RequireDmProject(doc);

            List<ElementId> ids = new List<ElementId>();
            // The first id missing from the document stops the request with -32002 and kind
            // ElementNotFound, before any layout is written or the dialog is opened.
            foreach (long v in idValues)
            {
                ElementId id = v.MakeElementId();
                if (doc.GetElement(id) == null)
                    throw new McpException(-32002,
                        $"elementIds: {v} is not an element in '{doc.Title}'.",
                        new JObject { ["kind"] = "ElementNotFound" });
                ids.Add(id);
            }

            // Handed over only if the dialog opens on an element of that kind; the rest
            // are reported rather than silently opened on their type. strictMatch turns
            // the report into a refusal for callers that check every elementId.
            List<ElementId> used = entry.IdsUsed(doc, ids);
            string ignoredWarning = null;
            // Example: three ids are given and IdsUsed keeps one. The other two are named in the
            // warning, and with strictMatch the warning becomes an InvalidParams error instead.
            if (used.Count < ids.Count)
            {
                ignoredWarning = $"elementIds: {entry.Title} does not open on " +
                    string.Join(", ", ids.Where(id => !used.Contains(id))) + ", so they were ignored. " +
                    $"It takes {entry.ElementHint ?? "no elements"}.";
                if (req.StrictMatch)
                    throw new McpException(McpErrorCodes.InvalidParams, ignoredWarning + " (strictMatch)",
                        new JObject { ["kind"] = "ElementsIgnored" });
            }

            List<ElementId> chosen = new List<ElementId>();
            // Select ids are checked for existence only. They are not filtered by IdsUsed.
            foreach (long v in selectValues)
            {
                ElementId id = v.MakeElementId();
                if (doc.GetElement(id) == null)
                    throw new McpException(-32002,
                        $"select: {v} is not an element in '{doc.Title}'.",
                        new JObject { ["kind"] = "ElementNotFound" });
                chosen.Add(id);
            }
            // chosen is non-empty only when selectValues was, and that case was already refused
            // for an entry without Choose, so the null-forgiving Choose! holds here.
            if (chosen.Count > 0)
                req.Choose = w => entry.Choose!(w, chosen);

            // A preset is loaded before anything is changed, so a bad file fails without
            // having touched the project. It is written just before the capture, which
            // is when it is the only layout the dialog reads: the Revit-wide one the
            // user had is kept and put back afterward.
            DialogLayoutPreset preset = presetPath == null ? null
                : DialogLayoutPreset.Load(presetPath, entry);
            // The current layout is read even when no preset is given, so the finally block below
            // always has something to write back.
            DialogLayoutPreset yours = DialogLayoutPreset.ReadRegistry(entry);

            DialogCaptureSession session = new DialogCaptureSession(req);
            if (ignoredWarning != null) session.Warnings.Add(ignoredWarning);

            // A failure to open is held here instead of thrown. This lets the session be disarmed,
            // the group rolled back and the layout restored first, and the failure is then
            // reported together with what the session saw.
            Exception launchError = null;
            using (var scope = new McpWriteScope(uiapp, 1))
            {
                try
                {
                    preset?.WriteRegistry();

                    // Everything the dialog does inside the scope (an OK that stores an
                    // edited value) is inside the group, so captures leave no trace.
                    RunRolledBack(doc, () =>
                    {
                        // The session is armed before Launch so it is already watching when the
                        // window appears. Disarm sits in a finally so the session is turned off
                        // however the block ends.
                        session.Arm();
                        try
                        {
                            try { entry.Launch!(uidoc, used); }
                            catch (Exception ex) { launchError = ex; }
                        }
                        finally { session.Disarm(); }
                    });
                }
                finally
                {
                    // This writes back the layout read before any change, and it does so even when
                    // no preset was written. A failure here only adds a warning, so a good capture
                    // is still returned.
                    try { yours.WriteRegistry(); }
                    catch (Exception ex)
                    {
                        session.Warnings.Add(
                            $"Your own saved layout of {entry.Title} could not be put back ({ex.Message}): " +
                            "it now opens with the capture's layout until it is resized by hand.");
                    }
                }

                if (!session.Captured)
                {
                    // The message is picked in order: the session's own error, then a launch
                    // exception, then the dialog never being seen (listing any other windows that
                    // opened), and otherwise the dialog closing before it was captured.
                    string message = session.Error
                        ?? (launchError != null ? $"Opening {entry.Title} failed: {launchError.Message}"
                            : !session.TargetSeen
                                ? entry.Title + " did not open (window " + entry.WindowType + ")" +
                                  (session.OtherWindows.Count > 0
                                      ? "; opened instead: " + string.Join(", ", session.OtherWindows) + "." : ".")
                                : entry.Title + " closed before it could be captured.");
                    JObject errData = new JObject { ["kind"] = "CaptureFailed", ["dialog"] = entry.Key };
                    if (launchError != null)
                    {
                        errData["exception"] = launchError.GetType().Name;
                        // The stack trace is split into lines, trimmed, stripped of blank lines
                        // and cut to the first 12.
                        errData["stack"] = new JArray(
                            (launchError.StackTrace ?? "").Split('\n')
                                .Select(l => l.Trim()).Where(l => l.Length > 0).Take(12));
                    }
                    if (session.Warnings.Count > 0) errData["warnings"] = new JArray(session.Warnings);
                    // The write scope adds its own warnings to the error data before the -32000
                    // error is thrown.
                    scope.AttachWarnings(errData);
                    throw new McpException(-32000, message, errData);
                }

                JObject result = new JObject
                {
                    ["dialog"] = entry.Key,
                    ["windowType"] = entry.WindowType,
                    ["window"] = new JObject { ["width"] = session.PixelWidth, ["height"] = session.PixelHeight },
                    ["layout"] = preset != null ? (JToken)presetPath : "current",
                    ["grids"] = session.Grids,
                    ["visibleLabels"] = session.VisibleLabels
                };
                // Only when a position was asked for: a capture that says nothing was
                // left exactly where it opened, and proof where it says something.
                if (session.ScrolledTo.Count > 0) result["scrolledTo"] = session.ScrolledTo;
                if (session.IsolatedSection != null) result["isolatedSection"] = session.IsolatedSection;
                if (session.Expanded.Count > 0) result["expanded"] = session.Expanded;
                // The display scale is reported only when it differs from 1 by more than 0.001.
                // For example 1.25 is included, while 1.0 is left out.
                if (Math.Abs(session.DpiScale - 1.0) > 0.001) result["displayScale"] = session.DpiScale;
                if (session.OtherWindows.Count > 0)
                    result["otherWindowsOpened"] = new JArray(session.OtherWindows);
                if (dryRun)
                {
                    result["dryRun"] = true; // no image is or was made of it
                }
                else
                {
                    // Png is taken as set whenever Captured is true and this is not a dry run.
                    AddPng(result, session.Png!, outputPath);
                }
                if (session.Warnings.Count > 0) result["warnings"] = new JArray(session.Warnings);
                return (JToken)result;
            }
        });
    }

    /// <summary>scrollTo: absent or null asks for nothing; each entry is a string
    /// (searched in every scroll area) or {in?, to}.</summary>
    private static List<(string In, string To)> ParseScrollTo(JToken t)
    {
        // A single value counts as a one-entry list. For example "Materials" becomes (null,
        // "Materials"), and {"in":" Left ","to":"Tags"} becomes ("Left", "Tags").
        List<(string In, string To)> result = new List<(string In, string To)>();
        if (t == null || t.Type == JTokenType.Null) return result;

        IEnumerable<JToken> entries = t is JArray a ? a : new[] { t };
        foreach (JToken e in entries)
        {
            if (e.Type == JTokenType.String)
            {
                string s = (string)e;
                // A blank string is skipped silently. A number, an array, or an object without
                // "to" falls through to the error below instead.
                if (!string.IsNullOrWhiteSpace(s)) result.Add((null, s));
                continue;
            }
            JObject o = e as JObject;
            if (o != null && !string.IsNullOrWhiteSpace(o.Value<string>("to")))
            {
                string area = o.Value<string>("in");
                // Only "in" is trimmed and turned into null when blank. "to" is kept as given.
                result.Add((string.IsNullOrWhiteSpace(area) ? null : area.Trim(), o.Value<string>("to")));
            }
            else
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "scrollTo entries must be text or {in?, to} with to set (got " + e.ToString(Newtonsoft.Json.Formatting.None) + ").", null);
            }
        }
        return result;
    }

    /// <summary>A grids entry: null when the key is absent or null (leave the
    /// definitions alone), otherwise the definition's strings (Auto, 250, *, 2*, ...).</summary>
    private static List<GridLength> ParseLengths(GridLengthConverter conv, JToken t, string what)
    {
        // An absent or null value returns null, meaning leave alone. An empty array returns an
        // empty list, which is a different request.
        if (t == null || t.Type == JTokenType.Null) return null;
        JArray a = t as JArray;
        if (a == null)
            throw new McpException(McpErrorCodes.InvalidParams, what + " must be an array of lengths such as \"Auto\", \"250\", \"*\", \"2*\".", null);
        List<GridLength> result = new List<GridLength>();
        foreach (JToken part in a)
        {
            // Non-string tokens are turned into text first, so the number 250 is parsed as "250"
            // pixels.
            string text = part.Type == JTokenType.String ? (string)part : part.ToString();
            // Any converter failure is rethrown as InvalidParams naming the grid path and the
            // offending text.
            try { result.Add((GridLength)conv.ConvertFromInvariantString(text)); }
            catch { throw new McpException(McpErrorCodes.InvalidParams, what + ": '" + text + "' is not a grid length (use \"Auto\", a number of pixels, \"*\" or \"2*\").", null); }
        }
        return result;
    }

    private static RibbonHalf ParseHalf(string s)
    {
        // Input is trimmed and case-insensitive. Null, blank and "whole" all give Whole, so "LEFT
        // " gives Left.
        switch (NullIfBlank(s)?.ToLowerInvariant())
        {
            case null: case "whole": return RibbonHalf.Whole;
            case "left": return RibbonHalf.Left;
            case "right": return RibbonHalf.Right;
            default: throw new McpException(McpErrorCodes.InvalidParams, $"half: '{s}' is not left, right or whole.", null);
        }
    }

    /// <summary>The Revit screen reduced to the tabs, or the drop-down one named
    /// command opens in it. The whole screen is what Revit puts on.</summary>
    public static async Task<JToken> CaptureRibbonAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);

        bool dryRun = args.Value<bool?>("dryRun") ?? false;
        string outputPath = PngOutputPath(args, dryRun);
        // Returns null when the key is absent, so KeepTabs can stay null while Keep falls back to
        // an empty list.
        List<string> strings(string name)
        {
            JArray a = args[name] as JArray;
            return a?.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }
        RibbonCaptureRequest req = new RibbonCaptureRequest
        {
            Tab = NullIfBlank(args.Value<string>("tab")),
            Command = NullIfBlank(args.Value<string>("command")),
            Keep = strings("keep") ?? new List<string>(),
            OpenDropdown = NullIfBlank(args.Value<string>("openDropdown")),
            KeepTabs = strings("keepTabs"),
            HideFileText = args.Value<bool?>("hideFileText") ?? true,
            Half = ParseHalf(args.Value<string>("half")),
            Inspect = NullIfBlank(args.Value<string>("inspect")),
            DryRun = dryRun
        };

        RibbonCapture capture = new RibbonCapture(req);
        // Only Start runs on the Revit side. The capture then carries on by itself and signals
        // Completion.
        await RevitDispatcher.RunAsync(_ => capture.Start());

        // The wait allows the request's Timeout plus a 10-second margin. For example, a 30-second
        // timeout is given up on after 40 seconds.
        Task finished = await Task.WhenAny(capture.Completion, Task.Delay(req.Timeout + TimeSpan.FromSeconds(10)));
        if (!ReferenceEquals(finished, capture.Completion))
        {
            // On timeout the capture is aborted with a reason, and the error states that ribbon
            // changes are being undone.
            capture.Abort("Revit did not get to the capture (busy?).");
            throw new McpException(-32000,
                "capture_ribbon timed out: Revit did not finish the capture. Every ribbon change is being undone.",
                new JObject { ["kind"] = "CaptureFailed" });
        }
        // Completion has finished at this point, so awaiting it only rethrows a fault or
        // continues.
        await capture.Completion; // rethrows a failure with its own code and warnings

        JObject result = new JObject();
        // Each entry of the capture's report is copied as a top-level result key, before the image
        // or dryRun keys are added.
        foreach (var kv in capture.Report) result[kv.Key] = kv.Value;
        if (dryRun)
        {
            result["dryRun"] = true;
        }
        else
        {
            result["image"] = new JObject { ["width"] = capture.PixelWidth, ["height"] = capture.PixelHeight };
            AddPng(result, capture.Png, outputPath);
        }
        if (capture.Warnings.Count > 0) result["warnings"] = new JArray(capture.Warnings);
        return result;
    }

    private static string NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static Task<JToken> LayoutAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
        // op is trimmed and lowercased, so " List " works, and a missing op becomes "" and is
        // refused by the default case. Unlike CaptureAsync, this check runs inside the Revit
        // dispatch.
        string op = (args.Value<string>("op") ?? "").Trim().ToLowerInvariant();

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            switch (op)
            {
                case "list":
                    JArray all = new JArray();
                    // Each catalog entry is listed with a summary of the layout currently stored
                    // for it.
                    foreach (DialogEntry e in DialogCatalog.All)
                    {
                        all.Add(new JObject
                        {
                            ["dialog"] = e.Key,
                            ["title"] = e.Title,
                            ["windowType"] = e.WindowType,
                            ["elementIds"] = e.ElementHint ?? "none (the dialog opens on no element)",
                            ["select"] = e.ChooseHint ?? "not available",
                            ["currentLayout"] = DialogLayoutPreset.ReadRegistry(e).Summary()
                        });
                    }
                    return (JToken)new JObject { ["product"] = "AeroAquaBIM", ["count"] = all.Count, ["dialogs"] = all };

                case "save":
                {
                    DialogEntry entry = RequireDialog(args);
                    string path = RequirePresetPath(args);
                    DialogLayoutPreset layout = DialogLayoutPreset.ReadRegistry(entry);
                    // No stored values means the dialog has not stored a layout yet, so there is
                    // nothing to save and the request fails with -32003.
                    if (layout.Values.Count == 0)
                        throw new McpException(-32003,
                            entry.Title + " has no saved layout yet: open it in AeroAquaBIM, size it and its dividers, close it, then save.",
                            new JObject { ["kind"] = "NoSavedLayout" });
                    layout.Save(path);
                    return (JToken)new JObject
                    {
                        ["op"] = "save", ["dialog"] = entry.Key, ["presetPath"] = path, ["layout"] = layout.Summary()
                    };
                }

                case "apply":
                {
                    DialogEntry entry = RequireDialog(args);
                    string path = RequirePresetPath(args);
                    DialogLayoutPreset layout = DialogLayoutPreset.Load(path, entry);
                    // This write is not undone afterwards. The applied layout stays until the
                    // dialog is resized by hand.
                    layout.WriteRegistry();
                    return (JToken)new JObject
                    {
                        ["op"] = "apply", ["dialog"] = entry.Key, ["presetPath"] = path, ["layout"] = layout.Summary(),
                        ["note"] = entry.Title + " opens with this layout from now on, until it is resized by hand. "
                                 + "capture_dialog does not need this: it applies a preset itself and puts your layout back afterward."
                    };
                }

                default:
                    throw new McpException(McpErrorCodes.InvalidParams, $"op must be list, save or apply (got '{op}').", null);
            }
        });
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Everything the dialog changes inside the scope happens in a transaction
    /// group that is discarded. The group is what guarantees the project stays clean - a
    /// dialog that ended it itself is an error, because then the dialog's changes would
    /// sit in the history.</summary>
    private static void RunRolledBack(Document doc, System.Action action)
    {
        // The group is disposed after the finally block below has run, so the rollback happens
        // before disposal.
        using (TransactionGroup group = new TransactionGroup(doc, "Capture dialog (MCP)"))
        {
            group.Start();
            try { action(); }
            finally
            {
                // The status is checked before rolling back. Because this throw happens inside
                // finally, it takes the place of any exception action was already raising.
                TransactionStatus s = group.GetStatus();
                if (s != TransactionStatus.Started)
                    throw new McpException(-32000,
                        $"The capture's transaction group was ended by the dialog ({s}), so what the dialog did " +
                        "may not have been rolled back. Close the project without saving.",
                        new JObject { ["kind"] = "RollbackFailed" });
                // A rollback failure is also reported as RollbackFailed, with the underlying
                // message included.
                try { group.RollBack(); }
                catch (Exception ex)
                {
                    throw new McpException(-32000,
                        $"Rolling back the capture failed ({ex.Message}), so what the dialog did may still be in the model. Close the project without saving.",
                        new JObject { ["kind"] = "RollbackFailed" });
                }
            }
        }
    }

    private static string PngOutputPath(JObject args, bool dryRun)
    {
        // Absent or blank means no file is written.
        string path = OptionalPath(args, "outputPath");
        if (path == null) return null;
        // This is checked before the extension, so any outputPath together with dryRun is refused.
        if (dryRun) throw new McpException(McpErrorCodes.InvalidParams, "outputPath and dryRun:true don't go together: a dry run writes no PNG.", null);
        // The comparison ignores case, so "C:\shots\a.PNG" is accepted.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            throw new McpException(McpErrorCodes.InvalidParams, $"outputPath must end in .png (got '{path}').", null);
        return path;
    }

    /// <summary>Base64 always (works in any MCP client), plus the file on disk when an
    /// outputPath was asked for.</summary>
    private static void AddPng(JObject result, byte[] png, string outputPath)
    {
        result["mimeType"] = "image/png";
        // The whole PNG is base64-encoded into the result, whether or not a file is also written.
        result["imageBase64"] = Convert.ToBase64String(png);
        if (outputPath == null) return;
        string dir = System.IO.Path.GetDirectoryName(outputPath);
        // Missing folders are created first. The guard skips this for a path with no directory
        // part.
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        // An existing file at that path is replaced.
        System.IO.File.WriteAllBytes(outputPath, png);
        result["outputPath"] = outputPath;
    }

    private static DialogEntry RequireDialog(JObject args)
    {
        string key = args.Value<string>("dialog");
        if (string.IsNullOrWhiteSpace(key))
            throw new McpException(McpErrorCodes.InvalidParams, "dialog is required: one of " + DialogCatalog.KeyList + ".", null);
        // A blank key and an unknown key fail differently. Only the unknown one carries kind
        // UnknownDialog, and both list the valid keys.
        DialogEntry entry = DialogCatalog.Find(key);
        if (entry == null)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"Unknown dialog '{key}' in AeroAquaBIM. This product has: {DialogCatalog.KeyList}.",
                new JObject { ["kind"] = "UnknownDialog" });
        return entry;
    }

    private static string RequirePresetPath(JObject args) =>
        OptionalPath(args, "presetPath") ?? throw new McpException(McpErrorCodes.InvalidParams, "presetPath is required for this op.", null);

    private static string OptionalPath(JObject args, string name)
    {
        string path = args.Value<string>(name);
        if (string.IsNullOrWhiteSpace(path)) return null;
        // IsPathRooted is required before normalizing, so "shots\a.png" is refused. GetFullPath
        // then collapses segments, for example "C:\a\..\b.png" becomes "C:\b.png".
        if (!System.IO.Path.IsPathRooted(path)) throw new McpException(McpErrorCodes.InvalidParams, $"{name} must be a full path (got '{path}').", null);
        return System.IO.Path.GetFullPath(path);
    }
}
