/*
 * Reads or rewrites an annotation family's label by driving Revit's Edit Label dialog, and reports
 * the label's rows and rendered text. Work moves between threads: the Revit UI thread makes the
 * family active, selects the label, resolves the requested parameters and posts the command. A
 * worker thread then waits for the modal dialog and reads or edits its grid. Finally the UI thread
 * checks the label's text against the grid. A static flag allows one run at a time, and a
 * shared-parameter file switched for the request is put back in a finally block. Writes follow a
 * fixed order: match or add parameters, remove rows, append rows, move rows into order, set cells,
 * read back and compare, then OK; a failure cancels the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Reads and edits an annotation family's label through Revit's own Edit Label dialog: the label is
/// selected, the dialog is opened by its command (or by invoking the ribbon's Edit Label control), its
/// grid is read or edited, and the dialog is confirmed with OK or left with Cancel.
/// </summary>
internal static class EditLabelTool
{
    // The commands behind the Edit Label button. Each is posted when Revit knows it; otherwise the ribbon
    // control with one of these automation ids is invoked.
    private static readonly string[] EditLabelCommands =
    [
        "ID_EDIT_SUBSTITUTION_TEXT",
        "Dialog_Detail_TagNoteDlgBar:Control_Detail_EditSubstitutionText",
    ];

    /// <summary>
    /// Set to 1 by Interlocked.Exchange in RunAsync, which rejects a call that finds it already 1.
    /// RunAsync's outer finally resets it to 0, so an error in any later step still frees the next
    /// run.
    /// </summary>
    private static int _running; // 0/1: the dialog is modal and shared parameters are a global list

    private static bool DialogVerified => true;

    /// <summary>
    /// Reads the label's rows from the dialog's grid, then cancels the dialog.
    /// </summary>
    public static Task<JToken> ReadAsync(JObject args) => RunAsync(args, write: false);

    /// <summary>
    /// Replaces the label's rows through the dialog: "rows" is the label's final parameter list in order
    /// (repeats allowed). Rows naming a shared parameter the family lacks are added through the dialog first.
    /// Prefix, sample value, suffix and breaks are grid edits, read back and compared before OK.
    /// "wrapBetweenParametersOnly" sets the dialog's "Wrap between parameters only" checkbox when given.
    /// </summary>
    public static Task<JToken> SetAsync(JObject args) => RunAsync(args, write: true);

    /// <summary>
    /// Validates the request into RowRequest objects. Only an integer "parameter" becomes Id here;
    /// strings (names, GUIDs, numeric text, BuiltInParameter names) are resolved later by
    /// ResolveParameters. A null prefix, sample value, suffix or breakAfter means "leave that cell
    /// as it is", not "clear it".
    /// </summary>
    private static List<RowRequest> ParseRows(JObject args)
    {
        // A missing, non-array or empty "rows" is rejected, so the list is never empty; the
        // last-row check below relies on that.
        if (args["rows"] is not JArray arr || arr.Count == 0)
            throw new McpException(McpErrorCodes.InvalidParams,
                "rows is required: the label's parameters in order, each "
                + "{parameter, prefix?, sampleValue?, suffix?, breakAfter?}.");
        var rows = new List<RowRequest>();
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JObject o)
                throw new McpException(McpErrorCodes.InvalidParams, $"rows[{i}] must be an object.");
            var parameter = o["parameter"];
            // A missing token, a JSON null or a blank string is rejected; any other token, such as
            // the number 0 or a boolean, passes and is handled as text or id later.
            if (parameter is null or { Type: JTokenType.Null } ||
                (parameter.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)parameter)))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"rows[{i}].parameter is required (a parameter name, ElementId, shared-parameter GUID or BuiltInParameter name).");
            // Any non-null "spaces" value is refused, even false or 0, so a request can never look
            // as if it set spaces.
            if (o["spaces"] is { } spaces && spaces.Type != JTokenType.Null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"rows[{i}].spaces: setting a parameter's leading spaces is not supported: the Edit Label grid has no Spaces cell it can enter (Revit 2022-2027).",
                    new JObject { ["kind"] = "SpacesNotSupported" });
            // Each of these goes through Text, which rejects control characters, so a row never
            // asks for a line break inside a cell.
            string? prefix = Text(o, "prefix", i), sample = Text(o, "sampleValue", i), suffix = Text(o, "suffix", i);
            // Only a real JSON boolean counts; a string "true" or a number leaves BreakAfter null,
            // which keeps the grid's Break cell unchanged.
            bool? breakAfter = o["breakAfter"] is JValue bv && bv.Type == JTokenType.Boolean
                ? (bool?)o.Value<bool>("breakAfter")
                : null;
            // ToString gives a string token's bare value and an integer's digits; Requested keeps
            // that text for error messages and later parsing.
            var row = new RowRequest { Requested = parameter.ToString(), Prefix = prefix, Sample = sample, Suffix = suffix, BreakAfter = breakAfter };
            if (parameter.Type == JTokenType.Integer) row.Id = (long)parameter;
            rows.Add(row);
        }
        // The dialog's last row has no Break cell. GetValueOrDefault lets null and false through,
        // so only an explicit true on the last row is rejected.
        if (rows[rows.Count - 1].BreakAfter.GetValueOrDefault())
            throw new McpException(McpErrorCodes.InvalidParams,
                "The last row has no Break (nothing follows it): drop breakAfter there.",
                new JObject { ["kind"] = "NoBreakOnLastRow" });
        return rows;
    }

    /// <summary>
    /// Returns null for an absent or JSON-null key, which callers read as "no change". A non-string
    /// token is kept as its JSON text, so 5 becomes "5". An empty string is returned as is and
    /// later written as an empty cell.
    /// </summary>
    private static string? Text(JObject o, string key, int i)
    {
        var t = o[key];
        if (t is null or { Type: JTokenType.Null })
            return null;
        string s = t.Type == JTokenType.String ? (string)t! : t.ToString();
        // Every char below 0x20 is refused, including tab, CR and LF.
        if (s.Any(c => c < 0x20))
            throw new McpException(McpErrorCodes.InvalidParams,
                $"rows[{i}].{key} contains a line break or control character; a label row is one line (use breakAfter for a new line).");
        return s;
    }

    /// <summary>
    /// Runs the whole request in order: parse, single-run gate, activate the family, prepare on the
    /// UI thread, drive the dialog on a worker, finish on the UI thread. Rows are parsed only for
    /// writes; in read mode they stay null and Drive never reads them.
    /// </summary>
    private static async Task<JToken> RunAsync(JObject args, bool write)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        var rows = write ? ParseRows(args) : null;
        // Like breakAfter, only a JSON boolean is used; otherwise the checkbox is left as the
        // dialog shows it.
        bool? wrap = args["wrapBetweenParametersOnly"] is JValue wv && wv.Type == JTokenType.Boolean
            ? (bool?)args.Value<bool>("wrapBetweenParametersOnly")
            : null;
        if (!DialogVerified)
            throw new McpException(-32003,
                $"edit_label has not been verified on Revit {McpServerHost.RevitYear}'s Edit Label dialog yet, "
                + "so it does not drive it here. Hand the change to the user with describe_family_graphics' labelSteps.",
                new JObject { ["kind"] = "EditLabelNotVerifiedForYear", ["revitYear"] = McpServerHost.RevitYear });
        // The dialog is modal and the shared-parameter filename is an application-wide setting, so
        // overlapping runs are refused rather than queued.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            throw new McpException(-32003, "Another edit_label run is in progress.", new JObject { ["kind"] = "EditLabelBusy" });
        try
        {
            // On the UI thread: make the view holding the label the active one.
            string? activationNote = await RevitDispatcher.RunAsync(a => Activate(a, args)).ConfigureAwait(false);
            // Polls up to 20 times at 500 ms, about 10 seconds, while the switch settles. Each
            // poll returns null once IsActive holds, and otherwise keeps the previous reason for
            // the error message.
            for (int i = 0; activationNote != null && i < 20; i++)
            {
                await Task.Delay(500).ConfigureAwait(false); // the document switch finishes between dispatcher ticks
                activationNote = await RevitDispatcher.RunAsync(a => IsActive(a, args) ? null : activationNote).ConfigureAwait(false);
            }
            if (activationNote != null)
                throw new McpException(-32003,
                    $"Could not make the family the active document in Revit, which Edit Label needs: {activationNote} Ask the user to click the family's tab in Revit, then retry.",
                    new JObject { ["kind"] = "FamilyNotActive" });
            // prep stays null if Prepare throws. Prepare then restores the shared-parameter file
            // itself, because this finally cannot see it.
            Prep? prep = null;
            try
            {
                // A posted command runs only after this UI callback returns. That is why the wait
                // for the dialog happens on the worker below and not inside Prepare.
                prep = await RevitDispatcher.RunAsync(a => Prepare(a, args, rows)).ConfigureAwait(false);
                // Dialog driving stays off the UI thread.
                JObject dialogResult = await Task.Run(() => Drive(prep, rows!, wrap, write)).ConfigureAwait(false);
                // Finish runs back on the UI thread to read the label element after the dialog
                // closed.
                return await RevitDispatcher.RunAsync(a => Finish(a, args, prep, dialogResult, write)).ConfigureAwait(false);
            }
            finally
            {
                // PreviousSharedFile is set only when a sharedParameterFile argument made
                // ResolveParameters switch the setting; an empty string puts back "no file".
                if (prep?.PreviousSharedFile is { } previous)
                {
                    try { await RevitDispatcher.RunAsync(a => { a.Application.SharedParametersFilename = previous; }).ConfigureAwait(false); }
                    catch { /* best effort */ }
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // ---------------------------------------------------------------- on the UI thread

    /// <summary>
    /// Activates the label's owner view (else the family's drawing view). Returns null once the family is
    /// active, else why it is not yet.
    /// </summary>
    private static string? Activate(UIApplication uiapp, JObject args)
    {
        // FamilyDoc and Label throw for a non-annotation family or an ambiguous or missing label.
        // The view is the label's owner view, falling back to the family's drawing view when the
        // owner id is not a View.
        var doc = FamilyDoc(uiapp, args);
        var label = Label(doc, args);
        var view = doc.GetElement(label.OwnerViewId) as View ?? DocumentTarget.FamilyDrawingView(doc);
        if (IsActive(uiapp, args)) return null;
        DocumentTarget.ActivationResult r;
        string? reason;
        // Dialogs Revit raises while switching documents are suppressed for the duration of the
        // activation call.
        using (new SuppressRevitDialogs(uiapp, 1001))
            r = DocumentTarget.ActivateView(uiapp, doc, view, out reason);
        // Only Failed throws; any other result returns a pending reason that RunAsync keeps
        // polling on.
        if (r == DocumentTarget.ActivationResult.Failed)
            throw new McpException(-32003,
                "Could not open the family's view in Revit: " + reason, new JObject { ["kind"] = "FamilyNotActive" });
        return IsActive(uiapp, args) ? null : reason ?? "Revit has not switched to the family yet.";
    }

    /// <summary>
    /// Active means the family document is Revit's active UI document with an active view. For a
    /// label that has an owner view, that view must also be the active one.
    /// </summary>
    private static bool IsActive(UIApplication uiapp, JObject args)
    {
        var doc = FamilyDoc(uiapp, args);
        var label = Label(doc, args);
        var active = uiapp.ActiveUIDocument;
        return active != null && active.Document.Equals(doc)
            && active.ActiveView != null
            && (label.OwnerViewId == ElementId.InvalidElementId || active.ActiveView.Id == label.OwnerViewId);
    }

    // Selects the label, resolves the requested parameters and posts the Edit Label command when Revit knows it.
    private static Prep Prepare(UIApplication uiapp, JObject args, List<RowRequest>? rows)
    {
        RevitModalState.NoteMainWindow(uiapp);
        var doc = FamilyDoc(uiapp, args);
        var label = Label(doc, args);
        if (!IsActive(uiapp, args))
            throw new McpException(-32003, "The family stopped being Revit's active document.", new JObject { ["kind"] = "FamilyNotActive" });
        // The dispatcher is captured here on the UI thread so the worker can later BeginInvoke
        // ribbon presses onto it. LabelId is kept as a number so Finish can fetch the element
        // again afterwards.
        var prep = new Prep
        {
            FamilyTitle = doc.Title,
            LabelId = label.Id.GetIdValue(),
            JournalPath = uiapp.Application.RecordingJournalFilename,
            UiDispatcher = Dispatcher.CurrentDispatcher,
        };
        // If reading Text throws, TextBefore stays null and the report shows no "before" text.
        try { prep.TextBefore = label.Text; } catch { /* reported as absent */ }
        // The journal path is needed by the dialog reader for the grid, so the run stops before
        // touching the selection when the file is missing.
        if (string.IsNullOrEmpty(prep.JournalPath) || !File.Exists(prep.JournalPath))
            throw new McpException(-32003, "Revit's journal file was not found; edit_label reads the dialog's grid through it.",
                new JObject { ["kind"] = "JournalNotFound" });
        try
        {
            // ResolveParameters may switch the shared-parameter file. The catch below restores it,
            // because prep never reaches RunAsync when this method throws.
            if (rows != null) ResolveParameters(uiapp, doc, args, rows, prep);
            // Edit Label works on the current selection, so the label is made the only selected
            // element.
            uiapp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { label.Id });
        }
        catch
        {
            if (prep.PreviousSharedFile != null)
            {
                try { uiapp.Application.SharedParametersFilename = prep.PreviousSharedFile; }
                catch { /* best effort */ }
            }
            throw;
        }
        // Windows open before the command is posted are recorded and later passed to WaitForOpen
        // along with the journal path.
        prep.WindowsBefore = EditLabelDialog.SnapshotWindows();
        var notes = new List<string>();
        // Stays "ribbon" unless one of the commands can be posted; OpenDialog uses this to choose
        // its opening path.
        prep.OpenedBy = "ribbon";
        // Posts the first command that both resolves and is postable, then stops; each skipped
        // name leaves a note saying which check it failed.
        foreach (string name in EditLabelCommands)
        {
            RevitCommandId? command = null;
            // LookupCommandId may throw or return null for a name this Revit does not know; both
            // leave command null.
            try { command = RevitCommandId.LookupCommandId(name); } catch { /* unknown in this year */ }
            bool canPost = false;
            try { canPost = command != null && uiapp.CanPostCommand(command); } catch { /* treated as not postable */ }
            if (canPost)
            {
                uiapp.PostCommand(command);
                prep.OpenedBy = "PostCommand";
                notes.Add(name + ": posted");
                break;
            }
            notes.Add(name + (command == null ? ": LookupCommandId found no command" : ": CanPostCommand is false"));
        }
        // Notes are joined with "; " and returned in the error data if the dialog never opens.
        prep.PostNote = string.Join("; ", notes);
        return prep;
    }

    /// <summary>
    /// State handed from the UI-thread Prepare to the worker's Drive and to Finish.
    /// PreviousSharedFile is non-null only after the shared-parameter setting was changed.
    /// </summary>
    private sealed class Prep
    {
        public string FamilyTitle = "";
        public string JournalPath = "";
        public string? TextBefore;
        public string OpenedBy = "";
        public string? PostNote;
        public long LabelId;
        public HashSet<nint>? WindowsBefore;
        public Dispatcher? UiDispatcher;
        public string? PreviousSharedFile;
    }

    /// <summary>
    /// Filled in three passes: ParseRows sets Requested, the cells and an integer Id;
    /// ResolveParameters sets Id, Name and the shared-file source; MatchRequested sets Item, the
    /// dialog entry that ApplyRows and Compare work with.
    /// </summary>
    private sealed class RowRequest
    {
        public string Requested = "";
        // A built-in parameter is its negative id, a shared parameter its family ElementId.
        public long? Id;
        public string? Name;
        public string? Prefix, Sample, Suffix;
        public bool? BreakAfter;
        // Shared-parameter source when the request names a definition of the shared-parameter file.
        public Guid? SharedGuid;
        public string? SharedGroup, SharedName;
        public EditLabelDialog.Available? Item;
    }

    /// <summary>
    /// Resolves the document named by the "familyDocument" argument. If reading OwnerFamily throws,
    /// the category stays null and the document is refused as non-annotation.
    /// </summary>
    private static Document FamilyDoc(UIApplication uiapp, JObject args)
    {
        var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
        Category? cat = null;
        try { cat = doc.OwnerFamily?.FamilyCategory; } catch { /* unloaded family document, tolerated */ }
        if (cat is null || cat.CategoryType != CategoryType.Annotation)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"'{doc.Title}' is a {cat?.Name ?? "non-annotation"} family. Labels belong to annotation families (tags, symbols, title blocks).",
                new JObject { ["kind"] = "NotAnAnnotationFamily" });
        return doc;
    }

    /// <summary>
    /// With "labelId", the element must be a TextElement that is not a TextNote. Without it, the
    /// family must hold exactly one such element; none or several throws, and several lists their
    /// ids.
    /// </summary>
    private static TextElement Label(Document doc, JObject args)
    {
        long? id = args.Value<long?>("labelId");
        if (id != null)
        {
            var el = doc.GetElement(id.Value.MakeElementId());
            if (el is TextElement t && el is not TextNote) return t;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"labelId {id} is {(el == null ? "not an element of " + doc.Title : el is TextNote ? "a text note, not a label" : "a " + el.GetType().Name + ", not a label")}. describe_family_graphics lists the family's labels (text kind 'label').",
                new JObject { ["kind"] = "NotALabel" });
        }
        var labels = new FilteredElementCollector(doc).OfClass(typeof(TextElement)).Cast<TextElement>()
            .Where(t => t is not TextNote).ToList();
        if (labels.Count == 1) return labels[0];
        throw new McpException(McpErrorCodes.InvalidParams,
            labels.Count == 0
                ? $"'{doc.Title}' has no label. Creating one is not supported yet: copy a label from this family (transform_elements op copy) or have the user add one (describe_family_graphics labelSteps)."
                : $"'{doc.Title}' has {labels.Count} labels ({string.Join(", ", labels.Select(l => l.Id.GetIdValue()))}); pass labelId.",
            new JObject { ["kind"] = labels.Count == 0 ? "NoLabel" : "LabelIdRequired" });
    }

    // ---------------------------------------------------------------- shared parameters

    // Resolves every requested row to a parameter id or a shared-parameter file definition; definitions
    // the family lacks are added later through the dialog.
    private static void ResolveParameters(UIApplication uiapp, Document doc, JObject args, List<RowRequest> rows, Prep prep)
    {
        var app = uiapp.Application;
        var familyShared = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
        DefinitionFile? file = null;
        bool fileTried = false;
        // A given path must exist before anything is changed; the setting itself is switched only
        // on first use in OpenFile.
        string? fileArg = args.Value<string>("sharedParameterFile");
        if (!string.IsNullOrWhiteSpace(fileArg))
        {
            if (!File.Exists(fileArg))
                throw new McpException(McpErrorCodes.InvalidParams, $"sharedParameterFile '{fileArg}' does not exist.", new JObject { ["kind"] = "FileNotFound" });
        }
        List<ExternalDefinition> FileDefinitions()
        {
            DefinitionFile? f = OpenFile();
            if (f == null) return new List<ExternalDefinition>();
            return f.Groups.SelectMany(g => g.Definitions.OfType<ExternalDefinition>()).ToList();
        }
        // On first call, records the current filename (null becomes "") before switching to the
        // requested file, so RunAsync or Prepare can restore it. An exception from opening counts
        // as no file.
        DefinitionFile? OpenFile()
        {
            if (fileTried) return file;
            fileTried = true;
            if (!string.IsNullOrWhiteSpace(fileArg)) // only touch the user's setting when one was asked for
            {
                prep.PreviousSharedFile = app.SharedParametersFilename ?? "";
                app.SharedParametersFilename = fileArg;
            }
            try { file = app.OpenSharedParameterFile(); }
            catch { file = null; }
            return file;
        }
        // Used only in error messages: the active filename, or "none is set" when no file opens.
        string FileLabel() => OpenFile() == null ? "none is set" : app.SharedParametersFilename;
        // Records the file definition's GUID, group and name; the name also becomes the row's Name
        // for matching in the dialog.
        void SetShared(RowRequest r, ExternalDefinition def)
        {
            r.SharedGuid = def.GUID;
            r.SharedGroup = def.OwnerGroup?.Name;
            r.SharedName = def.Name;
            r.Name = def.Name;
        }
        foreach (var r in rows)
        {
            // Matching is on the trimmed text and is case-sensitive throughout.
            string s = r.Requested.Trim();
            // A numeric string counts as an id, so "-1005" is treated like the integer -1005.
            if (r.Id is null && long.TryParse(s, out long n)) r.Id = n;
            if (r.Id is { } rid)
            {
                // Positive ids must be shared parameters of this family. Their name is taken from
                // the family definition, and the id is what MatchRequested looks up in the dialog.
                if (rid > 0)
                {
                    // A family shared parameter, named from the family.
                    if (doc.GetElement(rid.MakeElementId()) is not SharedParameterElement sp)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"parameter {rid} is not a shared parameter of '{doc.Title}' (a label's positive ids are SharedParameterElements; built-in ones are negative).",
                            new JObject { ["kind"] = "UnknownParameter", ["parameter"] = r.Requested });
                    r.Name = sp.GetDefinition()?.Name;
                }
                continue; // a negative id is a built-in the grid lists by itself; the dialog decides presence
            }
            // A GUID is looked up in both places. The family gives Id and Name; a file definition
            // then sets the shared source and name. It throws only when neither has it.
            if (Guid.TryParse(s, out var guid))
            {
                var inFamily = SharedParameterElement.Lookup(doc, guid);
                if (inFamily != null) { r.Id = inFamily.Id.GetIdValue(); r.Name = inFamily.GetDefinition()?.Name; }
                var def = FileDefinitions().FirstOrDefault(d => d.GUID == guid);
                if (def != null) SetShared(r, def);
                else if (inFamily == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Shared parameter {guid} is neither in '{doc.Title}' nor in the shared-parameter file ({FileLabel()}). Pass sharedParameterFile.",
                        new JObject { ["kind"] = "UnknownParameter", ["parameter"] = r.Requested });
                continue;
            }
            // A BuiltInParameter's enum name (SHEET_WIDTH, SYMBOL_FAMILY_NAME_PARAM, ...): upper case with underscores.
            bool builtInShape = s.Length > 0 && char.IsUpper(s[0]) && s.Contains('_');
            // IsDefined refuses text that parses to a value that is not a single defined member. A
            // match stores the member's numeric value, which is negative like other built-in ids.
            if (builtInShape && Enum.TryParse<BuiltInParameter>(s, ignoreCase: false, out var bip) && Enum.IsDefined(typeof(BuiltInParameter), bip))
            {
                r.Id = (long)bip;
                continue;
            }
            // A shared parameter of this family by name, else a definition of the shared-parameter file.
            var byName = familyShared
                .Where(sp => sp.GetDefinition()?.Name == s).ToList();
            if (byName.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"'{s}' names {byName.Count} shared parameters in '{doc.Title}'; pass its GUID or ElementId.",
                    new JObject { ["kind"] = "AmbiguousParameter", ["parameter"] = r.Requested });
            if (byName.Count == 1) { r.Id = byName[0].Id.GetIdValue(); r.Name = s; }
            // File definitions with the same name, narrowed to the family's GUID when the family
            // already has the parameter. Example: the family holds "Width" with GUID g, so only
            // file entries for g count.
            var matches = FileDefinitions()
                .Where(d => d.Name == s && (byName.Count == 0 || d.GUID == byName[0].GuidValue)).ToList();
            if (matches.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"'{s}' names {matches.Count} definitions in the shared-parameter file ({FileLabel()}); pass its GUID.",
                    new JObject { ["kind"] = "AmbiguousParameter", ["parameter"] = r.Requested });
            if (matches.Count == 1) SetShared(r, matches[0]);
            // Name is set even when nothing matched, so MatchRequested can still find built-in or
            // family entries by name in the dialog, or fail with the dialog's full list.
            r.Name = s;
        }
    }

    /// <summary>Text of a blocking window other than the Edit Label dialog (for the error report).</summary>
    internal static string? BlockingWindow()
    {
        // Any blocking window is reported unless the Edit Label dialog itself is found, so the
        // dialog never counts as its own blocker. WaitForOpen receives this as a callback.
        var w = RevitModalState.FindBlockingWindow();
        if (w == null) return null;
        return EditLabelDialog.FindDialog() != IntPtr.Zero ? null : $"'{w.Title}'" + (w.Texts.Count > 0 ? $": {string.Join(" | ", w.Texts)}" : "");
    }

    /// <summary>
    /// Runs on the UI dispatcher. note is a one-element array shared with the worker; it ends with
    /// the final outcome after the invoke returns.
    /// </summary>
    private static void PressRibbonButton(string[] automationIds, string[] note, ManualResetEventSlim done)
    {
        note[0] = InvokeRibbonControl(automationIds, note, done);
    }

    /// <summary>
    /// Searches the ribbon's visual tree for a control with one of the command's automation ids and invokes
    /// it through its UI Automation peer. When none is on screen, the tab holding the control is selected.
    /// </summary>
    private static string InvokeRibbonControl(string[] automationIds, string[] note, ManualResetEventSlim done)
    {
        // Walks the ribbon's visual tree depth-first with an explicit stack. Each UIElement's
        // automation id is compared with the command names, and peers are created when none exist
        // yet.
        try
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return "no ribbon";
            var stack = new Stack<DependencyObject>();
            stack.Push(ribbon);
            int scanned = 0;
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                scanned++;
                if (node is UIElement ue)
                {
                    AutomationPeer? peer = null;
                    // Elements that throw while giving a peer or an id are skipped, and the walk
                    // continues into their children.
                    try { peer = UIElementAutomationPeer.FromElement(ue) ?? UIElementAutomationPeer.CreatePeerForElement(ue); }
                    catch { /* an element may refuse a peer */ }
                    string? id = null;
                    try { id = peer?.GetAutomationId(); } catch { /* ditto */ }
                    if (id != null && automationIds.Contains(id))
                    {
                        object? invoke = peer!.GetPattern(PatternInterface.Invoke);
                        if (invoke == null) return $"the ribbon element ({ue.GetType().Name}) has no Invoke pattern";
                        // The Invoke pattern object is called through reflection on its
                        // IInvokeProvider interface, found by name.
                        var method = invoke.GetType().GetInterfaces()
                            .FirstOrDefault(i => i.Name == "IInvokeProvider")?.GetMethod("Invoke");
                        if (method == null) return $"the ribbon element's Invoke pattern ({invoke.GetType().Name}) has no Invoke";
                        // The note and done are set before Invoke, so the worker goes on even
                        // while Invoke has not returned. OpenDialog treats the "invoking" prefix
                        // as the signal to wait for the dialog.
                        note[0] = $"invoking {ue.GetType().Name}";
                        done.Set();
                        method.Invoke(invoke, null);
                        return $"invoked {ue.GetType().Name}";
                    }
                }
                int kids = 0;
                // Some containers throw when counted; they are treated as leaves.
                try { kids = VisualTreeHelper.GetChildrenCount(node); } catch { /* item containers may refuse */ }
                for (int c = 0; c < kids; c++) stack.Push(VisualTreeHelper.GetChild(node, c));
            }
            // Not on screen: select the tab holding one of the command's controls.
            var tabHolding = ShowTabHolding(automationIds);
            return tabHolding != null
                ? $"switched the ribbon to tab '{tabHolding}', which holds the button ({scanned} searched)"
                : $"no ribbon element has that automation id, and no tab holds it ({scanned} searched)";
        }
        catch (Exception ex) { return "failed: " + (ex.InnerException ?? ex).Message; }
        finally { done.Set(); }
    }

    /// <summary>
    /// Finds the first visible tab with a panel whose items include a ribbon item with one of the
    /// ids. It activates that tab and returns its title, or its Id when the title is null.
    /// </summary>
    private static string? ShowTabHolding(string[] ids)
    {
        var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
        if (ribbon == null) return null;
        foreach (Autodesk.Windows.RibbonTab tab in ribbon.Tabs)
        {
            if (tab == null || !tab.IsVisible) continue;
            foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
            {
                if (panel?.Source == null || !ContainsControl(panel.Source.Items, 0)) continue;
                if (!tab.IsActive) ribbon.ActiveTab = tab;
                return tab.Title ?? tab.Id;
            }
        }
        return null;

        // Recurses into row panels and list buttons, to at most six levels below the panel, and
        // skips anything that is not a RibbonItem.
        bool ContainsControl(System.Collections.IEnumerable? items, int depth)
        {
            if (items == null || depth > 6) return false;
            foreach (object item in items)
            {
                if (item is not Autodesk.Windows.RibbonItem ri) continue;
                if (ri.Id != null && ids.Contains(ri.Id)) return true;
                if (item is Autodesk.Windows.RibbonRowPanel rp && ContainsControl(rp.Items, depth + 1)) return true;
                if (item is Autodesk.Windows.RibbonListButton lb && ContainsControl(lb.Items, depth + 1)) return true;
            }
            return false;
        }
    }

    // ---------------------------------------------------------------- driving the dialog (worker thread)

    private static EditLabelDialog OpenDialog(Prep prep)
    {
        // Opens the dialog in one of two ways. For a posted command it waits up to 6 s. If that
        // yields neither the dialog nor a blocker, it presses the ribbon control, and a found
        // blocker ends the attempt at once.
        EditLabelDialog? dlg = null;
        string? blocker = null;
        // A posted command opens the dialog once Revit runs it.
        if (prep.OpenedBy == "PostCommand")
            dlg = EditLabelDialog.WaitForOpen(prep.JournalPath, prep.WindowsBefore, 6000, BlockingWindow, out blocker);
        if (dlg == null && blocker == null)
        {
            // Invoke the ribbon's own control through its UI Automation peer, polling so the contextual
            // tab has time to appear between dispatcher ticks.
            prep.OpenedBy = prep.OpenedBy == "PostCommand" ? "PostCommand, then ribbon" : "ribbon";
            string[] ribbonNote = ["not run"];
            var clock = Stopwatch.StartNew();
            // Up to 20 tries. Each queues a press on the UI dispatcher and waits up to 3 s for it;
            // there is a 400 ms pause between tries, and the loop stops once more than 8 s have
            // passed.
            for (int tries = 0; tries < 20 && dlg == null && blocker == null; tries++)
            {
                var done = new ManualResetEventSlim(false);
                prep.UiDispatcher!.BeginInvoke(() => PressRibbonButton(EditLabelCommands, ribbonNote, done));
                done.Wait(3000);
                // Only a press that found the button waits, up to 8 s, for the dialog, and the
                // loop ends after that wait whatever its result. A tab switch or "not found"
                // result retries instead.
                if (ribbonNote[0].StartsWith("invoking", StringComparison.Ordinal))
                {
                    dlg = EditLabelDialog.WaitForOpen(prep.JournalPath, prep.WindowsBefore, 8000, BlockingWindow, out blocker);
                    break;
                }
                if (clock.ElapsedMilliseconds > 8000) break;
                System.Threading.Thread.Sleep(400);
            }
            if (dlg == null) prep.OpenedBy += " (" + ribbonNote[0] + ")";
        }
        // A blocking window takes precedence in the message. The error data carries how the
        // opening was tried and the PostCommand notes.
        if (dlg == null)
            throw new McpException(-32003,
                blocker != null
                    ? $"Revit showed {blocker} instead of the Edit Label dialog."
                    : $"Revit's Edit Label dialog did not open (tried {prep.OpenedBy}). Is the label selected in the family's active view?",
                new JObject { ["kind"] = "EditLabelDialogNotOpened", ["openedBy"] = prep.OpenedBy, ["postCommand"] = prep.PostNote });
        dlg.Trace.Add("dialog opened by " + prep.OpenedBy);
        return dlg;
    }

    // Reads the grid and matches each row to an item available in the dialog (by unique name).
    private static List<GridRow> ReadRows(EditLabelDialog dlg, List<EditLabelDialog.Available> avail)
    {
        // Grid rows are 1-based. Break is null for a row with no Break cell, which is the last
        // row.
        var rows = new List<GridRow>();
        int count = dlg.CountRows();
        for (int r = 1; r <= count; r++)
        {
            var row = new GridRow
            {
                Prefix = dlg.CellText(r, "Prefix"),
                Name = dlg.RowParameter,
                Sample = dlg.CellText(r, "Sample Value"),
                Suffix = dlg.CellText(r, "Suffix"),
                Break = dlg.HasBreak(r) ? dlg.GetBreak(r) : (bool?)null,
            };
            // Id is set only when the name is unique among the dialog's parameters. A row left
            // with a null Id is never kept by ApplyRows and is removed and re-added instead.
            var matches = avail.Where(a => a.Name == row.Name).ToList();
            if (matches.Count == 1) row.Id = matches[0].Id;
            rows.Add(row);
        }
        return rows;
    }

    private sealed class GridRow
    {
        public string Name = "";
        public long? Id;
        public string? Prefix, Sample, Suffix;
        public bool? Break;
    }

    /// <summary>
    /// Row shape used in both the read and write results; a null Break becomes a JSON null
    /// breakAfter.
    /// </summary>
    private static JArray RowsJson(List<GridRow> rows) => new(rows.Select(r => new JObject
    {
        ["parameter"] = r.Name,
        ["parameterId"] = r.Id,
        ["prefix"] = r.Prefix,
        ["sampleValue"] = r.Sample,
        ["suffix"] = r.Suffix,
        ["breakAfter"] = r.Break,
    }));

    // New lines the label gains through the dialog's own controls (shared parameter not on it yet).
    private static JArray MatchRequested(EditLabelDialog dlg, List<RowRequest> rows, ref List<EditLabelDialog.Available> avail)
    {
        // Gives each request exactly one dialog entry, found by Id when known, else by Name. avail
        // is passed by ref because adding a shared parameter replaces the caller's list with a
        // fresh read.
        var added = new JArray();
        foreach (var r in rows)
        {
            var list = r.Id is { } id
                ? avail.Where(a => a.Id == id).ToList()
                : avail.Where(a => a.Name == r.Name).ToList();
            // Adds the shared parameter through the dialog only when nothing matches and this GUID
            // was not already added in this pass, so a repeated row never adds it twice.
            if (list.Count == 0 && r.SharedName != null && !added.Any(a => (string?)a["guid"] == r.SharedGuid.ToString()))
            {
                dlg.AddSharedParameter(r.SharedGroup, r.SharedName);
                avail = dlg.AvailableParameters();
                list = avail.Where(a => a.Name == r.SharedName).ToList();
                // Only a single match after adding counts as added; otherwise the row fails below
                // with the refreshed list.
                if (list.Count == 1)
                {
                    r.Id = list[0].Id;
                    added.Add(new JObject { ["name"] = r.SharedName, ["guid"] = r.SharedGuid.ToString(), ["group"] = r.SharedGroup, ["parameterId"] = list[0].Id });
                }
            }
            else if (list.Count == 0 && r.SharedName != null)
                list = avail.Where(a => a.Name == r.SharedName).ToList(); // added earlier in this pass
            if (list.Count == 1) r.Item = list[0];
            else if (list.Count > 1)
                throw dlg.Fail("parameters", $"'{r.Requested}' matches {list.Count} entries in the dialog's parameter list; pass its ElementId");
            else
                throw dlg.Fail("parameters", $"'{r.Requested}' is not among the parameters this family's label can show ({string.Join(", ", avail.Select(a => a.Name))})"
                    + (r.SharedName != null ? "" : ", nor in the shared-parameter file (pass sharedParameterFile)"));
        }
        return added;
    }

    // Grid edits toward the request: removals bottom-up, the survivors get reordered, edits per row.
    private static void ApplyRows(EditLabelDialog dlg, List<RowRequest> want, List<GridRow> current)
    {
        // Survivors: map current rows to requested ones, consuming duplicates.
        var pool = want.GroupBy(w => w.Item!.Id).ToDictionary(g => g.Key, g => g.Count());
        var keep = new bool[current.Count];
        for (int i = 0; i < current.Count; i++)
            if (current[i].Id is { } id && pool.TryGetValue(id, out var left) && left > 0)
            {
                keep[i] = true;
                pool[id] = left - 1;
            }
        var order = new List<long>();
        int rowsLive = current.Count;
        // Removes the last row first so smaller indices stay valid. In the example, row 4 of 4 is
        // removed, then row 2 of 3, leaving [A, A].
        for (int i = current.Count - 1; i >= 0; i--) // bottom-up: indices below stay valid
        {
            if (keep[i]) continue;
            dlg.RemoveRow(i + 1, rowsLive);
            rowsLive--;
        }
        // order mirrors the grid's parameter ids after removals and is updated with every add and
        // move below.
        for (int i = 0; i < current.Count; i++) if (keep[i]) order.Add(current[i].Id!.Value);
        // New lines: added at the end, reordered into place below.
        foreach (var w in want)
        {
            // Entries still left in the pool are appended at the bottom. In the example only B
            // remains, so the grid becomes [A, A, B].
            if (!pool.TryGetValue(w.Item!.Id, out var left) || left <= 0) continue;
            dlg.AddParameter(w.Item, rowsLive + 1);
            rowsLive++;
            order.Add(w.Item.Id);
            pool[w.Item.Id] = left - 1;
        }
        // Reorder to the requested sequence by moving rows up.
        for (int pos = 0; pos < want.Count; pos++)
        {
            // Searching from pos skips rows already placed. In the example, B is found at index 2
            // and moved up once, giving [A, B, A].
            int at = order.FindIndex(pos, x => x == want[pos].Item!.Id);
            if (at < 0) throw dlg.Fail("order", $"'{want[pos].Requested}' is missing from the grid");
            // Each step moves grid row i+1 up by one, and the matching swap keeps order in step
            // with the grid.
            for (int i = at; i > pos; i--)
            {
                dlg.MoveRowUp(i + 1);
                (order[i - 1], order[i]) = (order[i], order[i - 1]);
            }
        }
        // Per-cell values last.
        for (int i = 0; i < want.Count; i++)
        {
            var w = want[i];
            // Cells are set only after the final order is in place, so request i edits grid row
            // i+1.
            int r = i + 1;
            if (w.Prefix != null) dlg.SetCellText(r, "Prefix", w.Prefix);
            if (w.Sample != null) dlg.SetCellText(r, "Sample Value", w.Sample);
            if (w.Suffix != null) dlg.SetCellText(r, "Suffix", w.Suffix);
            if (w.BreakAfter is { } brk)
            {
                // false on a row without a Break cell is ignored; true there is refused.
                if (dlg.HasBreak(r)) dlg.SetBreak(r, brk);
                else if (brk) throw dlg.Fail("break", $"row {r} ('{w.Item!.Name}') is the last row, which has no Break");
            }
        }
    }

    /// <summary>
    /// Returns the first difference between the request and the grid read back, or null. Requested
    /// nulls are not compared, and a missing Break counts as false.
    /// </summary>
    private static string? Compare(List<RowRequest> want, List<GridRow> got)
    {
        if (got.Count != want.Count)
            return $"the grid has {got.Count} rows ({string.Join(", ", got.Select(g => g.Name))}), {want.Count} were asked for";
        for (int i = 0; i < want.Count; i++)
        {
            var w = want[i];
            var g = got[i];
            if (g.Id != w.Item!.Id) return $"row {i + 1} shows '{g.Name}', not '{w.Item.Name}'";
            if (w.Prefix != null && g.Prefix != w.Prefix) return $"row {i + 1} prefix is '{g.Prefix}', not '{w.Prefix}'";
            if (w.Sample != null && g.Sample != w.Sample) return $"row {i + 1} sample value is '{g.Sample}', not '{w.Sample}'";
            if (w.Suffix != null && g.Suffix != w.Suffix) return $"row {i + 1} suffix is '{g.Suffix}', not '{w.Suffix}'";
            if (w.BreakAfter != null && g.Break.GetValueOrDefault() != w.BreakAfter.Value) return $"row {i + 1} Break is {g.Break}, not {w.BreakAfter}";
        }
        return null;
    }

    /// <summary>
    /// Runs on the worker. A read reports the grid and wrap state, then cancels. A write edits the
    /// grid and verifies the read-back before pressing OK.
    /// </summary>
    private static JObject Drive(Prep prep, List<RowRequest> rows, bool? wrap, bool write)
    {
        var dlg = OpenDialog(prep);
        try
        {
            // Any control mismatch stops the run before anything in the grid is read or changed.
            string? mismatch = dlg.CheckControls();
            if (mismatch != null) throw dlg.Fail("controls", mismatch);
            var avail = dlg.AvailableParameters();
            var result = new JObject();
            var current = ReadRows(dlg, avail);
            bool wrapBefore = dlg.Wrap;
            if (!write)
            {
                result["rows"] = RowsJson(current);
                result["wrap"] = wrapBefore;
                if (!dlg.Cancel(5000)) throw dlg.Fail("cancel", "the dialog did not close on Cancel");
                return result;
            }
            result["before"] = RowsJson(current);
            result["wrapBefore"] = wrapBefore;
            // MatchRequested must run before ApplyRows, which relies on every request's Item being
            // set.
            result["added"] = MatchRequested(dlg, rows, ref avail);
            ApplyRows(dlg, rows, current);
            if (wrap != null) dlg.Wrap = wrap.Value;
            // The available list is read again because adding shared parameters changed it.
            var after = ReadRows(dlg, dlg.AvailableParameters());
            string? problem = Compare(rows, after);
            if (problem != null) throw dlg.Fail("verify", problem);
            if (wrap != null && dlg.Wrap != wrap.Value) throw dlg.Fail("verify", "Wrap between parameters only is not as requested");
            result["after"] = RowsJson(after);
            result["wrap"] = dlg.Wrap;
            // A non-null result from PressOk is treated as messages. Popups are dismissed; if the
            // dialog then stays open the change is cancelled and refused, otherwise it stands and
            // the messages go back as warnings.
            string? messages = dlg.PressOk(15000);
            if (messages != null)
            {
                var popups = dlg.DismissPopups();
                if (dlg.IsOpen) { dlg.Cancel(5000); throw dlg.Fail("ok", "Revit did not accept the label: " + messages); }
                result["messages"] = new JArray(popups.Count > 0 ? popups.ToArray() : new[] { messages });
            }
            return result;
        }
        catch (EditLabelException ex)
        {
            bool closed = dlg.Cancel(5000);
            throw new McpException(-32003,
                $"edit_label stopped at step '{ex.Step}': {ex.Message}. The dialog was cancelled{(closed ? "" : " BUT DID NOT CLOSE: ask the user to cancel Revit's Edit Label dialog")}; the label is unchanged.",
                new JObject { ["kind"] = "EditLabelFailed", ["step"] = ex.Step, ["dialogClosed"] = closed, ["trace"] = new JArray(dlg.Trace.ToArray()) });
        }
        catch (McpException)
        {
            // Restore the dialog to its entry state.
            dlg.Cancel(5000);
            throw;
        }
        catch (Exception ex)
        {
            bool closed = dlg.Cancel(5000);
            throw new McpException(McpErrorCodes.InternalError,
                $"edit_label failed while driving the dialog: {ex.Message}. The dialog was cancelled{(closed ? "" : " BUT DID NOT CLOSE")}.",
                new JObject { ["kind"] = "EditLabelFailed", ["step"] = "internal", ["dialogClosed"] = closed, ["detail"] = ex.ToString() });
        }
    }

    // ---------------------------------------------------------------- verification and reporting (UI thread)

    private static string Squash(string? s) => new((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Runs on the UI thread after the dialog closed. It fetches the label again by its saved id;
    /// text stays null if the element is gone or Text throws.
    /// </summary>
    private static JToken Finish(UIApplication uiapp, JObject args, Prep prep, JObject dialog, bool write)
    {
        var doc = FamilyDoc(uiapp, args);
        var label = doc.GetElement(prep.LabelId.MakeElementId()) as TextElement;
        string? text = null;
        try { text = label?.Text; } catch { /* reported below */ }
        var result = new JObject
        {
            ["familyDocument"] = prep.FamilyTitle,
            ["labelId"] = prep.LabelId,
            ["method"] = "dialog",
        };
        if (write)
        {
            // "before" pairs the grid read before editing with the text read in Prepare; "after"
            // pairs the verified grid with the text read now.
            result["before"] = new JObject { ["rows"] = dialog["before"], ["wrapBetweenParametersOnly"] = dialog["wrapBefore"], ["renderedText"] = prep.TextBefore };
            result["after"] = new JObject { ["rows"] = dialog["after"], ["wrapBetweenParametersOnly"] = dialog["wrap"], ["renderedText"] = text };
            var warnings = new JArray();
            if (dialog["added"] is JArray added && added.Count > 0)
            {
                // The dialog added these to the family: verify they are there.
                foreach (var item in added.Cast<JObject>())
                {
                    // Each added parameter must be in the family under its GUID with the same id
                    // the dialog showed; otherwise a warning is added.
                    var shared = Guid.TryParse((string?)item["guid"], out var g) ? SharedParameterElement.Lookup(doc, g) : null;
                    if (shared == null || shared.Id.GetIdValue() != (long)item["parameterId"]!)
                        warnings.Add($"Shared parameter '{item["name"]}' was added in the dialog, but the family's parameter with GUID {item["guid"]} is {(shared == null ? "missing" : "element " + shared.Id.GetIdValue())}.");
                }
                result["sharedParametersAdded"] = added;
            }
            // Expected text joins each row's prefix, sample value and suffix, with nulls as empty.
            // Example: rows {"W=", "100", " mm"} and {null, "A1", null} give "W=100 mmA1".
            string expected = string.Concat(((JArray)dialog["after"]!).Select(r => (string?)r["prefix"] + (string?)r["sampleValue"] + (string?)r["suffix"]));
            // Squash drops all whitespace, so breaks and spaces between rows do not count: "W=100
            // mm\nA1" and "W=100 mmA1" both become "W=100mmA1".
            bool verified = text != null && Squash(text) == Squash(expected);
            // verified also needs no shared-parameter warnings. The text and Revit-message
            // warnings added after this line do not change it.
            result["verified"] = verified && warnings.Count == 0;
            if (!verified)
                warnings.Add($"The label's text after OK ('{text}') does not read as its rows' prefix + sample value + suffix ('{expected}'). Check it with describe_family_graphics; undo reverts the edit.");
            if (dialog["messages"] is JArray messages && messages.Count > 0)
                foreach (var m in messages) warnings.Add("Revit showed: " + m);
            if (warnings.Count > 0) result["warnings"] = warnings;
            result["note"] = "One undo entry ('Edit Label'). The family is not saved: manage_families op close save:true, or load_into_project.";
        }
        else
        {
            result["rows"] = dialog["rows"];
            result["wrapBetweenParametersOnly"] = dialog["wrap"];
            result["renderedText"] = text;
        }
        return result;
    }
}
