/*
 * Reads or rewrites an annotation family label's parameter rows by operating Revit's Edit Label
 * dialog. ReadAsync and SetAsync both go through RunAsync, which moves work between Revit's thread
 * (RevitDispatcher) and a pool thread. Activate and IsActive make the family's view active,
 * Prepare resolves parameters, selects the label and posts the command, Drive opens and works the
 * dialog off Revit's thread, and Finish reads the label back. A static flag allows one run at a
 * time, and Prep carries state from Prepare to Drive, Finish and the cleanup that restores a
 * borrowed shared-parameter file path. For writes, rows are validated up front, matched to the
 * dialog's parameter list, applied to the grid by remove, add, move and format steps, and compared
 * with a re-read of the grid before OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The family editor's "Edit Label" dialog: which parameter each row prints, in what
    /// order, with what prefix, sample value, suffix and break. The label is read and
    /// edited by driving the dialog itself; the change is verified by reading the grid back
    /// and by the label's rendered text after OK.
    /// </summary>
    internal static class EditLabelTool
    {
        /// <summary>
        /// JSON-RPC error codes carried by each McpException: -32602 and -32603 are the standard
        /// invalid-params and internal-error codes, and RevitFailed marks failures on Revit's side
        /// such as an inactive family or a dialog that did not open.
        /// </summary>
        private const int InvalidParams = -32602;
        private const int RevitFailed = -32003;
        private const int InternalError = -32603;

        /// <summary>The Edit Label command: posted through PostCommand when Revit knows the
        /// id, otherwise pressed on the ribbon.</summary>
        private static readonly string[] EditLabelCommands =
        {
            "ID_EDIT_SUBSTITUTION_TEXT",                    // used only when found loaded in Revit
            "Dialog_Detail_TagNoteDlgBar:Control_Detail_EditSubstitutionText",
        };

        /// <summary>Driving the dialog takes Revit's UI, so a second run waits its turn.</summary>
        private static int _running;

        /// <summary>
        /// RunAsync refuses to drive the dialog when this is false, answering with an
        /// EditLabelNotVerifiedForYear error that names McpServerHost.RevitYear; as written it is
        /// constant true, so that check passes.
        /// </summary>
        private static bool DialogVerified => true;

        /// <summary>
        /// Read mode: no rows are parsed, and Drive cancels the dialog after reading the grid, so
        /// the label is left as it was.
        /// </summary>
        public static Task<JToken> ReadAsync(JObject args) => RunAsync(args, write: false);
        /// <summary>
        /// Write mode: rows are required and validated by ParseRows before anything touches Revit.
        /// </summary>
        public static Task<JToken> SetAsync(JObject args) => RunAsync(args, write: true);

        // ---- rows: the wire shape => the dialog's grid -----------------------------------

        private sealed class RowRequest
        {
            /// <summary>
            /// The raw "parameter" token as text; kept for error messages and reparsed, trimmed, by
            /// ResolveParameters as a number, GUID, BuiltInParameter name or plain name.
            /// </summary>
            public string Requested;          // prefix + sampleValue + suffix is the label
            /// <summary>
            /// Set directly for a JSON integer, else by ResolveParameters; MatchRequested compares
            /// it with the ids in the dialog's parameter list.
            /// </summary>
            public long? Id;
            public string Name;               // resolved from "parameter" once Revit is reachable
            /// <summary>
            /// Null means leave that cell as the dialog has it; ApplyRows and Compare both skip
            /// null fields.
            /// </summary>
            public string Prefix, Sample, Suffix;
            /// <summary>
            /// Null leaves the row's Break as the dialog has it; false and true are applied and
            /// then verified.
            /// </summary>
            public bool? BreakAfter;
            public Guid? SharedGuid;          // set when "parameter" is a shared one (GUID or name)
            /// <summary>
            /// SharedGroup and SharedName locate the definition in the shared-parameter file when
            /// MatchRequested adds it through the dialog.
            /// </summary>
            public string SharedGroup;
            public string SharedName;
            /// <summary>
            /// The dialog list entry this row resolved to, set in MatchRequested; ApplyRows and
            /// Compare use its Id as the row's identity.
            /// </summary>
            public EditLabelDialog.Available Item;
        }

        /// <summary>"rows" is the label's parameters in order; every row's properties are
        /// optional. "parameter" is a Revit parameter name, an ElementId, a shared parameter's
        /// GUID, or a BuiltInParameter's name.</summary>
        private static List<RowRequest> ParseRows(JObject args)
        {
            // A missing, non-array or empty rows value is rejected, which also guarantees the
            // last-row check below has a row to look at.
            var rows = args["rows"] as JArray;
            if (rows == null || rows.Count == 0)
                throw new McpException(InvalidParams,
                    "rows is required: the label's parameters in order, each {parameter, prefix?, sampleValue?, suffix?, breakAfter?}.", null);
            var result = new List<RowRequest>();
            for (int i = 0; i < rows.Count; i++)
            {
                var o = rows[i] as JObject;
                if (o == null)
                    throw new McpException(InvalidParams, $"rows[{i}] must be an object.", null);
                var param = o["parameter"];
                // Null, missing and blank-string parameters are rejected; other token types such
                // as numbers pass here and are interpreted later.
                if (param == null || param.Type == JTokenType.Null || param.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)param))
                    throw new McpException(InvalidParams,
                        $"rows[{i}].parameter is required (a parameter name, ElementId, shared-parameter GUID or BuiltInParameter name).", null);
                // Any non-null spaces value is refused outright rather than ignored, so a caller
                // never believes it was applied.
                if (o["spaces"] != null && o["spaces"].Type != JTokenType.Null)
                    throw new McpException(InvalidParams,
                        $"rows[{i}].spaces: setting a parameter's leading spaces is not supported: the Edit Label grid has no Spaces cell it can enter (Revit 2022-2027).",
                        new JObject { ["kind"] = "SpacesNotSupported" });
                // A breakAfter that is not a JSON boolean, such as "true" as a string, is treated
                // as not given and leaves the dialog's Break alone.
                var row = new RowRequest
                {
                    Requested = param.ToString(),
                    Prefix = Text(o, "prefix", i),
                    Sample = Text(o, "sampleValue", i),
                    Suffix = Text(o, "suffix", i),
                    BreakAfter = o["breakAfter"]?.Type == JTokenType.Boolean ? o.Value<bool>("breakAfter") : (bool?)null,
                };
                // Only a JSON integer sets Id here; a numeric string such as "-1002" is turned
                // into an id later by ResolveParameters.
                if (param.Type == JTokenType.Integer)
                    row.Id = param.Value<long>();
                result.Add(row);
            }
            // The grid's last row has no Break cell, so breakAfter true there could never be
            // applied; false or null is accepted. Example: three rows with rows[2].breakAfter true
            // fail here before Revit is touched.
            if (result[result.Count - 1].BreakAfter == true)
                throw new McpException(InvalidParams,
                    "The last row has no Break (nothing follows it): drop breakAfter there.",
                    new JObject { ["kind"] = "NoBreakOnLastRow" });
            return result;
        }

        /// <summary>
        /// Returns null for a missing or null key so the cell is left alone; a non-string token is
        /// used as its JSON text, so 5 becomes "5". Any character below space, tab and line breaks
        /// included, is rejected.
        /// </summary>
        private static string Text(JObject o, string key, int i)
        {
            var t = o[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            string s = t.Type == JTokenType.String ? (string)t : t.ToString();
            // One label row is one line.
            if (s.Any(c => c < ' '))
                throw new McpException(InvalidParams,
                    $"rows[{i}].{key} contains a line break or control character; a label row is one line (use breakAfter for a new line).", null);
            return s;
        }

        // ---- dispatcher phases ------------------------------------------------------------

        /// <summary>Activate the family, prepare and open the dialog on Revit's thread, drive
        /// the dialog off it, then read the result back on Revit's thread. A shared-parameter
        /// file borrowed for the run is restored afterwards.</summary>
        private static async Task<JToken> RunAsync(JObject args, bool write)
        {
            if (args == null)
                throw new McpException(InvalidParams, "request is required.", null);
            // Rows are parsed before the busy flag is taken, so bad input fails at once without
            // waiting on or holding up another run.
            var rows = write ? ParseRows(args) : null;
            // A non-boolean or missing wrapBetweenParametersOnly gives null, which leaves the
            // dialog's checkbox as it is; Drive only sets it in write mode.
            bool? wrap = args["wrapBetweenParametersOnly"]?.Type == JTokenType.Boolean ? args.Value<bool>("wrapBetweenParametersOnly") : (bool?)null;
            if (!DialogVerified)
                throw new McpException(RevitFailed,
                    "edit_label has not been verified on Revit " + McpServerHost.RevitYear + "'s Edit Label dialog yet, so it does not drive it here. Hand the change to the user with describe_family_graphics' labelSteps.",
                    new JObject { ["kind"] = "EditLabelNotVerifiedForYear", ["revitYear"] = McpServerHost.RevitYear });
            // Interlocked.Exchange sets the flag and returns the old value atomically; a
            // concurrent call sees 1 and fails rather than queueing, and the outer finally resets
            // the flag to 0 on every exit path.
            if (Interlocked.Exchange(ref _running, 1) == 1)
                throw new McpException(RevitFailed, "Another edit_label run is in progress.",
                    new JObject { ["kind"] = "EditLabelBusy" });
            try
            {
                // Activate returns a note while the family is not yet active; the loop then polls
                // IsActive every 500 ms, up to 20 times (about 10 seconds), keeping the last note
                // for the error.
                string activationNote = await RevitDispatcher.RunAsync(uiapp => Activate(uiapp, args)).ConfigureAwait(false);
                for (int attempt = 0; activationNote != null && attempt < 20; attempt++)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    // A poll returns null once the family is active, which ends the loop;
                    // otherwise the same note is carried into the next round.
                    activationNote = await RevitDispatcher.RunAsync(uiapp => IsActive(uiapp, args) ? null : activationNote).ConfigureAwait(false);
                }
                if (activationNote != null)
                    throw new McpException(RevitFailed,
                        "Could not make the family the active document in Revit, which Edit Label needs: " + activationNote + " Ask the user to click the family's tab in Revit, then retry.",
                        new JObject { ["kind"] = "FamilyNotActive" });

                // prep lives outside the try so the finally can read PreviousSharedFile if Drive
                // or Finish throws; if Prepare itself throws, prep stays null and Prepare's own
                // catch restores the setting.
                Prep prep = null;
                try
                {
                    prep = await RevitDispatcher.RunAsync(uiapp => Prepare(uiapp, args, rows)).ConfigureAwait(false);
                    // Drive runs on a pool thread, leaving Revit's thread free while Drive waits
                    // for the dialog and works it.
                    var dialogResult = await Task.Run(() => Drive(prep, rows, wrap, write)).ConfigureAwait(false);
                    // Finish runs back on Revit's thread after the dialog has closed, to read the
                    // label's text and check any shared parameters the dialog added.
                    return await RevitDispatcher.RunAsync(uiapp => Finish(uiapp, args, prep, dialogResult, write)).ConfigureAwait(false);
                }
                finally
                {
                    // A non-null value means OpenSharedFile swapped in sharedParameterFile; the
                    // old path, possibly "", is put back, and failures here are swallowed so they
                    // never replace the run's own result or exception.
                    string previous = prep?.PreviousSharedFile;
                    if (previous != null)
                    {
                        try
                        {
                            await RevitDispatcher.RunAsync(uiapp => { uiapp.Application.SharedParametersFilename = previous; }).ConfigureAwait(false);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// State handed from Prepare on Revit's thread to OpenDialog and Drive on the pool thread,
        /// then to Finish and the cleanup in RunAsync.
        /// </summary>
        private sealed class Prep
        {
            public string FamilyTitle;
            public long LabelId;
            /// <summary>
            /// Revit's recording journal path; Prepare requires the file to exist and WaitForOpen
            /// is given it to find the dialog.
            /// </summary>
            public string JournalPath;
            public string TextBefore;
            /// <summary>
            /// "PostCommand" or "ribbon" from Prepare, extended by OpenDialog with the fallback and
            /// its last ribbon note; reported in the dialog-not-opened error.
            /// </summary>
            public string OpenedBy;
            public string PostNote;
            /// <summary>
            /// Windows present just before the command is posted, passed to WaitForOpen alongside
            /// the journal path.
            /// </summary>
            public HashSet<IntPtr> WindowsBefore;
            /// <summary>
            /// Taken in Prepare, which runs on Revit's thread, so OpenDialog can queue the ribbon
            /// press back onto that thread from the pool thread.
            /// </summary>
            public System.Windows.Threading.Dispatcher UiDispatcher;
            /// <summary>
            /// Non-null only after OpenSharedFile replaced Revit's shared-parameter path; holds the
            /// value to restore.
            /// </summary>
            public string PreviousSharedFile;
        }

        /// <summary>
        /// Resolves the family document from "familyDocument" and requires an annotation category;
        /// an exception while reading the category is treated as no category and gives the
        /// non-annotation error.
        /// </summary>
        private static Autodesk.Revit.DB.Document FamilyDoc(UIApplication uiapp, JObject args)
        {
            var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            Category cat = null;
            try { cat = doc.OwnerFamily?.FamilyCategory; }
            catch { }
            if (cat == null || cat.CategoryType != CategoryType.Annotation)
                throw new McpException(InvalidParams,
                    $"'{doc.Title}' is a {cat?.Name ?? "non-annotation"} family. Labels belong to annotation families (tags, symbols, title blocks).",
                    new JObject { ["kind"] = "NotAnAnnotationFamily" });
            return doc;
        }

        /// <summary>The label: labelId as given (must be a label), else the family's only one.
        /// TextNote derives TextElement, so text notes are excluded.</summary>
        private static TextElement Label(Autodesk.Revit.DB.Document doc, JObject args)
        {
            // An explicit labelId must be a TextElement that is not a TextNote; otherwise the
            // error says whether it is missing, a text note, or some other element type.
            var labelId = args.Value<long?>("labelId");
            if (labelId != null)
            {
                var el = doc.GetElement(labelId.Value.MakeElementId());
                if (el is TextElement te && !(el is TextNote))
                    return te;
                throw new McpException(InvalidParams,
                    $"labelId {labelId} is {(el == null ? "not an element of " + doc.Title : el is TextNote ? "a text note, not a label" : "a " + el.GetType().Name + ", not a label")}. describe_family_graphics lists the family's labels (text kind 'label').",
                    new JObject { ["kind"] = "NotALabel" });
            }
            // Without labelId the family must hold exactly one label; zero or several are errors,
            // the latter listing the ids to pick from.
            var labels = new FilteredElementCollector(doc).OfClass(typeof(TextElement)).Cast<TextElement>()
                .Where(t => !(t is TextNote)).ToList();
            if (labels.Count == 1)
                return labels[0];
            throw new McpException(InvalidParams,
                labels.Count == 0
                    ? $"'{doc.Title}' has no label. Creating one is not supported yet: copy a label from this family (transform_elements op copy) or have the user add one (describe_family_graphics labelSteps)."
                    : $"'{doc.Title}' has {labels.Count} labels ({string.Join(", ", labels.Select(l => l.Id.GetIdValue()))}); pass labelId.",
                new JObject { ["kind"] = labels.Count == 0 ? "NoLabel" : "LabelIdRequired" });
        }

        /// <summary>Open the family's view that holds the label; returns null once the family
        /// is active, else a note (the caller retries). Revit's dialogs are suppressed while
        /// the view opens.</summary>
        private static string Activate(UIApplication uiapp, JObject args)
        {
            var doc = FamilyDoc(uiapp, args);
            var label = Label(doc, args);
            // The label's owner view is preferred; when it is not a view in the document,
            // DocumentTarget.FamilyDrawingView supplies one.
            View view = doc.GetElement(label.OwnerViewId) as View;
            if (view == null)
                view = DocumentTarget.FamilyDrawingView(doc);
            // Already active: nothing is opened, and RunAsync skips polling.
            if (IsActive(uiapp, args))
                return null;
            DocumentTarget.ActivationResult result;
            string reason;
            // The using block ends dialog suppression as soon as ActivateView returns, well before
            // the Edit Label dialog is wanted.
            using (new SuppressRevitDialogs(uiapp, 1001))
            {
                result = DocumentTarget.ActivateView(uiapp, doc, view, out reason);
            }
            // Only a Failed result is fatal; other results fall through to the active check, and a
            // family not yet active returns a note so RunAsync keeps polling.
            if (result == DocumentTarget.ActivationResult.Failed)
                throw new McpException(RevitFailed, "Could not open the family's view in Revit: " + reason,
                    new JObject { ["kind"] = "FamilyNotActive" });
            if (!IsActive(uiapp, args))
                return reason ?? "Revit has not switched to the family yet.";
            return null;
        }

        /// <summary>
        /// Active means Revit's active UI document is this family and its active view is the
        /// label's owner view, or any view when the label has no owner view. Document and label are
        /// resolved again on each call.
        /// </summary>
        private static bool IsActive(UIApplication uiapp, JObject args)
        {
            var doc = FamilyDoc(uiapp, args);
            var label = Label(doc, args);
            var uiDoc = uiapp.ActiveUIDocument;
            return uiDoc != null && uiDoc.Document.Equals(doc)
                && uiDoc.ActiveView != null
                && (label.OwnerViewId == ElementId.InvalidElementId || uiDoc.ActiveView.Id == label.OwnerViewId);
        }

        /// <summary>Every precondition the dialog needs: the family must be Revit's active
        /// document, the journal must be on disk (the dialog is read through it), the rows'
        /// parameters are resolved and the label is selected. Then the Edit Label command is
        /// posted if Revit can post it; otherwise the ribbon is used later.</summary>
        private static Prep Prepare(UIApplication uiapp, JObject args, List<RowRequest> rows)
        {
            RevitModalState.NoteMainWindow(uiapp);
            var doc = FamilyDoc(uiapp, args);
            var label = Label(doc, args);
            // Checked again because the active document can change between RunAsync's polling and
            // this dispatcher call.
            if (!IsActive(uiapp, args))
                throw new McpException(RevitFailed, "The family stopped being Revit's active document.",
                    new JObject { ["kind"] = "FamilyNotActive" });
            // CurrentDispatcher is taken here because Prepare runs on Revit's thread.
            var prep = new Prep
            {
                FamilyTitle = doc.Title,
                LabelId = label.Id.GetIdValue(),
                JournalPath = uiapp.Application.RecordingJournalFilename,
                UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher,
            };
            // Text before the edit, reported in Finish's before block; a failure to read it leaves
            // null.
            try { prep.TextBefore = label.Text; } catch { }
            // The journal is checked up front, before any parameter resolution, selection or
            // command posting.
            if (string.IsNullOrEmpty(prep.JournalPath) || !File.Exists(prep.JournalPath))
                throw new McpException(RevitFailed,
                    "Revit's journal file was not found; edit_label reads the dialog's grid through it.",
                    new JObject { ["kind"] = "JournalNotFound" });
            // Parameter resolution may swap the shared-parameter path; if it or the selection
            // throws, the path is restored here because RunAsync's finally never receives this
            // prep.
            try
            {
                if (rows != null)
                    ResolveParameters(uiapp, doc, args, rows, prep);
                // The label alone is selected before the command is posted; OpenDialog's error
                // hints at this selection when the dialog does not appear.
                uiapp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { label.Id });
            }
            catch
            {
                if (prep.PreviousSharedFile != null)
                {
                    // The shared-parameter setting was only borrowed for this run.
                    try { uiapp.Application.SharedParametersFilename = prep.PreviousSharedFile; }
                    catch { }
                }
                throw;
            }
            // The window snapshot is taken before posting, so the windows it records are those
            // that existed before the command.
            prep.WindowsBefore = EditLabelDialog.SnapshotWindows();
            var notes = new List<string>();
            prep.OpenedBy = "ribbon";
            // Each command name is tried in order: the first that LookupCommandId finds and
            // CanPostCommand allows is posted and the loop stops; otherwise OpenedBy stays
            // "ribbon". Lookup or CanPost exceptions count as not postable, and each reason goes
            // into PostNote.
            foreach (string commandName in EditLabelCommands)
            {
                RevitCommandId command = null;
                try { command = RevitCommandId.LookupCommandId(commandName); }
                catch { }
                bool canPost = false;
                try { canPost = command != null && uiapp.CanPostCommand(command); }
                catch { }
                if (canPost)
                {
                    // PostCommand queues the command to run once control returns from the current
                    // API call, which is why OpenDialog waits for the dialog on the pool thread.
                    uiapp.PostCommand(command);
                    prep.OpenedBy = "PostCommand";
                    notes.Add(commandName + ": posted");
                    break;
                }
                notes.Add(commandName + (command == null ? ": LookupCommandId found no command" : ": CanPostCommand is false"));
            }
            prep.PostNote = string.Join("; ", notes);
            return prep;
        }

        /// <summary>Resolve each row's "parameter": an ElementId (positive ids must be the
        /// family's shared parameters), a shared parameter's GUID (in the family or the
        /// shared-parameter file), a BuiltInParameter's name, or a parameter name.
        /// "sharedParameterFile" overrides Revit's shared-parameter setting for this run.</summary>
        private static void ResolveParameters(UIApplication uiapp, Autodesk.Revit.DB.Document doc, JObject args, List<RowRequest> rows, Prep prep)
        {
            var app = uiapp.Application;
            // The family's shared-parameter elements, used by the name lookups below.
            var shared = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
            DefinitionFile file = null;
            bool fileTried = false;
            // A given sharedParameterFile must exist; it is not applied until OpenSharedFile first
            // runs, so a run with no GUID or name lookup leaves Revit's setting untouched.
            string fileArg = args.Value<string>("sharedParameterFile");
            if (!string.IsNullOrWhiteSpace(fileArg) && !File.Exists(fileArg))
                throw new McpException(InvalidParams, "sharedParameterFile '" + fileArg + "' does not exist.",
                    new JObject { ["kind"] = "FileNotFound" });

            foreach (var row in rows)
            {
                // The trimmed text is tried in order as a number, a GUID, a BuiltInParameter name,
                // then a plain name.
                string s = row.Requested.Trim();
                // A numeric string such as "-1002" becomes an id just as a JSON integer does.
                if (row.Id == null && long.TryParse(s, out long number))
                    row.Id = number;
                if (row.Id != null)
                {
                    // Positive ids must be SharedParameterElements of this family; zero and
                    // negative ids pass unchecked here and are matched against the dialog's list
                    // later.
                    if (row.Id.Value > 0)
                    {
                        var element = doc.GetElement(row.Id.Value.MakeElementId()) as SharedParameterElement;
                        if (element == null)
                            throw new McpException(InvalidParams,
                                $"parameter {row.Id} is not a shared parameter of '{doc.Title}' (a label's positive ids are SharedParameterElements; built-in ones are negative).",
                                new JObject { ["kind"] = "UnknownParameter", ["parameter"] = row.Requested });
                        row.Name = element.GetDefinition()?.Name;
                    }
                }
                else if (Guid.TryParse(s, out Guid guid))
                {
                    // A GUID may match a family element, a file definition or both; a file
                    // definition fills the shared fields so MatchRequested can add it, and only a
                    // GUID found in neither is an error.
                    var existing = SharedParameterElement.Lookup(doc, guid);
                    if (existing != null)
                    {
                        row.Id = existing.Id.GetIdValue();
                        row.Name = existing.GetDefinition()?.Name;
                    }
                    var definition = SharedDefinitions().FirstOrDefault(d => d.GUID == guid);
                    if (definition != null)
                        FillFromDefinition(row, definition);
                    else if (existing == null)
                        throw new McpException(InvalidParams,
                            $"Shared parameter {guid} is neither in '{doc.Title}' nor in the shared-parameter file ({FileDescription()}). Pass sharedParameterFile.",
                            new JObject { ["kind"] = "UnknownParameter", ["parameter"] = row.Requested });
                }
                else if (s.Length > 0 && char.IsUpper(s[0]) && s.Contains("_")
                    && Enum.TryParse(s, false, out BuiltInParameter builtIn) && Enum.IsDefined(typeof(BuiltInParameter), builtIn))
                {
                    // Reached only for text that starts uppercase, contains an underscore and
                    // parses case-sensitively to a defined BuiltInParameter, so ordinary names
                    // like "Width" fall to the name branch; the enum's int value becomes the id.
                    row.Id = (long)(int)builtIn;
                }
                else
                {
                    // More than one family shared parameter with this name is ambiguous; exactly
                    // one sets Id.
                    var byName = shared.Where(p => p.GetDefinition()?.Name == s).ToList();
                    if (byName.Count > 1)
                        throw new McpException(InvalidParams,
                            $"'{s}' names {byName.Count} shared parameters in '{doc.Title}'; pass its GUID or ElementId.",
                            new JObject { ["kind"] = "AmbiguousParameter", ["parameter"] = row.Requested });
                    if (byName.Count == 1)
                    {
                        row.Id = byName[0].Id.GetIdValue();
                        row.Name = s;
                    }
                    // File definitions with the name are considered; when the family already has
                    // the parameter, only the definition with its GUID counts. Example: "Mark"
                    // with one family element of GUID g and two file definitions leaves just the
                    // one with GUID g.
                    var definitions = SharedDefinitions()
                        .Where(d => d.Name == s && (byName.Count == 0 || d.GUID == byName[0].GuidValue)).ToList();
                    if (definitions.Count > 1)
                        throw new McpException(InvalidParams,
                            $"'{s}' names {definitions.Count} definitions in the shared-parameter file ({FileDescription()}); pass its GUID.",
                            new JObject { ["kind"] = "AmbiguousParameter", ["parameter"] = row.Requested });
                    if (definitions.Count == 1)
                        FillFromDefinition(row, definitions[0]);
                    // Name is the trimmed text even when nothing matched, so MatchRequested can
                    // still look the row up by name in the dialog's list.
                    row.Name = s;
                }
            }

            // ---- the shared-parameter file (read here, added by the dialog) ---------------

            DefinitionFile OpenSharedFile()
            {
                // Opened lazily at most once per run, so the path swap and file read happen only
                // when a lookup needs the file; a failed open is remembered as null.
                if (fileTried)
                    return file;
                fileTried = true;
                if (!string.IsNullOrWhiteSpace(fileArg))
                {
                    // The previous path is recorded before switching, as "" when none was set, so
                    // RunAsync or Prepare can put it back.
                    prep.PreviousSharedFile = app.SharedParametersFilename ?? "";
                    app.SharedParametersFilename = fileArg;
                }
                try { file = app.OpenSharedParameterFile(); }
                catch { file = null; }
                return file;
            }

            List<ExternalDefinition> SharedDefinitions()
            {
                var opened = OpenSharedFile();
                if (opened == null)
                    return new List<ExternalDefinition>();
                // Definitions across all groups; an unset or unreadable file gives an empty list,
                // so file lookups find nothing.
                return opened.Groups.SelectMany(g => g.Definitions.OfType<ExternalDefinition>()).ToList();
            }

            string FileDescription() => OpenSharedFile() == null ? "none is set" : app.SharedParametersFilename;
        }

        /// <summary>
        /// A non-null SharedName is what lets MatchRequested add this parameter through the dialog
        /// when the list lacks it.
        /// </summary>
        private static void FillFromDefinition(RowRequest r, ExternalDefinition def)
        {
            r.SharedGuid = def.GUID;
            r.SharedGroup = def.OwnerGroup?.Name;
            r.SharedName = def.Name;
            r.Name = def.Name;
        }

        /// <summary>Read the dialog's grid and, for writes, match and apply the requested rows,
        /// verify the grid reads back as asked and press OK. Any failure cancels the dialog.</summary>
        private static JObject Drive(Prep prep, List<RowRequest> rows, bool? wrap, bool write)
        {
            // OpenDialog throws an McpException if the dialog never appears; the try below starts
            // only once there is a dialog to cancel.
            var dlg = OpenDialog(prep);
            try
            {
                // CheckControls returns a description when the dialog does not look as expected;
                // nothing is changed until it returns null.
                string broke = dlg.CheckControls();
                if (broke != null)
                    throw dlg.Fail("controls", broke);

                var avail = dlg.AvailableParameters();
                var result = new JObject();
                // The grid as it is, with ids resolved against the available list; in write mode
                // it is both the before report and ApplyRows' starting point.
                var current = ReadRows(dlg, avail);
                bool wrapCurrent = dlg.Wrap;
                if (!write)
                {
                    result["rows"] = RowsJson(current);
                    result["wrap"] = wrapCurrent;
                    // Read mode always ends with Cancel, so reading never changes the label; a
                    // dialog that stays open is reported as a failure.
                    if (!dlg.Cancel(5000))
                        throw dlg.Fail("cancel", "the dialog did not close on Cancel");
                    return result;
                }
                result["before"] = RowsJson(current);
                result["wrapBefore"] = wrapCurrent;
                // MatchRequested may add shared parameters and re-read the list, hence avail
                // passed by ref.
                result["added"] = MatchRequested(dlg, rows, ref avail);
                ApplyRows(dlg, rows, current);
                if (wrap != null)
                    dlg.Wrap = wrap.Value;
                // Grid and list are read again after every edit, so Compare checks what the dialog
                // shows rather than what was sent to it.
                var after = ReadRows(dlg, dlg.AvailableParameters());
                string mismatch = Compare(rows, after);
                if (mismatch != null)
                    throw dlg.Fail("verify", mismatch);
                if (wrap != null && dlg.Wrap != wrap.Value)
                    throw dlg.Fail("verify", "Wrap between parameters only is not as requested");
                result["after"] = RowsJson(after);
                result["wrap"] = dlg.Wrap;
                // OK is pressed only after verification; on an error, popups are dismissed first
                // and only a dialog still open counts as failure. If it closed, the popup texts,
                // or the OK error when there were none, go to Finish as warnings.
                string okError = dlg.PressOk(15000);
                if (okError != null)
                {
                    var messages = dlg.DismissPopups();
                    if (dlg.IsOpen)
                    {
                        dlg.Cancel(5000);
                        throw dlg.Fail("ok", "Revit did not accept the label: " + okError);
                    }
                    result["messages"] = new JArray((object[])(messages.Count > 0 ? messages.ToArray() : new[] { okError }));
                }
                return result;
            }
            catch (EditLabelException ex)
            {
                // The dialog is cancelled and the step and trace returned; dialogClosed false
                // tells the caller the user must close the dialog.
                bool closed = dlg.Cancel(5000);
                throw new McpException(RevitFailed,
                    $"edit_label stopped at step '{ex.Step}': {ex.Message}. The dialog was cancelled" + (closed ? "" : " BUT DID NOT CLOSE: ask the user to cancel Revit's Edit Label dialog") + "; the label is unchanged.",
                    new JObject
                    {
                        ["kind"] = "EditLabelFailed",
                        ["step"] = ex.Step,
                        ["dialogClosed"] = closed,
                        ["trace"] = new JArray(dlg.Trace.ToArray()),
                    });
            }
            catch (McpException)
            {
                // An McpException keeps its own message and data; the dialog is only cancelled.
                dlg.Cancel(5000);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes InternalError with the full exception text in
                // detail.
                bool closed = dlg.Cancel(5000);
                throw new McpException(InternalError,
                    "edit_label failed while driving the dialog: " + ex.Message + ". The dialog was cancelled" + (closed ? "" : " BUT DID NOT CLOSE") + ".",
                    new JObject { ["kind"] = "EditLabelFailed", ["step"] = "internal", ["dialogClosed"] = closed, ["detail"] = ex.ToString() });
            }
        }

        /// <summary>The label after OK. verified = its rendered text equals the rows' prefix +
        /// sample + suffix (whitespace ignored) and no shared parameter went missing.</summary>
        private static JToken Finish(UIApplication uiapp, JObject args, Prep prep, JObject dialog, bool write)
        {
            // Runs on Revit's thread after the dialog closed; the label is looked up again by the
            // id Prepare stored.
            var doc = FamilyDoc(uiapp, args);
            var label = doc.GetElement(prep.LabelId.MakeElementId()) as TextElement;
            string textAfter = null;
            try { textAfter = label?.Text; }
            catch { }
            var result = new JObject
            {
                ["familyDocument"] = prep.FamilyTitle,
                ["labelId"] = prep.LabelId,
                ["method"] = "dialog",
            };
            // Read mode reports the grid from Drive and the label's current text, with no
            // verification.
            if (!write)
            {
                result["rows"] = dialog["rows"];
                result["wrapBetweenParametersOnly"] = dialog["wrap"];
                result["renderedText"] = textAfter;
                return result;
            }
            result["before"] = new JObject { ["rows"] = dialog["before"], ["wrapBetweenParametersOnly"] = dialog["wrapBefore"], ["renderedText"] = prep.TextBefore };
            result["after"] = new JObject { ["rows"] = dialog["after"], ["wrapBetweenParametersOnly"] = dialog["wrap"], ["renderedText"] = textAfter };

            // Each shared parameter added in the dialog must now be the family's parameter
            // with that GUID.
            var warnings = new JArray();
            var addedList = dialog["added"] as JArray;
            if (addedList != null && addedList.Count > 0)
            {
                result["sharedParametersAdded"] = addedList;
                foreach (JObject added in addedList)
                {
                    // An added shared parameter counts as attached only if the family now has an
                    // element with that GUID whose id equals the id the dialog list showed after
                    // adding; otherwise a warning says what was found.
                    SharedParameterElement attached = Guid.TryParse((string)added["guid"], out var g)
                        ? SharedParameterElement.Lookup(doc, g) : null;
                    if (attached == null || attached.Id.GetIdValue() != (long)added["parameterId"])
                        warnings.Add($"Shared parameter '{added["name"]}' was added in the dialog, but the family's parameter with GUID {added["guid"]} is {(attached == null ? "missing" : "element " + attached.Id.GetIdValue())}.");
                }
            }

            // The label must read as prefix + sample + suffix over its rows.
            string expected = string.Concat(((JArray)dialog["after"]).Select(r => (string)r["prefix"] + (string)r["sampleValue"] + (string)r["suffix"]));
            // Squash drops all whitespace on both sides, so breaks, wrapping and spacing do not
            // matter. Example: after rows ("W=", "10", "") and ("", "A", "") expect "W=10A", which
            // matches a rendered "W=10\rA".
            bool rendered = textAfter != null && Squash(textAfter) == Squash(expected);
            // verified needs both the text match and no shared-parameter warning; Revit popups
            // added below become warnings but leave verified as it is.
            result["verified"] = rendered && warnings.Count == 0;
            if (!rendered)
                warnings.Add($"The label's text after OK ('{textAfter}') does not read as its rows' prefix + sample value + suffix ('{expected}'). Check it with describe_family_graphics; undo reverts the edit.");
            if (dialog["messages"] is JArray messages)
                foreach (var msg in messages)
                    warnings.Add("Revit showed: " + msg);
            if (warnings.Count > 0)
                result["warnings"] = warnings;
            result["note"] = "One undo entry ('Edit Label'). The family is not saved: manage_families op close save:true, or load_into_project.";
            return result;
        }

        /// <summary>
        /// Removes every whitespace character; null becomes the empty string.
        /// </summary>
        private static string Squash(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

        // ---- the dialog -------------------------------------------------------------------

        private static EditLabelDialog OpenDialog(Prep prep)
        {
            EditLabelDialog dlg = null;
            string blocker = null;
            // After PostCommand, WaitForOpen gets up to 6 seconds and DescribeBlocker, and reports
            // any blocking window through blocker.
            if (prep.OpenedBy == "PostCommand")
                dlg = EditLabelDialog.WaitForOpen(prep.JournalPath, prep.WindowsBefore, 6000,
                    () => DescribeBlocker(), out blocker);
            // The ribbon is tried only when no dialog appeared and nothing blocked; a blocker ends
            // the attempt with its description instead.
            if (dlg == null && blocker == null)
            {
                // The ribbon fallback, pressed on Revit's main thread; bounded in attempts
                // and time.
                prep.OpenedBy = prep.OpenedBy == "PostCommand" ? "PostCommand, then ribbon" : "ribbon";
                // A one-element array lets the main-thread callback hand its note back to this
                // thread.
                var last = new[] { "not run" };
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int attempt = 0; attempt < 20 && dlg == null && blocker == null; attempt++)
                {
                    // Each attempt queues PressRibbonButton on Revit's dispatcher and waits up to
                    // 3 seconds for done; if Revit's thread is busy, the note stays "not run".
                    var done = new ManualResetEventSlim(false);
                    prep.UiDispatcher.BeginInvoke((Action)(() => PressRibbonButton(EditLabelCommands, last, done)));
                    done.Wait(3000);
                    // Only a note still reading "invoking" leads to waiting up to 8 seconds for
                    // the dialog and then leaving the loop.
                    if (last[0].StartsWith("invoking", StringComparison.Ordinal))
                    {
                        dlg = EditLabelDialog.WaitForOpen(prep.JournalPath, prep.WindowsBefore, 8000,
                            () => DescribeBlocker(), out blocker);
                        break;                              // the item reacted, whatever came of it
                    }
                    // Otherwise attempts repeat every 400 ms until 20 attempts or 8 seconds have
                    // passed; a tab switch in one attempt lets the next one find the button.
                    if (clock.ElapsedMilliseconds > 8000)
                        break;                              // the ribbon never reacted at all
                    Thread.Sleep(400);
                }
                // The last ribbon note is appended to OpenedBy for the error below.
                if (dlg == null)
                    prep.OpenedBy += " (" + last[0] + ")";
            }
            if (dlg == null)
                throw new McpException(RevitFailed,
                    blocker != null
                        ? "Revit showed " + blocker + " instead of the Edit Label dialog."
                        : $"Revit's Edit Label dialog did not open (tried {prep.OpenedBy}). Is the label selected in the family's active view?",
                    new JObject { ["kind"] = "EditLabelDialogNotOpened", ["openedBy"] = prep.OpenedBy, ["postCommand"] = prep.PostNote });
            dlg.Trace.Add("dialog opened by " + prep.OpenedBy);
            return dlg;
        }

        /// <summary>Invoke the ribbon button whose automation id matches, searching the WPF
        /// visual tree under the ribbon; if none is shown, switch to the tab holding it for
        /// the next attempt. note[0] reads "invoking ..." before the invoke, so the waiting
        /// thread knows the button was found. Main thread only.</summary>
        private static void PressRibbonButton(string[] automationIds, string[] note, ManualResetEventSlim done)
        {
            // The result of Go becomes the note; while Go runs, note[0] may already read "invoking
            // ..." for the waiting thread.
            note[0] = Go();

            string Go()
            {
                try
                {
                    var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                    if (ribbon == null)
                        return "no ribbon";
                    // Depth-first walk with an explicit stack over every visual child from the
                    // ribbon control down; visited counts nodes for the report.
                    var stack = new Stack<DependencyObject>();
                    stack.Push(ribbon);
                    int visited = 0;
                    while (stack.Count > 0)                 // plain WPF visual tree under the ribbon
                    {
                        var current = stack.Pop();
                        visited++;
                        if (current is UIElement element)
                        {
                            AutomationPeer peer = null;
                            // An existing automation peer is reused, else one is created; a
                            // failure leaves no peer and the element is just passed over.
                            try { peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element); }
                            catch { }
                            string found = null;
                            try { found = peer?.GetAutomationId(); }
                            catch { }
                            if (found != null && automationIds.Contains(found))
                            {
                                var pattern = peer.GetPattern(PatternInterface.Invoke);
                                if (pattern == null)
                                    return "the ribbon element (" + element.GetType().Name + ") has no Invoke pattern";
                                // Invoke is found by reflection on the pattern's IInvokeProvider
                                // interface and called with no arguments.
                                var iface = pattern.GetType().GetInterfaces().FirstOrDefault(i => i.Name == "IInvokeProvider");
                                var invoke = iface?.GetMethod("Invoke");
                                if (invoke == null)
                                    return "the ribbon element's Invoke pattern (" + pattern.GetType().Name + ") has no Invoke";
                                note[0] = "invoking " + element.GetType().Name;
                                // done is set before Invoke so the waiting thread is released even
                                // if Invoke does not return promptly; the finally sets it again,
                                // which a ManualResetEventSlim allows.
                                done.Set();
                                invoke.Invoke(pattern, null);
                                return "invoked " + element.GetType().Name;
                            }
                        }
                        int children = 0;
                        // A failure counting children treats the node as a leaf.
                        try { children = VisualTreeHelper.GetChildrenCount(current); }
                        catch { }
                        for (int i = 0; i < children; i++)
                            stack.Push(VisualTreeHelper.GetChild(current, i));
                    }
                    // No element shown: switch to the tab that holds the button, so the next
                    // attempt finds it in the visual tree.
                    var tabHolding = ShowTabHolding(automationIds);
                    return tabHolding != null
                        ? $"switched the ribbon to tab '{tabHolding}', which holds the button ({visited} searched)"
                        : $"no ribbon element has that automation id, and no tab holds it ({visited} searched)";
                }
                catch (Exception ex)
                {
                    // Exceptions become a note, using the inner one since reflection's Invoke
                    // wraps exceptions in TargetInvocationException, so nothing escapes onto the
                    // dispatcher.
                    return "failed: " + (ex.InnerException ?? ex).Message;
                }
                finally
                {
                    done.Set();
                }
            }
        }

        /// <summary>The title of the first visible tab whose panels hold a ribbon item with
        /// any of the ids, made active.</summary>
        private static string ShowTabHolding(string[] ids)
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null)
                return null;
            // Hidden tabs are skipped; the first visible tab with a matching panel item is made
            // active if it is not already, and its title, else its id, is returned.
            foreach (var tab in ribbon.Tabs)
            {
                if (tab == null || !tab.IsVisible)
                    continue;
                foreach (var panel in tab.Panels)
                {
                    if (panel?.Source == null || !ItemsHold(panel.Source.Items, 0))
                        continue;
                    if (!tab.IsActive)
                        ribbon.ActiveTab = tab;
                    return tab.Title ?? tab.Id;
                }
            }
            return null;

            // Searches items, descending into row panels and list buttons up to depth 6; entries
            // that are not RibbonItems are skipped.
            bool ItemsHold(System.Collections.IEnumerable items, int depth)
            {
                if (items == null || depth > 6)
                    return false;
                foreach (var item in items)
                {
                    if (!(item is Autodesk.Windows.RibbonItem ri))
                        continue;
                    if (ri.Id != null && ids.Contains(ri.Id))
                        return true;
                    if (item is Autodesk.Windows.RibbonRowPanel row && ItemsHold(row.Items, depth + 1))
                        return true;
                    if (item is Autodesk.Windows.RibbonListButton split && ItemsHold(split.Items, depth + 1))
                        return true;
                }
                return false;
            }
        }

        /// <summary>A window blocking Revit other than the Edit Label dialog itself, described
        /// as its title and texts; null if there is none.</summary>
        internal static string DescribeBlocker()
        {
            // No blocking window, or the Edit Label dialog itself being found, both give null, so
            // the dialog is never reported as its own blocker.
            var window = RevitModalState.FindBlockingWindow();
            if (window == null)
                return null;
            if (EditLabelDialog.FindDialog() != IntPtr.Zero)
                return null;
            // Formats as 'Title': text1 | text2, or just 'Title' when the window has no texts.
            return "'" + window.Title + "'" + (window.Texts.Count > 0 ? ": " + string.Join(" | ", window.Texts) : "");
        }

        // ---- pure helpers over the dialog ---------------------------------------------

        private sealed class GridRow
        {
            public string Name;
            public long? Id;
            public string Prefix, Sample, Suffix;
            /// <summary>
            /// Null when the row has no Break cell, as on the last row.
            /// </summary>
            public bool? Break;
        }

        private static List<GridRow> ReadRows(EditLabelDialog dlg, List<EditLabelDialog.Available> avail)
        {
            var rows = new List<GridRow>();
            int count = dlg.CountRows();
            // Grid rows are numbered from 1, the form CellText, HasBreak and the other dialog
            // calls take.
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
                // The id is taken only when exactly one available entry has that name; duplicate
                // names leave Id null, and ApplyRows then never keeps such a row.
                var matches = avail.Where(a => a.Name == row.Name).ToList();
                if (matches.Count == 1)
                    row.Id = matches[0].Id;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Uses the request's key names (parameter, prefix, sampleValue, suffix, breakAfter) plus
        /// parameterId; unknown values stay null.
        /// </summary>
        private static JArray RowsJson(List<GridRow> rows) => new JArray(rows.Select(r => new JObject
        {
            ["parameter"] = r.Name,
            ["parameterId"] = r.Id,
            ["prefix"] = r.Prefix,
            ["sampleValue"] = r.Sample,
            ["suffix"] = r.Suffix,
            ["breakAfter"] = r.Break,
        }));

        /// <summary>Match each row to an entry of the dialog's parameter list (by id, else by
        /// name). A shared parameter from the file that the list lacks is added through the
        /// dialog and the list re-read; the added ones are returned.</summary>
        private static JArray MatchRequested(EditLabelDialog dlg, List<RowRequest> rows, ref List<EditLabelDialog.Available> avail)
        {
            var added = new JArray();
            foreach (var r in rows)
            {
                // Rows with an id match by id only; rows without one match by their resolved name.
                var matches = r.Id != null
                    ? avail.Where(a => a.Id == r.Id.Value).ToList()
                    : avail.Where(a => a.Name == r.Name).ToList();
                // A file-known shared parameter missing from the list is added, the list re-read
                // and matched by its shared name, and the row takes the new entry's id; added
                // records GUIDs so one parameter is not added twice in a run.
                if (matches.Count == 0 && r.SharedName != null && !added.Any(a => (string)a["guid"] == r.SharedGuid.ToString()))
                {
                    dlg.AddSharedParameter(r.SharedGroup, r.SharedName);
                    avail = dlg.AvailableParameters();
                    matches = avail.Where(a => a.Name == r.SharedName).ToList();
                    if (matches.Count == 1)
                    {
                        r.Id = matches[0].Id;
                        added.Add(new JObject
                        {
                            ["name"] = r.SharedName,
                            ["guid"] = r.SharedGuid.ToString(),
                            ["group"] = r.SharedGroup,
                            ["parameterId"] = matches[0].Id,
                        });
                    }
                }
                else if (matches.Count == 0 && r.SharedName != null)
                    matches = avail.Where(a => a.Name == r.SharedName).ToList();
                // Exactly one match binds the row; several are ambiguous and none lists the
                // available names, both failing the step so Drive cancels the dialog.
                if (matches.Count == 1)
                {
                    r.Item = matches[0];
                    continue;
                }
                if (matches.Count > 1)
                    throw dlg.Fail("parameters", $"'{r.Requested}' matches {matches.Count} entries in the dialog's parameter list; pass its ElementId");
                throw dlg.Fail("parameters", "'" + r.Requested + "' is not among the parameters this family's label can show ("
                    + string.Join(", ", avail.Select(a => a.Name)) + ")"
                    + (r.SharedName == null ? ", nor in the shared-parameter file (pass sharedParameterFile)" : ""));
            }
            return added;
        }

        private static void ApplyRows(EditLabelDialog dlg, List<RowRequest> want, List<GridRow> current)
        {
            // Keep current rows that match wanted slots, remove the rest bottom-up, add what
            // is missing, then move and format to exactly what was asked.
            var remaining = want.GroupBy(w => w.Item.Id).ToDictionary(g => g.Key, g => g.Count());
            var keep = new bool[current.Count];
            for (int i = 0; i < current.Count; i++)
            {
                long? id = current[i].Id;
                if (id != null && remaining.TryGetValue(id.Value, out int left) && left > 0)
                {
                    keep[i] = true;
                    remaining[id.Value] = left - 1;
                }
            }
            var ids = new List<long>();                  // parameter ids in grid order, as they go
            int count = current.Count;
            // Removal runs bottom-up so the 1-based index of every row still to be removed stays
            // valid; count tracks the row total passed to RemoveRow.
            for (int i = current.Count - 1; i >= 0; i--)
            {
                if (keep[i]) continue;
                dlg.RemoveRow(i + 1, count);
                count--;
            }
            // ids mirrors the grid's parameter order after removal, with each added row appended
            // at the bottom.
            for (int i = 0; i < current.Count; i++) if (keep[i]) ids.Add(current[i].Id.Value);
            foreach (var w in want)
            {
                if (remaining.TryGetValue(w.Item.Id, out int left) && left > 0)
                {
                    dlg.AddParameter(w.Item, count + 1);
                    count++;
                    ids.Add(w.Item.Id);
                    remaining[w.Item.Id] = left - 1;
                }
            }
            // For each target slot, the first matching id at or after it is moved up one row at a
            // time, with ids swapped alongside. Example: ids [A,C,A], want [C,A,A]: C moves from
            // index 1 to 0 giving [C,A,A], and later slots already match.
            for (int target = 0; target < want.Count; target++)
            {
                int at = ids.FindIndex(target, x => x == want[target].Item.Id);
                if (at < 0)
                    throw dlg.Fail("order", $"'{want[target].Requested}' is missing from the grid");
                for (int from = at; from > target; from--)
                {
                    // MoveRowUp takes the 1-based row, so index from is row from + 1.
                    dlg.MoveRowUp(from + 1);
                    (ids[from - 1], ids[from]) = (ids[from], ids[from - 1]);
                }
            }
            // Cells are set only once the order is final, so row i + 1 is the wanted row; null
            // fields leave cells as they are.
            for (int i = 0; i < want.Count; i++)
            {
                var w = want[i];
                int row = i + 1;
                if (w.Prefix != null) dlg.SetCellText(row, "Prefix", w.Prefix);
                if (w.Sample != null) dlg.SetCellText(row, "Sample Value", w.Sample);
                if (w.Suffix != null) dlg.SetCellText(row, "Suffix", w.Suffix);
                if (w.BreakAfter != null)
                {
                    // A row without a Break cell accepts breakAfter false as a no-op; true there
                    // fails the step.
                    if (dlg.HasBreak(row)) dlg.SetBreak(row, w.BreakAfter.Value);
                    else if (w.BreakAfter.Value) throw dlg.Fail("break", $"row {row} ('{w.Item.Name}') is the last row, which has no Break");
                }
            }
        }

        /// <summary>Verify the grid reads back as asked; returns the first mismatch or null.
        /// A row without a Break cell counts as no break.</summary>
        private static string Compare(List<RowRequest> want, List<GridRow> got)
        {
            // The row count must match exactly; then each row must show the wanted id and each
            // non-null field must equal what was asked, a missing Break cell reading as false.
            if (got.Count != want.Count)
                return $"the grid has {got.Count} rows ({string.Join(", ", got.Select(g => g.Name))}), {want.Count} were asked for";
            for (int i = 0; i < want.Count; i++)
            {
                var w = want[i];
                var g = got[i];
                if (g.Id != w.Item.Id)
                    return $"row {i + 1} shows '{g.Name}', not '{w.Item.Name}'";
                if (w.Prefix != null && g.Prefix != w.Prefix) return $"row {i + 1} prefix is '{g.Prefix}', not '{w.Prefix}'";
                if (w.Sample != null && g.Sample != w.Sample) return $"row {i + 1} sample value is '{g.Sample}', not '{w.Sample}'";
                if (w.Suffix != null && g.Suffix != w.Suffix) return $"row {i + 1} suffix is '{g.Suffix}', not '{w.Suffix}'";
                if (w.BreakAfter != null && g.Break.GetValueOrDefault() != w.BreakAfter.Value) return $"row {i + 1} Break is {g.Break}, not {w.BreakAfter}";
            }
            return null;
        }
    }
}
