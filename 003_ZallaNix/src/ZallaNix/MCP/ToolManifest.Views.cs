/*
 * Builds the JSON input schemas for the view, sheet, text, tag, reference plane, filled region,
 * image and keynote legend tools. Each method returns one tool's schema as a JObject, assembled
 * from shared builders (Schema, WithDesc, PointSchema, Str, Int, Arr, ArrObj, StrEnum, NumOrStr,
 * Num, Bool). The private helpers at the top (MinMaxSchema, IdOrNull, OrientationArg) and the
 * ViewBoxDesc text are reused by several schemas, so one change reaches every tool that uses them.
 * Everything here only describes arguments; the descriptions state the limits, defaults and
 * exclusive pairs the caller is told to keep.
 */
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    // Input schemas of the views, sheets, schedules and annotation tools, read off the arguments their handlers read.
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Shared tail for the box descriptions of crop regions, section boxes and callout regions,
        /// which callers append directly after their own text. The sheet layout regions in
        /// PlaceOnSheetSchema and PlaceImagesSchema leave it out, because those boxes are on the
        /// sheet rather than in the model.
        /// </summary>
        private const string ViewBoxDesc = "{min:{x,y,z}, max:{x,y,z}} in model coordinates, in the document's length unit (ft or m).";

        /// <summary>
        /// Wraps two point schemas as min and max, passes both names to Schema as its trailing
        /// names, then attaches the caller's description to the whole object. Every box argument in
        /// this class goes through here, so the min/max shape is defined in one place.
        /// </summary>
        private static JObject MinMaxSchema(string description) => WithDesc(Schema(new JObject
        {
            ["min"] = WithDesc(PointSchema(), "One corner."),
            ["max"] = WithDesc(PointSchema(), "The opposite corner."),
        }, "min", "max"), description);

        /// <summary>
        /// Uses a JSON Schema type union of integer and null, so an explicit null passes
        /// validation. That is how a caller can send the "null or 0 removes it" value that the
        /// viewTemplateId, scopeBoxId and underlayBaseLevelId descriptions offer.
        /// </summary>
        private static JObject IdOrNull(string description) =>
            new JObject { ["type"] = new JArray("integer", "null"), ["description"] = description };

        /// <summary>
        /// Declares a string-or-object union with no nested properties, so the forward, up and eye
        /// keys of the object form are listed only in the description. Both EditViewSchema and
        /// CreateViewSchema call this, so the named directions cannot drift apart between the two
        /// tools.
        /// </summary>
        private static JObject OrientationArg() => new JObject
        {
            ["type"] = new JArray("string", "object"),
            ["description"] = "A named direction the camera looks (NE, NW, SE, SW, top, bottom, north, south, east, west) or {forward:{x,y,z}, up?:{x,y,z}, eye?:{x,y,z}}.",
        };

        /// <summary>
        /// Only viewIds is passed as a trailing name; every other property is an optional setting.
        /// The descriptions tell the caller the rules: name only with one view, cropRegion and
        /// cropToElementIds are exclusive, margin serves both element-box options, and
        /// viewTemplateId is applied before the rest. Scale is a denominator: 1/8" = 1'-0" means 12
        /// in of model per 1/8 in of paper, 12 / 0.125 = 96.
        /// </summary>
        private static JObject EditViewSchema() => Schema(new JObject
        {
            ["viewIds"] = Arr("integer", "The views (or view templates) to change, at most 200."),
            ["name"] = Str("New name (one view only)."),
            ["scale"] = Int("View scale denominator, e.g. 96 for 1/8\" = 1'-0\". Viewport titles on sheets are refitted unless fitViewportTitles is false."),
            ["detailLevel"] = StrEnum("Detail level.", new[] { "coarse", "medium", "fine" }),
            ["displayStyle"] = StrEnum("Visual style.", new[] { "wireframe", "hiddenLine", "shaded", "consistentColors", "realistic", "shadedWithEdges", "realisticWithEdges", "rendering" }),
            ["discipline"] = StrEnum("View discipline.", new[] { "architectural", "structural", "mechanical", "electrical", "plumbing", "coordination" }),
            ["phaseId"] = Int("The phase the view shows."),
            ["phaseFilterId"] = Int("The view's phase filter."),
            ["viewTemplateId"] = IdOrNull("The view template to assign; null or 0 removes it. Applied first, so the other settings land after it."),
            ["applyTemplateId"] = Int("A view template whose settings are copied onto the view once (no lasting link)."),
            ["cropBoxActive"] = Bool("Crop the view."),
            ["cropBoxVisible"] = Bool("Show the crop region."),
            ["annotationCropActive"] = Bool("Crop annotations too."),
            ["cropRegion"] = MinMaxSchema("The crop region as a world box " + ViewBoxDesc + " Not with cropToElementIds."),
            ["cropToElementIds"] = Arr("integer", "Crop to the box around these elements plus margin. Not with cropRegion."),
            ["margin"] = NumOrStr("Margin around cropToElementIds / sectionBoxToElementIds, in the document's length unit (default 2 ft)."),
            ["scopeBoxId"] = IdOrNull("Scope box; null or 0 removes it."),
            ["viewRange"] = WithDesc(Schema(new JObject
            {
                ["topLevelId"] = Int("Level of the top clip plane."),
                ["topOffset"] = NumOrStr("Offset of the top clip plane."),
                ["cutPlaneOffset"] = NumOrStr("Offset of the cut plane."),
                ["bottomLevelId"] = Int("Level of the bottom clip plane."),
                ["bottomOffset"] = NumOrStr("Offset of the bottom clip plane."),
                ["viewDepthLevelId"] = Int("Level of the view depth plane."),
                ["viewDepthOffset"] = NumOrStr("Offset of the view depth plane."),
            }), "Plan views: the view range; offsets in the document's length unit."),
            ["sectionBox"] = MinMaxSchema("3D views: the section box " + ViewBoxDesc),
            ["sectionBoxToElementIds"] = Arr("integer", "3D views: a section box around these elements plus margin."),
            ["sectionBoxActive"] = Bool("3D views: switch the section box on or off."),
            ["hideNewlyShown"] = Bool("When a section-box change brings in elements a view hides one by one (an isolate), hide them too. Default false: they are reported."),
            ["underlayBaseLevelId"] = IdOrNull("Plan views: the underlay's base level; null or 0 for none."),
            ["orientation"] = OrientationArg(),
            ["locked"] = Bool("3D views: lock (Save Orientation and Lock View) or unlock the orientation."),
            ["fitViewportTitles"] = Bool("Refit the titles of the view's viewports after a scale change (default true)."),
        }, "viewIds");

        /// <summary>
        /// Mode defaults to duplicate through StrEnum's fourth argument. Names pair with viewIds by
        /// position, so the first name goes to the first view listed.
        /// </summary>
        private static JObject DuplicateViewSchema() => Schema(new JObject
        {
            ["viewIds"] = Arr("integer", "The views to duplicate, at most 100."),
            ["mode"] = StrEnum("How to duplicate.", new[] { "duplicate", "withDetailing", "asDependent" }, "duplicate"),
            ["names"] = Arr("string", "Optional: a name per view, in the order of viewIds."),
        }, "viewIds");

        /// <summary>
        /// Kind is the only trailing name, and the other fields are grouped by the kind they serve,
        /// named in each description's prefix (Plans, Section, Elevation, Callout, 3D). levelIds
        /// and levelId are alternatives, as are viewFamilyTypeId and viewFamilyTypeName. With
        /// several levels, the {level} token keeps the generated plan names distinct.
        /// </summary>
        private static JObject CreateViewSchema() => Schema(new JObject
        {
            ["kind"] = StrEnum("What to make.", new[] { "floorPlan", "ceilingPlan", "structuralPlan", "section", "elevation", "callout", "threeD" }),
            ["name"] = Str("The new view's name; for plans of several levels a {level} token is the level's name."),
            ["viewFamilyTypeId"] = Int("The view family type; default the first of the kind."),
            ["viewFamilyTypeName"] = Str("The view family type by name (instead of viewFamilyTypeId)."),
            ["viewTemplateId"] = Int("A view template to assign."),
            ["scale"] = Int("View scale denominator, e.g. 96."),
            ["activate"] = Bool("Open the first new view in Revit."),
            ["levelIds"] = Arr("integer", "Plans: one plan per level (list_levels)."),
            ["levelId"] = Int("Plans: one level (instead of levelIds)."),
            ["from"] = WithDesc(PointSchema(), "Section: start of the section line."),
            ["to"] = WithDesc(PointSchema(), "Section: end of the section line."),
            ["bottom"] = NumOrStr("Section: bottom of the view (default below the lowest level)."),
            ["top"] = NumOrStr("Section: top of the view (default above the highest level)."),
            ["depth"] = NumOrStr("Section: how far it sees beyond the cut (default 10 ft)."),
            ["look"] = StrEnum("Elevation: the way it looks; section: which side of the line it looks to.", new[] { "north", "south", "east", "west" }),
            ["point"] = WithDesc(PointSchema(), "Elevation: where the elevation marker sits."),
            ["planViewId"] = Int("Elevation: the plan the marker sits in (default the active plan, else the first floor plan)."),
            ["parentViewId"] = Int("Callout: the plan or section it details."),
            ["region"] = MinMaxSchema("Callout: the corners it details " + ViewBoxDesc),
            ["sectionBox"] = MinMaxSchema("3D: a section box " + ViewBoxDesc),
            ["orientation"] = OrientationArg(),
        }, "kind");

        /// <summary>
        /// Both viewId and name are trailing names here. Assign is documented as false by default,
        /// so the source view keeps its current template unless the caller asks.
        /// </summary>
        private static JObject CreateViewTemplateSchema() => Schema(new JObject
        {
            ["viewId"] = Int("The view whose settings the template takes."),
            ["name"] = Str("The template's name."),
            ["assign"] = Bool("Assign the new template to the view (default false)."),
        }, "viewId", "name");

        /// <summary>
        /// Each item needs only viewId. An item without center is placed first-fit inside region,
        /// which defaults to the title block less 1", with gap (0.5" by default) between items. The
        /// items description says the list is checked as a whole, so one bad item means nothing is
        /// placed.
        /// </summary>
        private static JObject PlaceOnSheetSchema() => Schema(new JObject
        {
            ["sheetId"] = Int("The sheet."),
            ["items"] = ArrObj(Schema(new JObject
            {
                ["viewId"] = Int("A view, schedule or panel schedule."),
                ["center"] = WithDesc(PointSchema(), "Where its center goes on the sheet; omit to lay it out first-fit."),
                ["viewportTypeId"] = Int("Viewport type (views only)."),
                ["detailNumber"] = Str("Detail number (views only)."),
                ["rotation"] = StrEnum("Rotation on the sheet.", new[] { "none", "clockwise", "counterclockwise" }),
            }, "viewId"), "What to place, at most 50; checked together, nothing is placed if one fails."),
            ["region"] = MinMaxSchema("The layout region on the sheet for items without a center; default the title block less 1\"."),
            ["gap"] = NumOrStr("Gap between auto-placed items (default 0.5\")."),
        }, "sheetId", "items");

        /// <summary>
        /// Each edit is keyed by placementId, up to 200 edits. center and moveBy are exclusive ways
        /// to move. clearSavedPosition is documented as running first, so a move is not blocked by
        /// a saved position. Fields marked "viewports only" do not apply to schedules on sheets.
        /// </summary>
        private static JObject EditViewportsSchema() => Schema(new JObject
        {
            ["edits"] = ArrObj(Schema(new JObject
            {
                ["placementId"] = Int("The viewport or schedule on a sheet."),
                ["center"] = WithDesc(PointSchema(), "New center on the sheet. Not with moveBy."),
                ["moveBy"] = WithDesc(PointSchema(), "Move by {x, y} on the sheet. Not with center."),
                ["viewportTypeId"] = Int("Viewport type (viewports only)."),
                ["detailNumber"] = Str("Detail number (viewports only)."),
                ["rotation"] = StrEnum("Rotation on the sheet.", new[] { "none", "clockwise", "counterclockwise" }),
                ["sheetId"] = Int("Move it to this sheet."),
                ["labelOffset"] = WithDesc(PointSchema(), "The title's offset from the viewport's lower-left corner (viewports only)."),
                ["labelLineLength"] = NumOrStr("The title line's length (viewports only)."),
                ["clearSavedPosition"] = Bool("Clear the viewport's Saved Position first, so a move takes."),
                ["remove"] = Bool("Take it off its sheet."),
            }, "placementId"), "One edit per placement, at most 200."),
        }, "edits");

        /// <summary>
        /// Text and point are the trailing names; viewId and typeId fall back to the active view
        /// and the default text type. WithTextNoteStyle is called with false here but true in
        /// TextNoteEditSchema, so the style fields it adds differ between adding and editing.
        /// </summary>
        private static JObject TextNoteAddSchema() => Schema(WithTextNoteStyle(new JObject
        {
            ["text"] = Str("The note's text; line breaks and tabs are kept."),
            ["point"] = WithDesc(PointSchema(), "Where the note goes, in the view (model coordinates; sheet coordinates on a sheet)."),
            ["viewId"] = Int("The view; default the active view."),
            ["typeId"] = Int("A TextNoteType; default the document's default text type."),
            ["familyDocument"] = Str("An open family document to draw in, instead of the project."),
        }, false), "text", "point");

        /// <summary>
        /// Each edit gets its own Schema with textNoteId as the trailing name. familyDocument sits
        /// on the outer object, not on each edit, so one call targets one document for every note
        /// it edits.
        /// </summary>
        private static JObject TextNoteEditSchema()
        {
            // Text and find are exclusive. An empty replace deletes the found text, and find
            // matches case; typeId must be a label type when the note is a label.
            var edit = WithTextNoteStyle(new JObject
            {
                ["textNoteId"] = Int("The text note (or label)."),
                ["text"] = Str("Replace the whole text. Not with find."),
                ["find"] = Str("Text to replace inside the note (matching case)."),
                ["replace"] = Str("What replaces find (\"\" deletes it)."),
                ["typeId"] = Int("Another TextNoteType (a label takes a label type)."),
                ["location"] = WithDesc(PointSchema(), "Move it within its view."),
            }, true);
            // The edits description promises all or nothing, so one failing edit leaves every note
            // in the call unchanged.
            return Schema(new JObject
            {
                ["edits"] = ArrObj(Schema(edit, "textNoteId"), "One edit per note; all or nothing."),
                ["familyDocument"] = Str("An open family document the notes are in, instead of the project."),
            }, "edits");
        }

        /// <summary>
        /// maxResults limits only the listing, not the change: with 250 matches and the default
        /// 100, all 250 notes are edited but 100 are reported. matchCase defaults to true and
        /// wholeWord to false; dryRun reports without changing anything.
        /// </summary>
        private static JObject ReplaceTextSchema() => Schema(new JObject
        {
            ["find"] = Str("The text to find in text notes."),
            ["replace"] = Str("What replaces it (\"\" deletes it)."),
            ["matchCase"] = Bool("Match case (default true)."),
            ["wholeWord"] = Bool("Whole words only (default false)."),
            ["dryRun"] = Bool("Only show what would change (default false)."),
            ["viewIds"] = Arr("integer", "Only notes in these views; default every view."),
            ["maxResults"] = Int("Most notes listed (default 100); every match is still changed."),
        }, "find", "replace");

        /// <summary>
        /// No trailing names are passed, yet the descriptions make elementIds and categories
        /// exclusive, so one of the two selects the elements. A leader is drawn by default only
        /// when headOffset is given; addLeader overrides that. skipAlreadyTagged defaults to true,
        /// so running the tool again does not double-tag. maxResults, like in ReplaceTextSchema,
        /// caps only the listed rows.
        /// </summary>
        private static JObject TagElementsSchema() => Schema(new JObject
        {
            ["elementIds"] = Arr("integer", "Tag these elements. Not with categories."),
            ["categories"] = Arr("string", "Tag every element of these categories shown in the view (OST_PipeCurves, Pipes, ...). Not with elementIds."),
            ["viewId"] = Int("The view; default the active view."),
            ["tagTypeIds"] = Arr("integer", "Tag types to use, one per tagged category (list_family_symbols with a tag category); default each category's default tag."),
            ["headOffset"] = WithDesc(PointSchema(), "Move each tag head by {x, y} (across and up the view) from its element; adds a leader by default."),
            ["addLeader"] = Bool("Draw a leader (default: only with headOffset)."),
            ["orientation"] = StrEnum("Tag orientation.", new[] { "horizontal", "vertical", "alongElement" }, "horizontal"),
            ["includeUnderlay"] = Bool("With categories: also tag what the view shows only through its underlay (default false)."),
            ["skipAlreadyTagged"] = Bool("Skip elements already tagged in the view (default true)."),
            ["minLength"] = NumOrStr("Skip curve elements shorter than this."),
            ["maxResults"] = Int("Most tag rows listed (default 100); every tag is still placed."),
        });

        /// <summary>
        /// The inner plane schema has no trailing names, because a plane can be described in
        /// several ways: x or y (optionally bounded by rangeFrom/rangeTo), from with to, elevation,
        /// or heightAboveLevel with levelId. isReference is a free string whose accepted values are
        /// listed only in its description.
        /// </summary>
        private static JObject ReferencePlaneSchema() => Schema(new JObject
        {
            ["planes"] = ArrObj(Schema(new JObject
            {
                ["x"] = NumOrStr("A vertical plane at this x."),
                ["y"] = NumOrStr("A horizontal plane (in plan) at this y."),
                ["from"] = WithDesc(PointSchema(), "With to: the plane's two ends."),
                ["to"] = WithDesc(PointSchema(), "With from."),
                ["rangeFrom"] = NumOrStr("Where an x / y plane starts along its length."),
                ["rangeTo"] = NumOrStr("Where an x / y plane ends."),
                ["elevation"] = NumOrStr("Make it horizontal at this height."),
                ["heightAboveLevel"] = NumOrStr("With levelId: horizontal at this height above the level."),
                ["levelId"] = Int("With heightAboveLevel."),
                ["name"] = Str("The plane's name."),
                ["isReference"] = Str("Is Reference: Not a Reference, Weak Reference, Strong Reference, Left, Center (Left/Right), Right, Top, Bottom, ..."),
                ["definesOrigin"] = Bool("Defines Origin."),
            }), "The planes to make."),
            ["viewId"] = Int("The view they are drawn in; default the active view."),
            ["familyDocument"] = Str("An open family document to draw in, instead of the project."),
        }, "planes");

        /// <summary>
        /// A loop is described in one of three ways: points (closed automatically), center with
        /// radius, or segments. The segments items are bare objects, so their shape, start, end and
        /// arc fields are checked only by the description. Loops inside another loop become holes.
        /// </summary>
        private static JObject FilledRegionSchema() => Schema(new JObject
        {
            ["loops"] = ArrObj(Schema(new JObject
            {
                ["points"] = ArrObj(PointSchema(), "Polygon corners (closed for you)."),
                ["center"] = WithDesc(PointSchema(), "With radius: a circle."),
                ["radius"] = NumOrStr("With center."),
                ["segments"] = ArrObj(new JObject { ["type"] = "object" }, "Lines and arcs end to end: {shape: line|arc|circle, start, end, through?, center?, radius?}."),
            }), "Boundary loops; an inner loop is a hole."),
            ["masking"] = Bool("A masking region instead of a filled one."),
            ["fillType"] = Str("Filled region type by name or id; default the document's default."),
            ["lineStyle"] = Str("Line style of the boundary."),
            ["visibleParameter"] = Str("In a family: the yes/no parameter its visibility follows."),
            ["viewId"] = Int("The view; default the active view."),
            ["familyDocument"] = Str("An open family document to draw in, instead of the project."),
        }, "loops");

        /// <summary>
        /// Each image needs only path. An image without point is laid out in region, in columns per
        /// row with gap between, using the same 1" title-block inset and 0.5" gap defaults as
        /// PlaceOnSheetSchema. The 100-image limit counts each PDF page, so one entry with 30 pages
        /// uses 30 of it. Resolution is documented as 18 to 1200 dpi.
        /// </summary>
        private static JObject PlaceImagesSchema() => Schema(new JObject
        {
            ["images"] = ArrObj(Schema(new JObject
            {
                ["path"] = Str("The image or PDF file (absolute path)."),
                ["page"] = Int("PDF: the page (default 1)."),
                ["pages"] = Arr("integer", "PDF: several pages, one image each, laid out in rows."),
                ["point"] = WithDesc(PointSchema(), "Where it goes; omit to lay it out in the region."),
                ["anchor"] = StrEnum("Which point of the image `point` is.", new[] { "center", "topLeft", "topRight", "bottomLeft", "bottomRight" }, "center"),
                ["width"] = NumOrStr("Width in the document's length unit."),
                ["height"] = NumOrStr("Height in the document's length unit."),
            }, "path"), "The images, at most 100 counting every page."),
            ["viewId"] = Int("The sheet or view; default the active view."),
            ["resolution"] = Num("Dots per inch for a PDF page, 18..1200."),
            ["source"] = StrEnum("Keep a copy in the project (import) or link the file.", new[] { "import", "link" }, "import"),
            ["drawLayer"] = StrEnum("In front of or behind the model.", new[] { "foreground", "background" }),
            ["columns"] = Int("Images per row when laid out (default as many as fit)."),
            ["gap"] = NumOrStr("Gap between laid-out images (default 0.5\")."),
            ["region"] = MinMaxSchema("Where images without a point are laid out; default a sheet's title block less 1\"."),
        }, "images");

        /// <summary>
        /// Each edit is keyed by imageId, up to 200 edits. anchor (default center) says which point
        /// of the image stays fixed when it is moved with point or resized. point and moveBy are
        /// exclusive. lockProportions keeps the width-to-height ratio when a size changes.
        /// </summary>
        private static JObject EditImagesSchema() => Schema(new JObject
        {
            ["edits"] = ArrObj(Schema(new JObject
            {
                ["imageId"] = Int("The placed image."),
                ["point"] = WithDesc(PointSchema(), "Move it here (with anchor). Not with moveBy."),
                ["moveBy"] = WithDesc(PointSchema(), "Move it by {x, y, z}."),
                ["anchor"] = StrEnum("Which point of the image point / size changes keep.", new[] { "center", "topLeft", "topRight", "bottomLeft", "bottomRight" }, "center"),
                ["width"] = NumOrStr("New width."),
                ["height"] = NumOrStr("New height."),
                ["lockProportions"] = Bool("Keep the width-to-height ratio."),
                ["path"] = Str("Point it at another file."),
                ["page"] = Int("PDF: another page."),
                ["resolution"] = Num("PDF: dots per inch."),
                ["source"] = StrEnum("import or link.", new[] { "import", "link" }),
                ["drawLayer"] = StrEnum("In front of or behind the model.", new[] { "foreground", "background" }),
                ["reloadFromDisk"] = Bool("Re-read a linked file."),
            }, "imageId"), "One edit per image, at most 200."),
        }, "edits");

        /// <summary>
        /// No trailing names are passed, so every field is optional. maxResults defaults to 50
        /// rows, half the default of the text and tag listings.
        /// </summary>
        private static JObject KeynoteLegendSchema() => Schema(new JObject
        {
            ["name"] = Str("The legend's name."),
            ["filterBySheet"] = Bool("List only the keynotes on the sheet it is placed on."),
            ["maxResults"] = Int("Most rows returned (default 50)."),
        });

        /// <summary>
        /// Returns a plain string argument; the value may be a BuiltInCategory name or a display
        /// name. The OST_KeynoteTags value is documented as making a keynote legend.
        /// </summary>
        private static JObject ScheduleCategoryArg() =>
            Str("The category: its BuiltInCategory name (OST_PipeCurves) or its name (Pipes). OST_KeynoteTags makes a keynote legend.");
    }
}
