// Places a TextNote at a point in a graphical view. Text notes are view specific; the result reports the note,
// its view, type, text and location, plus its style and box settings.
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Adds one text note to a view and returns a JSON description of it. On the Revit side it
    /// resolves the document and view and settles the type: a given TextNoteType id, or else the
    /// document default. It then creates the note in a Transaction nested in a TransactionGroup,
    /// applying box settings, regenerating and adding leaders before the scope commits. The group
    /// is assimilated on success and rolled back on any exception. The result merges the note's
    /// fields, the style and box reports, the box output and the warnings.
    /// </summary>
    internal static class AddTextNoteTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null)
                throw new McpException(-32602, "request is required.");
            var text = args.Value<string>("text");
            if (string.IsNullOrEmpty(text))
                throw new McpException(-32602, "text is required and must be non-empty.");
            var viewId = args.Value<long?>("viewId");
            var typeId = args.Value<long?>("typeId");
            var point = ArgParse.ReadPoint(args["point"] as JObject, "point", true)!;
            var style = TextNoteStyle.Read(args);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uiDoc.Document;
                var view = AnnotationShared.ResolveView(uiDoc, viewId);

                ElementId typeElementId;
                if (typeId.HasValue)
                {
                    // Any other element kind, or an id naming nothing, fails here with a
                    // description of what the id does name, so TextNoteOptions only ever gets a
                    // TextNoteType id.
                    if (!(doc.GetElement(typeId.Value.MakeElementId()) is TextNoteType))
                        throw new McpException(-32002, $"typeId {typeId.Value} is not a TextNoteType (got {AnnotationShared.Describe(doc, typeId.Value)}).",
                            new JObject { ["kind"] = "NotATextNoteType" });
                    typeElementId = typeId.Value.MakeElementId();
                }
                else
                {
                    // With no typeId the document default is used; a document without one is an
                    // error rather than a guess, and the message tells the caller to pass typeId.
                    typeElementId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    if (typeElementId == null || typeElementId == ElementId.InvalidElementId)
                        throw new McpException(-32003, "No default TextNoteType is set in this document; pass typeId (a TextNoteType id).",
                            new JObject { ["kind"] = "NoDefaultType" });
                }

                // This check runs before the write scope and transactions open, so a rejected view
                // leaves nothing to roll back.
                AnnotationShared.RequireLocked3D(view, "Text notes");

                TextNote note;
                var output = new JObject();
                // Declared outside the using so it is still in scope after the block, where
                // AttachWarnings reads it.
                McpWriteScope? scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    // The group lets a failure after the inner transaction has committed still
                    // undo everything: RollBack discards the whole group, while Assimilate folds
                    // it into one undo step.
                    using (var tg = new TransactionGroup(doc, "Add text note"))
                    {
                        tg.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Add text note"))
                            {
                                t.Start();
                                try
                                {
                                    var options = new TextNoteOptions(typeElementId);
                                    if (style.Horizontal.HasValue) options.HorizontalAlignment = style.Horizontal.Value;
                                    if (style.Vertical.HasValue) options.VerticalAlignment = style.Vertical.Value;
                                    note = TextNote.Create(doc, view.Id, point, text, options);
                                    // Text holding tabs or line breaks is set again after creation so it is kept exactly as given.
                                    if (text.IndexOfAny(new[] { '\t', '\n', '\r' }) >= 0) note.Text = text;
                                }
                                catch (Exception ex)
                                {
                                    // The McpException thrown here is caught by the group's
                                    // McpException handler, which rolls back and rethrows it
                                    // unchanged.
                                    throw new McpException(-32000, $"TextNote.Create failed in view '{view.Name}' ({view.ViewType}): {ex.Message}. " +
                                                                   "Text notes can only be placed in graphical views (plans, sections, drafting views, etc.).",
                                        new JObject { ["kind"] = "RevitApiFailed" });
                                }
                                // Box settings come before Regenerate and leaders after it; fields
                                // TextNoteBox adds to output are merged into the result at the
                                // end.
                                TextNoteBox.Apply(doc, note, args, output);
                                doc.Regenerate();
                                TextNoteStyle.ApplyLeaders(doc, note, style);
                                scope.Commit(t, "Add text note");
                            }
                            tg.Assimilate();
                        }
                        catch (McpException) { try { tg.RollBack(); } catch { } throw; }
                        catch (Exception ex)
                        {
                            // A failing RollBack is swallowed so the caller sees the original
                            // error, wrapped as RevitApiFailed.
                            try { tg.RollBack(); } catch { }
                            throw new McpException(-32000, "Adding text note failed (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                var result = new JObject
                {
                    ["textNoteId"] = note!.Id.GetIdValue(),
                    ["viewId"] = view.Id.GetIdValue(),
                    ["viewName"] = view.Name,
                    ["typeId"] = note.GetTypeId().GetIdValue(),
                    ["text"] = text,
                    ["location"] = TransformHelpers.Pt(note.Coord),
                };
                TextNoteStyle.Report(result, note);
                TextNoteBox.Report(doc, note, result);
                // Box output is copied last, so its properties overwrite any same-named ones the
                // reports wrote.
                foreach (var p in output.Properties()) result[p.Name] = p.Value;
                scope!.AttachWarnings(result);
                return result;
            });
        }

    }
}
