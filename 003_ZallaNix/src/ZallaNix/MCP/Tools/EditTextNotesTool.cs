// Edits existing text notes: replace the whole text, or one word or phrase inside it, change the font/size by switching
// to another TextNoteType, change alignment, leaders or box, or move it within its own view. Labels can change type or move.
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Applies a batch of edits to text notes and labels in one write scope and returns one result
    /// per edit. The edits array is checked before dispatch; on the Revit thread each entry runs
    /// through FamilyDrawingShared.Item with its index, and EditOne does the work. EditOne sends a
    /// TextElement that is not a TextNote to EditLabel, which only retypes or moves it. A real note
    /// can get whole-text or find/replace edits, a new TextNoteType, alignment, a new location, box
    /// settings and leaders. Each path regenerates before reading back the after state it reports.
    /// </summary>
    internal static class EditTextNotesTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null)
                throw new McpException(-32602, "request is required.");
            // An empty array is refused too, so a call names at least one edit.
            if (!(args["edits"] is JArray edits) || edits.Count == 0)
                throw new McpException(-32602, "edits is required: [{textNoteId, text? | find + replace?, typeId?, location?}].");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit text notes", () =>
                {
                    var notes = new JArray();
                    for (var i = 0; i < edits.Count; i++)
                    {
                        // Copied so the lambda captures this iteration's value, not the single
                        // loop variable i that every iteration shares.
                        var index = i;
                        // A non-object entry throws inside the lambda, so it fails as this entry's
                        // error while Item runs it.
                        notes.Add(FamilyDrawingShared.Item("edits", index,
                            () => EditOne(doc, edits[index] as JObject ?? throw new McpException(-32602, "must be an object.")), "Nothing was changed (rolled back)."));
                    }
                    return new JObject { ["editedCount"] = notes.Count, ["textNotes"] = notes };
                });
            });
        }

        private static JObject EditOne(Document doc, JObject o)
        {
            var id = o.Value<long?>("textNoteId") ?? throw new McpException(-32602, "textNoteId is required.");
            var text = o.Value<string>("text");
            var find = o.Value<string>("find");
            var replace = o.Value<string>("replace");
            var typeId = o.Value<long?>("typeId");
            var locTok = o["location"] as JObject;

            // A label, not a note: only its type and location can change here.
            var element = doc.GetElement(id.MakeElementId());
            // In the Revit API a TextNote is itself a TextElement, so the TextNote test must come
            // first; any other TextElement is handled as a label.
            if (!(element is TextNote) && element is TextElement label) return EditLabel(doc, id, label, text, find, typeId, locTok);

            // An id that names no element also lands here, since the is test fails on null.
            if (!(element is TextNote note))
                throw new McpException(-32002, $"textNoteId {id} is not a text note (got {AnnotationShared.Describe(doc, id)}).",
                    new JObject { ["kind"] = "NotATextNote" });
            // Whole-text and find/replace are exclusive; an empty replace is allowed and deletes
            // each match, while an empty find or text is refused.
            if (text != null && find != null)
                throw new McpException(-32602, "pass text (replace the whole note) OR find + replace (change part of it), not both.");
            if (find != null && replace == null)
                throw new McpException(-32602, "find needs replace (an empty string deletes the found text).");
            if (find == "")
                throw new McpException(-32602, "find must not be empty.");
            if (text == "")
                throw new McpException(-32602, "text must not be empty; delete_elements removes a note.");
            var style = TextNoteStyle.Read(o);
            // Style and box settings count as changes too, so a request carrying only alignment or
            // a box setting passes.
            if (text == null && find == null && typeId == null && locTok == null && style.IsEmpty && !TextNoteBox.Has(o))
                throw new McpException(-32602, "nothing to change: pass text, find + replace, typeId, location, horizontalAlignment, verticalAlignment, leaders, a leader attachment, widthInches / widthMm or background.");

            // Read before any change so the result reports the original text and the not-found
            // message can quote it.
            var before = note.Text;
            var result = new JObject { ["textNoteId"] = id, ["before"] = before };

            if (text != null)
                note.Text = text;
            else if (find != null)
            {
                // Replace in the note's formatted text, which keeps its bold/italic/underline runs where the
                // found text falls outside them (plain-text replacement would flatten the note).
                var formatted = note.GetFormattedText();
                var count = 0;
                var start = 0;
                while (true)
                {
                    // Case-sensitive search from start; each found range is overwritten in place.
                    // Example: note "ab ab", find "ab", replace "xyz": the match at 0 gives "xyz
                    // ab" and start 3, the match at 4 gives "xyz xyz" and start 7, there is no
                    // further match, and count is 2.
                    var range = formatted.Find(find, start, true, false);
                    if (range == null || range.Length == 0) break;
                    formatted.SetPlainText(range, replace!);
                    // Starting after the replacement keeps it from being searched again, so find
                    // "a" with replace "aa" on "a" gives "aa" and stops instead of growing.
                    start = range.Start + replace!.Length;   // move past the inserted text
                    if (++count > 10000) break;              // hard cap against a pathological replace containing find
                }
                // No match at all is an error, and it comes before SetFormattedText, so the note
                // is left unchanged.
                if (count == 0)
                    throw new McpException(-32003, $"'{find}' was not found in text note {id} (matching case). Its text is: {before}",
                        new JObject { ["kind"] = "TextNotFound" });
                note.SetFormattedText(formatted);
                result["replacements"] = count;
            }
            if (typeId.HasValue)
            {
                // Same rule as create: a TextNote takes a TextNoteType.
                var type = doc.GetElement(typeId.Value.MakeElementId());
                if (!(type is TextNoteType))
                    throw new McpException(-32002, $"typeId {typeId.Value} is not a TextNoteType (got {AnnotationShared.Describe(doc, typeId.Value)}).",
                        new JObject { ["kind"] = "NotATextNoteType" });
                note.ChangeTypeId(typeId.Value.MakeElementId());
            }
            // Alignment runs after any type change, so it is applied to the note with its new
            // type.
            TextNoteStyle.ApplyAlignment(doc, note, style);
            if (locTok != null)
                note.Coord = ArgParse.ReadPoint(locTok, "location", true)!;

            // Box fields collected here are copied into the result last, overwriting same-named
            // report fields.
            var boxOutput = new JObject();
            TextNoteBox.Apply(doc, note, o, boxOutput);
            // Regenerate after the box and before the leaders, and before the after values are
            // read, so those values reflect the edits.
            doc.Regenerate();
            TextNoteStyle.ApplyLeaders(doc, note, style);
            result["after"] = note.Text;
            result["typeId"] = note.GetTypeId().GetIdValue();
            result["location"] = TransformHelpers.Pt(note.Coord);
            TextNoteStyle.Report(result, note);
            TextNoteBox.Report(doc, note, result);
            foreach (var p in boxOutput.Properties()) result[p.Name] = p.Value;
            return result;
        }

        // A label's text is the parameters it displays, so changing its text is refused here.
        // It can take another label type or be moved.
        private static JObject EditLabel(Document doc, long id, TextElement label, string? text, string? find, long? typeId, JObject? locTok)
        {
            // Text and find are refused before anything else, with a long message steering the
            // caller to other tools and attaching labelSteps.
            if (text != null || find != null)
                throw new McpException(-32003, $"Element {id} is a LABEL, and its text is the parameters it shows, which edit_label op set changes (by driving Revit's Edit Label dialog). " +
                    "Which parameters a label shows, their order, prefix, suffix, sample value and line breaks: edit_label op set changes them (op read reads them), by driving Revit's Edit Label dialog on the user's screen. An agent can also move a label (transform_elements move, or annotate op edit_text location), copy it within its own family, where the copy shows the same parameters (transform_elements copy), delete it (delete_elements), change its text type (annotate op edit_text typeId: another label type, a TextElementType, not a text note's TextNoteType) or that type's font and size (set_parameter on the label's typeId, which changes every label of that type), and edit everything around it. Only a PERSON can CREATE a label in Revit's family editor, and Revit refuses copying a label into another family. So for a new label, copy an existing one in the family (transform_elements copy) and edit_label op set the copy; with no label to copy, or where edit_label refuses (a Revit year it is not verified on), look for a family that already labels those parameters (describe_family_graphics shows each label's parameter names, or their sample values where one is set, as its text) and start from a copy of it. Otherwise give the user labelSteps, with the family, the parameters and the shared-parameter file they are in filled in. " +
                    "Most people don't know how shared-parameter files work, so OFFER to set Revit's shared-parameter file for them first: manage_parameters op set_shared_file with filePath 'DorleRa' (this product's parameters) or the file the parameters are in, keeping the previousFilePath it returns. Wait for the user to say they are done, then set it back with set_shared_file filePath = previousFilePath, restore:true (it puts it back exactly, even a file that no longer exists, which users' settings often name).",
                    new JObject { ["kind"] = "LabelTextNotEditable", ["labelSteps"] = FamilyGraphicsShared.LabelSteps() });

            // A label accepts only typeId and location, so with neither there is nothing to do.
            if (typeId == null && locTok == null)
                throw new McpException(-32602, "nothing to change: a label takes typeId or location.");

            var result = new JObject { ["textNoteId"] = id, ["kind"] = "label", ["before"] = label.Text };
            if (typeId != null)
            {
                var type = doc.GetElement(typeId.Value.MakeElementId());
                // TextNoteType derives from TextElementType, so it must be excluded explicitly;
                // only plain label types pass.
                if (!(type is TextElementType) || type is TextNoteType)
                {
                    // Built only on this failure path: every TextElementType in the document that
                    // is not a TextNoteType, so the caller can pick a valid one.
                    var labelTypes = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(TextElementType)).Where(e => !(e is TextNoteType)).Select(e => (JToken)new JObject { ["typeId"] = e.Id.GetIdValue(), ["name"] = e.Name }).ToArray();
                    throw new McpException(-32002, $"typeId {typeId.Value} is not a label type (got {AnnotationShared.Describe(doc, typeId.Value)}). " +
                        "A label takes another label type, listed in labelTypes; a text note's type won't do. To change the font or size instead, set_parameter on the label's own type (every label of that type changes).",
                        new JObject { ["kind"] = "NotALabelType", ["labelTypes"] = new JArray(labelTypes) });
                }
                label.ChangeTypeId(typeId.Value.MakeElementId());
            }
            if (locTok != null)
            {
                var to = ArgParse.ReadPoint(locTok, "location", true)!;
                // A label is moved by the offset from its current point; for example, a label at
                // (1,2,0) with location (4,2,0) moves by (3,0,0), and a zero offset skips the
                // move.
                var delta = to - label.Coord;
                if (!delta.IsZeroLength()) ElementTransformUtils.MoveElement(doc, label.Id, delta);
            }
            doc.Regenerate();
            result["after"] = label.Text;
            result["typeId"] = label.GetTypeId().GetIdValue();
            result["location"] = TransformHelpers.Pt(label.Coord);
            return result;
        }
    }
}
