using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// The catalog: one entry per tool this add-in serves, built fresh on each call (Build strips the
        /// internal markers from the entries it is given).
        /// </summary>
        private static List<JObject> BuildList()
        {
            var list = new List<JObject>
            {
                // Session and documents
                Entry("get_running_revit_instances",
                    "The Revit process this server runs in: its processId (pass it as revitInstanceId when several Revits run), " +
                    "the active document and view, the open-modal-dialog name when a dialog is showing, and readOnly (with a note) " +
                    "when the server is in read-only mode. Call it first.",
                    true, false, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("list_documents",
                    "The open Revit documents as { documents: [{title, path, isFamily, isActive, isWorkshared, isModified}] }. " +
                    "A title or path is what the other tools' `document` argument takes.",
                    true, false, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("list_levels",
                    "Every Level, ordered by elevation and then by name, with its id, name, elevation, the elevation as the document " +
                    "formats it, and whether it is a building story. Read-only. A linkInstanceId lists the levels of that linked " +
                    "document instead; those ids are valid only for reading the link.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["linkInstanceId"] = Int("A Revit link instance: list that linked document's levels instead."),
                        ["document"] = Str(DocDesc),
                    })),

                // MEP runs

                // MEP systems, types and settings

                // Pipe sizing

                // Views, sheets, schedules and annotation

                // Elements, parameters, families and model geometry

                // Energy model and loads

                // Dialogs and the ribbon
                Entry("capture_dialog",
                    "An image of one of AeroAquaBIM's own dialogs, captured for real: the dialog is opened in Revit on the project, " +
                    "prepared, captured and closed, and whatever it changed in the model is rolled back. `dialog` names it " +
                    "(dialog_layout op list lists them). Before the capture it can be sized (window), its divided grids set " +
                    "(grids), sections expanded (expand) or one isolated (isolateSection), texts scrolled to the top of their " +
                    "area (scrollTo), and elements handed to it (elementIds) or chosen in it (select); a request it cannot " +
                    "carry out is a warning, or with strictMatch a failure. presetPath applies a saved layout for this capture " +
                    "only; the user's own layout is put back afterward. Returns {dialog, windowType, window{width,height}, " +
                    "layout, grids, visibleLabels, scrolledTo?, isolatedSection?, expanded?, displayScale?, otherWindowsOpened?, " +
                    "warnings?} and the PNG as imageBase64 (mimeType image/png), also written to outputPath when given. " +
                    "dryRun:true opens and measures the dialog without making an image.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["document"] = Str(DocDesc),
                        ["dialog"] = Str("The dialog's key, from dialog_layout op list."),
                        ["elementIds"] = Arr("integer", "Elements the dialog opens on. Ids of a kind it does not take are ignored with a warning (strictMatch refuses them)."),
                        ["select"] = Arr("integer", "Elements to choose in the open dialog; only dialogs that take a selection (dialog_layout op list says which)."),
                        ["presetPath"] = Str("Full path of a layout preset (dialog_layout op save) to capture the dialog with; the user's own layout is put back afterward."),
                        ["window"] = WithDesc(Schema(new JObject
                        {
                            ["width"] = Int("Width in pixels, 200..4000."),
                            ["height"] = Int("Height in pixels, 150..4000."),
                        }), "The size of the captured picture, in pixels."),
                        ["grids"] = new JObject
                        {
                            ["type"] = "object",
                            ["description"] = "Per named grid of the dialog, its column widths and row heights for the capture: " +
                                "{\"<grid name>\": {columns?: [\"Auto\", \"250\", \"*\", \"2*\"], rows?: [...]}}. The result's grids lists the grids with dividers.",
                            ["additionalProperties"] = Schema(new JObject
                            {
                                ["columns"] = Arr("string", "Column widths: Auto, a number of pixels, * or n*."),
                                ["rows"] = Arr("string", "Row heights: Auto, a number of pixels, * or n*."),
                            }),
                        },
                        ["expand"] = Arr("string", "Texts of expanders or tree nodes to open before the capture."),
                        ["scrollTo"] = new JObject
                        {
                            ["type"] = new JArray("string", "object", "array"),
                            ["description"] = "Texts to scroll to the top of their scrolling area: a text, {in?, to} (in names the scrolling area), or an array of them.",
                        },
                        ["isolateSection"] = Str("A section header of a list of section rows (Project Options): only that section's rows keep their text."),
                        ["strictMatch"] = Bool("Default false. True: a request that cannot be carried out exactly (an ignored elementId, a text matched only in part) fails the capture instead of warning."),
                        ["frameBorder"] = Bool("Default true: draw the window's one-pixel frame."),
                        ["cornerMask"] = Int("Radius of the rounded corners made transparent, 0..30 pixels at 100% display scaling. Default 5."),
                        ["dryRun"] = Bool("Default false. True: open, prepare and measure the dialog, and make no image."),
                        ["outputPath"] = Str("Full path of a .png to write the image to as well. Not with dryRun."),
                    }, "dialog")),
                OpEntry("dialog_layout",
                    "The saved layouts of AeroAquaBIM's dialogs (window size and divider positions, as the product keeps them " +
                    "for the user) as preset files: list the dialogs, save a dialog's layout to a file, apply a file as the " +
                    "dialog's own layout. capture_dialog takes a preset itself (presetPath) and needs no apply.",
                    false, false, new JObject(),
                    Op("list", "Every dialog capture_dialog can open: {product, count, dialogs:[{dialog, title, windowType, " +
                        "elementIds, select, currentLayout}]}.", Schema(new JObject())),
                    Op("save", "Writes the dialog's current saved layout to presetPath as a JSON preset. A dialog never opened " +
                        "and closed has none (NoSavedLayout).", Schema(new JObject
                        {
                            ["dialog"] = Str("The dialog's key, from op list."),
                            ["presetPath"] = Str("Full path of the preset file to write."),
                        }, "dialog", "presetPath")),
                    Op("apply", "Makes the preset the dialog's own layout: it opens that way from now on, until the user " +
                        "resizes it. The preset must come from a dialog with the same window.", Schema(new JObject
                        {
                            ["dialog"] = Str("The dialog's key, from op list."),
                            ["presetPath"] = Str("Full path of a preset saved with op save."),
                        }, "dialog", "presetPath"))),
                Entry("capture_ribbon",
                    "An image of Revit's ribbon reduced to one tab (AeroAquaBIM's by default): the other products' tabs are " +
                    "removed, other tab headers and the buttons right of the tab row blanked. With command or keep only those " +
                    "items show; openDropdown opens a dropdown into the image; half keeps the part left or right of the kept " +
                    "tabs' headers. inspect reports an item's controls in the result. Every change to the ribbon is undone " +
                    "afterward. Returns {tab, hidden, tabs, crop, items, inspect?, dropdownOpenedBy?, notFoundOnScreen?, " +
                    "warnings?} and image{width,height} with imageBase64 (mimeType image/png), also written to outputPath. " +
                    "dryRun:true resolves and measures without an image.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["tab"] = Str("The tab, by title or id. Default: the AeroAquaBIM tab holding command, else the first AeroAquaBIM tab."),
                        ["command"] = Str("An item to keep: its id, or its text optionally after what holds it ('Panel > Dropdown > Item')."),
                        ["keep"] = Arr("string", "More items to keep, named as command is."),
                        ["openDropdown"] = Str("A dropdown to show open with all its entries, named as command is."),
                        ["keepTabs"] = Arr("string", "Tab titles or ids whose headers stay shown. Default: the AeroAquaBIM tabs."),
                        ["hideFileText"] = Bool("Default true: blank the application button's 'File' text."),
                        ["half"] = StrEnum("The part of the tab to keep.", new[] { "whole", "left", "right" }, "whole"),
                        ["inspect"] = Str("An item, named as command is, whose controls to report (inspect in the result)."),
                        ["dryRun"] = Bool("Default false. True: resolve and measure, and make no image."),
                        ["outputPath"] = Str("Full path of a .png to write the image to as well. Not with dryRun."),
                    })),
                OpEntry("edit_label",
                    "A family label's rows through Revit's own Edit Label dialog: which parameter each row prints, in what " +
                    "order, with what prefix, sample value, suffix and line break. The family (an annotation family open in " +
                    "Revit) is made the active document, the label selected and the dialog opened and driven on the user's " +
                    "screen; a change is verified by reading the grid back and by the label's text after OK, and is one undo " +
                    "entry. One of the dangerous tools: it is off unless the user allows them.",
                    false, false, gate: ToolGate.Dangerous, new JObject
                    {
                        ["familyDocument"] = Str(FamilyDocDesc),
                        ["labelId"] = Int("The label. Optional when the family has only one."),
                    },
                    Op("read", "The label's rows as the dialog shows them: {familyDocument, labelId, method, rows:[{parameter, " +
                        "parameterId, prefix, sampleValue, suffix, breakAfter}], wrapBetweenParametersOnly, renderedText}. The " +
                        "dialog is cancelled.", Schema(new JObject
                        {
                            ["familyDocument"] = Str(FamilyDocDesc),
                            ["labelId"] = Int("The label. Optional when the family has only one."),
                        })),
                    Op("set", "Makes the label's rows exactly `rows`, in order, and presses OK. Returns before and after " +
                        "{rows, wrapBetweenParametersOnly, renderedText}, sharedParametersAdded?, verified and warnings?. " +
                        "A failed step cancels the dialog and leaves the label unchanged.", Schema(new JObject
                        {
                            ["familyDocument"] = Str(FamilyDocDesc),
                            ["labelId"] = Int("The label. Optional when the family has only one."),
                            ["rows"] = ArrObj(Schema(new JObject
                            {
                                ["parameter"] = new JObject
                                {
                                    ["type"] = new JArray("string", "integer"),
                                    ["description"] = "A parameter name, an ElementId (a shared parameter's, or a negative built-in one), a shared parameter's GUID, or a BuiltInParameter name.",
                                },
                                ["prefix"] = Str("Text before the value; one line."),
                                ["sampleValue"] = Str("The sample value the family editor shows; one line."),
                                ["suffix"] = Str("Text after the value; one line."),
                                ["breakAfter"] = Bool("A line break after this row; not on the last row."),
                            }, "parameter"), "The label's parameters in order. Properties left out keep what the row has."),
                            ["wrapBetweenParametersOnly"] = Bool("Set the dialog's 'Wrap between parameters only' box."),
                            ["sharedParameterFile"] = Str("A shared-parameter file to use for this call only, for rows naming shared parameters the family lacks (added through the dialog)."),
                        }, "rows"), timeoutSeconds: 120)),
            };
            return list;
        }

        // Output schema pieces of the pipe-sizing results.
        private static JObject OutIds(string d = "") => OutInts(d);

        private static JObject OutSize(string d = "") => OutVal(d);

        private static JObject OutFixtures(string d = "") => OutArr(Out(new JObject
        {
            ["family"] = OutNullable(OutStr()),
            ["type"] = OutNullable(OutStr()),
            ["count"] = OutInt(),
            ["elementIds"] = OutInts("The first 20."),
        }), d);

        private static JObject OutKeptSizes() => OutArr(Out(new JObject
        {
            ["pipeId"] = OutInt(),
            ["size"] = OutVal(),
        }), "");

        // A breaker setting: a number or a keyword (the electrical product's breaker-curve schema).
        private static JObject bng(string description) => NumOrStr(description);
    }
}
