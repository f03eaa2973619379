/*
 * Finds or creates one TextNoteType and sets only the properties the arguments name. ExecuteAsync
 * resolves the type on the Revit thread by id or by case-insensitive name; a name that matches
 * nothing leads to a duplicate of a seed type. Before the write it parses values, checks ranges
 * and resolves the arrowhead through ResolveArrowhead. Inside one write it duplicates or renames
 * the type, applies each given setting through the local Do helper, can make the type the default,
 * regenerates and captures an "after" row. The result reports whether the type was created, plus
 * the before row (edits only) and the after row.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Changes one text type's format, or creates a text type of a given name: font, size, bolding,
    /// italic, underline, width factor, color, line weight, background, border, leader offset, tab
    /// size and leader arrowhead. All settings are set on the TextNoteType.
    /// </summary>
    internal static class EditTextTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Null args become an empty object, so later lookups and args["..."] tests need no
            // null checks.
            args ??= new JObject();
            long? id = args.Value<long?>("textTypeId");
            // Trimmed, so " Notes " finds or makes "Notes".
            string name = args.Value<string>("name")?.Trim();
            if (!id.HasValue && string.IsNullOrEmpty(name))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass textTypeId (change it) or name (change the type of that name, or make it).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>().ToList();

                TextNoteType t;
                // When textTypeId is given, name is ignored; a name that matches no type leaves t
                // null, which leads to creation below.
                if (!id.HasValue)
                {
                    // By name: the type with that name, or a new one with that name.
                    t = types.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // An id of a non-text element or of no element gives null here and fails with
                    // a description of what the id is.
                    t = doc.GetElement(DmExtensions.MakeElementId(id.Value)) as TextNoteType;
                    if (t == null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"textTypeId {id.Value} is not a text type (got {AnnotationShared.Describe(doc, id.Value)}).",
                            new JObject { ["kind"] = "NotATextNoteType" });
                }

                // Only the name path can reach creation, since a bad id has already thrown.
                bool create = t == null;
                TextNoteType source = null;
                if (create)
                {
                    // Copy the given type, else the default text type, else the first one.
                    long? from = args.Value<long?>("duplicateFromTextTypeId");
                    ElementId seed = from != null ? DmExtensions.MakeElementId(from.Value)
                                                  : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    // A duplicateFromTextTypeId that is not a text type falls through to the first
                    // collected type, and the error is raised only when the project has no text
                    // types at all.
                    source = doc.GetElement(seed) as TextNoteType
                             ?? types.FirstOrDefault()
                             ?? throw new McpException(-32003, "There is no text type to copy.",
                                    new JObject { ["kind"] = "NoTextType" });
                }

                // When creating, newName replaces name as the new type's name; when editing, it
                // renames the type.
                string newName = args.Value<string>("newName")?.Trim();
                // The clash test skips the type being edited, so its own name in another case
                // passes; when creating, t is null, so every existing type is checked.
                if (!string.IsNullOrEmpty(newName)
                    && types.Any(x => x.Id != t?.Id && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpErrorCodes.InvalidParams, $"A text type named '{newName}' already exists.",
                        new JObject { ["kind"] = "NameInUse" });

                // Validated before the write.
                Color color = args["color"] != null
                    ? ProjectSettingsShared.ParseColor(args.Value<string>("color"), "color") : null;
                int? pen = args["lineWeight"] != null
                    ? ProjectSettingsShared.CheckLineWeight(args.Value<int>("lineWeight"), "lineWeight") : null;
                // Each of these is null when its argument is absent, and that null later skips the
                // matching setter.
                double? size    = ProjectSettingsShared.InchesOrMm(args, "size");
                double? offset  = ProjectSettingsShared.InchesOrMm(args, "leaderBorderOffset");
                double? tab     = ProjectSettingsShared.InchesOrMm(args, "tabSize");
                // A null size compares false here, so only a given size of zero or less is
                // rejected.
                if (size <= 0) throw new McpException(McpErrorCodes.InvalidParams, "size must be greater than 0.");
                double? width = args.Value<double?>("widthFactor");
                // The accepted range is above 0 up to and including 100, so 0.8 passes and 150
                // throws.
                if (width != null && (width <= 0 || width > 100))
                    throw new McpException(McpErrorCodes.InvalidParams, "widthFactor must be greater than 0 (1 = normal width).");
                // Lowercased so "Transparent" matches; any other word throws.
                string background = args.Value<string>("background")?.Trim().ToLowerInvariant();
                if (background != null && background != "opaque" && background != "transparent")
                    throw new McpException(McpErrorCodes.InvalidParams, "background: opaque or transparent.");

                // Stays null when leaderArrowhead is absent, but "none" yields InvalidElementId,
                // which is not null and so is still written.
                ElementId arrow = null;
                if (args["leaderArrowhead"] != null)
                    arrow = ResolveArrowhead(doc, args.Value<string>("leaderArrowhead"));

                ElementId defId = ElementId.InvalidElementId;
                // If the default lookup throws, InvalidElementId is passed on as the default id so
                // the row can still be built.
                try { defId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }

                // A type being created has no before row.
                JObject before = create ? null : ProjectSettingsShared.TextTypeRow(doc, t, defId);

                // The parameter an argument sets and the setter for it.
                void Do(BuiltInParameter b, Action<Parameter> act, string arg)
                {
                    // t is captured, so during a create this reads the duplicate assigned inside
                    // the write, not the null it held before.
                    Parameter p = t.get_Parameter(b);
                    // A missing or read-only parameter throws from inside the write and stops the
                    // settings that follow it.
                    if (p == null || p.IsReadOnly)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{arg}: this text type has no settable {b} parameter.",
                            new JObject { ["kind"] = "NotSettable" });
                    act(p);
                }
                void SetFont(Parameter p) => p.Set(args.Value<string>("font"));
                void SetSize(Parameter p)
                {
                    // size.Value cannot be null here, since SetSize runs only when size.HasValue.
                    p.Set(size.Value);
                }
                // Yes/no properties are stored as the integers 1 and 0.
                void SetBold(Parameter p)   => p.Set(args.Value<bool>("bold")   ? 1 : 0);
                void SetItalic(Parameter p) => p.Set(args.Value<bool>("italic") ? 1 : 0);
                void SetUnd(Parameter p)    => p.Set(args.Value<bool>("underline") ? 1 : 0);
                void SetW(Parameter p)      => p.Set(width.Value);
                void SetColor(Parameter p)  => p.Set(ProjectSettingsShared.ColorToInt(color));
                void SetPen(Parameter p)    => p.Set(pen.Value);
                // Transparent stores 1 and opaque stores 0.
                void SetBg(Parameter p)     => p.Set(background == "transparent" ? 1 : 0);
                void SetBorder(Parameter p) => p.Set(args.Value<bool>("showBorder") ? 1 : 0);
                void SetOff(Parameter p)    => p.Set(offset.Value);
                void SetTab(Parameter p)    => p.Set(tab.Value);
                // For "none" this writes InvalidElementId, so the leader draws no arrowhead.
                void SetArrow(Parameter p)  => p.Set(arrow);

                // Filled inside the write delegate and read after it returns, because the
                // delegate's return value is a separate object.
                JObject after = null;
                JObject result = McpWriteScope.Write(uiapp, doc, create ? "Create text type" : "Edit text type", () =>
                {
                    // The duplicate takes newName if given, else name; for example, name "Notes"
                    // with no newName creates "Notes".
                    if (create)
                        t = (TextNoteType)source.Duplicate(string.IsNullOrEmpty(newName) ? name : newName);
                    else if (!string.IsNullOrEmpty(newName) && newName != t.Name)
                        t.Name = newName;

                    if (args["font"] != null)
                        Do(BuiltInParameter.TEXT_FONT, SetFont, "font");
                    if (size.HasValue)
                        Do(BuiltInParameter.TEXT_SIZE, SetSize, "size");
                    if (args["bold"] != null)
                        Do(BuiltInParameter.TEXT_STYLE_BOLD, SetBold, "bold");
                    if (args["italic"] != null)
                        Do(BuiltInParameter.TEXT_STYLE_ITALIC, SetItalic, "italic");
                    if (args["underline"] != null)
                        Do(BuiltInParameter.TEXT_STYLE_UNDERLINE, SetUnd, "underline");
                    if (width.HasValue)
                        Do(BuiltInParameter.TEXT_WIDTH_SCALE, SetW, "widthFactor");
                    if (color != null)
                        Do(BuiltInParameter.LINE_COLOR, SetColor, "color");
                    if (pen.HasValue)
                        Do(BuiltInParameter.LINE_PEN, SetPen, "lineWeight");
                    if (background != null)
                        Do(BuiltInParameter.TEXT_BACKGROUND, SetBg, "background");
                    if (args["showBorder"] != null)
                        Do(BuiltInParameter.TEXT_BOX_VISIBILITY, SetBorder, "showBorder");

                    if (offset.HasValue) Do(BuiltInParameter.LEADER_OFFSET_SHEET, SetOff, "leaderBorderOffset");
                    if (tab.HasValue)    Do(BuiltInParameter.TEXT_TAB_SIZE, SetTab, "tabSize");
                    if (arrow != null)   Do(BuiltInParameter.LEADER_ARROWHEAD, SetArrow, "leaderArrowhead");

                    // Only true changes the default; false or absent leaves it as it is.
                    if (args.Value<bool?>("makeDefault") == true)
                        doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, t.Id);

                    // Regenerated so the after row reads the new values.
                    doc.Regenerate();
                    ElementId d = defId;
                    // Read again because makeDefault may have changed the default; if the read
                    // throws, the earlier id is kept.
                    try { d = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }
                    after = ProjectSettingsShared.TextTypeRow(doc, t, d);
                    return new JObject();
                });

                // These fields are added to the object McpWriteScope.Write returned.
                result["created"] = create;
                if (before != null) result["before"] = before;
                result["after"] = after;
                if (args["font"] != null)
                    result["fontNote"] = "Revit stores any font name it is given; a font not installed on a "
                                       + "machine is drawn in a substitute there.";
                return result;
            });
        }

        /// <summary>
        /// The arrowhead a leader draws with. A number is the type's id; a name matches the arrowheads
        /// exactly, ignoring case, and a name shared by several types needs the id; "none" clears it.
        /// Resolved before the write.
        /// </summary>
        private static ElementId ResolveArrowhead(Document doc, string s)
        {
            // Null becomes empty text, and surrounding spaces are dropped before matching.
            s = (s ?? "").Trim();
            // "none" in any case clears the arrowhead without looking at the document's types.
            if (string.Equals(s, "none", StringComparison.OrdinalIgnoreCase))
                return ElementId.InvalidElementId;

            // The element types carrying LEADER_TERMINATING_END.
            var heads = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(x => { try { return x.get_Parameter(BuiltInParameter.LEADER_TERMINATING_END) != null; }
                            catch { return false; } }).ToList();

            long n;
            // Numeric text is tried first as an id among the arrowhead types. A number that is not
            // such an id falls through to name matching, so a type named "3" can still match.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                ElementType a = heads.FirstOrDefault(x => x.Id.GetIdValue() == n);
                if (a != null) return a.Id;
            }

            var named = heads.Where(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one name match wins, and zero or several matches fall through to the error.
            if (named.Count == 1) return named[0].Id;

            // Lists every arrowhead name in sorted order and adds ids to names that several types
            // share; for example, two types named "Dot" become "Dot (ids 101, 102)".
            string all = string.Join(", ",
                heads.GroupBy(x => x.Name).OrderBy(g => g.Key)
                     .Select(g => g.Count() == 1 ? g.Key
                                                 : g.Key + " (ids " + string.Join(", ", g.Select(x => x.Id.GetIdValue())) + ")"));
            // The kind is AmbiguousArrowhead when several types share the name, else
            // ArrowheadNotFound.
            throw new McpException(McpErrorCodes.InvalidParams,
                named.Count > 1
                    ? $"leaderArrowhead: {named.Count} arrowhead types are named '{s}'; pass one's id ({string.Join(", ", named.Select(x => x.Id.GetIdValue()))})."
                    : $"leaderArrowhead: no arrowhead type '{s}'. Arrowheads: {all}, or 'none'.",
                new JObject { ["kind"] = named.Count > 1 ? "AmbiguousArrowhead" : "ArrowheadNotFound" });
        }
    }
}
