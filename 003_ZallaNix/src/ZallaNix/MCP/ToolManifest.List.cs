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
                Entry("set_parameter",
                    "Write one parameter of one element, or the same parameter on several elements in one call. The write runs on " +
                    "Revit's main thread inside a transaction group that is assimilated on success and rolled back on failure (one " +
                    "undo entry). `parameter` is a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name. " +
                    "A length, area, angle… takes a number in the reporting unit (ft or m for lengths) or text with its unit " +
                    "('300 mm', '2 ft'); the answer echoes the value read back ({value, unit, display}) and unitApplied. A type " +
                    "parameter is set on the TYPE's id; an ElementId parameter takes an id or a type's name. A parameter that already " +
                    "has the value is not written (unchanged:true). Read-only parameters are refused (-32602 kind ReadOnly), as are " +
                    "parameters the product computes or owns (-32010). " + SetParamListNote,
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementId"] = Int("The element to write (an instance, or a TYPE's id for a type parameter)."),
                        ["elementIds"] = SetParamIdsArg(),
                        ["edits"] = SetParamEditsArg(),
                        ["parameter"] = Str("BuiltInParameter name (ALL_MODEL_MARK), shared-parameter GUID, or display name ('Comments')."),
                        ["value"] = new JObject { ["type"] = new JArray("string", "number", "boolean", "null"), ["description"] = "The value: text, a number (in the reporting unit), a value with its unit, true/false for Yes/No, an id or a type name for an ElementId parameter." },
                        ["stopOnError"] = StopOnErrorArg("element"),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    })),
                Entry("delete_elements",
                    "Deletes the Revit elements you list; their dependents go with them. Before anything is removed, the delete is " +
                    "probed inside a transaction that is always rolled back: the probe shows which dependents a real delete also " +
                    "removes (alsoDeleted, up to 100 entries, always counted by category in alsoDeletedByCategory) and whether Revit " +
                    "refuses it. dryRun returns that probe and deletes nothing. A family instance nested in another family's instance " +
                    "is refused with guidance (cannotDelete). After a real delete, circuits left with no loads are reported as " +
                    "orphanedCircuits; with deleteOrphanedCircuits they are deleted too. One undo entry (undo brings it all back). " +
                    "Returns {requestedCount, deletedCount, deletedElementIds, notFoundElementIds, orphanedCircuits, alsoDeleted…}.",
                    false, true, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementIds"] = Arr("integer", "The elements to delete."),
                        ["dryRun"] = Bool("true: report what a delete would remove (the requested elements and their dependents) and change nothing."),
                        ["deleteOrphanedCircuits"] = Bool("Also delete circuits this delete leaves with no loads. Default false: they stay as spares and are listed."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    }, "elementIds")),
                Entry("undo",
                    "Undoes the last change in the ACTIVE document, as Revit's Undo does (each MCP write is one undo entry). Revit's " +
                    "Undo is posted and the tool waits up to 10 s for the document to report the undone change: transactionNames is what " +
                    "it reverted, removedElementIds the elements undo deleted (the undone step had made them), restoredElements the ones " +
                    "it brought back. undone:false means nothing was undone in time (nothing to undo, or Revit busy in an edit mode or a " +
                    "dialog): check before calling it again.",
                    false, true, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("rename_type",
                    "Renames a type in a PROJECT: a family type (FamilySymbol) or a system family type (wall, floor, pipe type…). " +
                    "Identify it by typeId, or by familyName + typeName. Every placed element follows the new name and nothing is left " +
                    "behind; the family's .rfa on disk is unchanged. Names Revit refuses (\\ : { } [ ] | ; < > ? ` ~) are refused first. " +
                    "Inside an open family document use edit_family op rename_type instead.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["typeId"] = Int("The TYPE's id (get_element_data on an instance reports it)."),
                        ["familyName"] = Str("With typeName, instead of typeId: the loaded family."),
                        ["typeName"] = Str("With familyName: the type's current name."),
                        ["newName"] = Str("The new name."),
                        ["document"] = Str(DocDesc),
                    }, "newName")),
                Entry("get_face_references",
                    "The faces of one element (optionally one inside a Revit link, with linkInstanceId), or a reference plane's own " +
                    "description. Each face has a faceId (its stable Reference, valid in the host document) plus its normal, area, UV " +
                    "center, center point and bbox, in the document's length unit. nearPoint sorts the faces by distance to it (and " +
                    "maxDistance drops the far ones); verticalOnly keeps wall-like faces. Read-only.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementId"] = Int("The element (a wall, floor, ceiling, family instance…) or a reference plane."),
                        ["linkInstanceId"] = Int("A RevitLinkInstance: elementId is then an id in that linked document; faceIds and points come back in host terms."),
                        ["verticalOnly"] = Bool("Only faces whose normal is mostly horizontal (wall faces)."),
                        ["nearPoint"] = WithDesc(XyzSchema(), "Order the faces by distance to this point (document length unit); faces it does not project onto are left out."),
                        ["maxDistance"] = NumOrStr("With nearPoint: leave out faces farther than this (document length unit, or with its unit)."),
                        ["document"] = Str(DocDesc),
                    }, "elementId")),
                Entry("insert_family_instances_batch",
                    "Places many family instances in one transaction group and one round-trip. Each requests[] item is one placement: " +
                    "a type (symbolId, from list_family_symbols) at a location on a level, optionally hosted on a wall (hostElementId; " +
                    "doors and windows need one), turned by rotationZDegrees, with initial parameter values written and read back " +
                    "(appliedParameters). stopOnError defaults to true: when an item fails, every placement made so far is rolled back, " +
                    "the rest are reported as skipped and insertedCount is 0. With stopOnError=false the batch goes on and each failed " +
                    "item carries its own {error, errorKind}. At most 500 requests per call. " + InsertParamCheck,
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["requests"] = ArrObj(PlacementRequestSchema(), "The placements, one object each."),
                        ["stopOnError"] = Bool("Default true: the first failure rolls the whole batch back. false keeps the placements that work."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    }, "requests"), 300),
                Entry("list_family_symbols",
                    "Catalogs the placeable family types (FamilySymbols) with their ids for insert_family_instances_batch. Filters narrow " +
                    "by category (a BuiltInCategory name), family name and type name (substrings). detail 'families' gives one entry per " +
                    "FAMILY with its type count (the cheapest way to see what is loaded); 'ids' symbolId + family/type name only; " +
                    "'standard' (default) adds category, isActive and placementType. Read-only.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["category"] = Str("A BuiltInCategory name, e.g. OST_GenericModel, OST_Furniture, OST_Doors, OST_PlumbingFixtures."),
                        ["familyNameFilter"] = Str("Only families whose name contains this (case-insensitive)."),
                        ["typeNameFilter"] = Str("Only types whose name contains this (case-insensitive)."),
                        ["detail"] = StrEnum("How much to return per entry.", new[] { "families", "ids", "standard" }, "standard"),
                        ["maxResults"] = Int("Most entries to return (default 50)."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    })),
                OpEntry("transform_elements",
                    "Turns, flips, mirrors and copies placed elements. rotate turns them about a line (each about its own position by " +
                    "default); flip works the family's flip controls (facing / hand / work plane) and a wall's orientation; mirror " +
                    "reflects them across a plane (moving them, or making mirrored copies); copy_to_levels copies them to other levels " +
                    "by the levels' elevation difference; copy and move take view-specific elements (annotation) from their view into " +
                    "another view. Each call is one undo entry and reports where every element ended up.",
                    false, false,
                    new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements to act on."),
                        ["document"] = Str(DocDesc),
                    },
                    Op("rotate",
                        "Turn the elements by angleDegrees (or angleRadians) about axisDirection (default vertical). Without axisPoint each " +
                        "element turns about its own position (a face-hosted one about its host face normal); with axisPoint all turn " +
                        "about that one line. A bare `angle` is refused.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to turn."),
                            ["angleDegrees"] = Num("The angle in degrees; positive is counter-clockwise looking down the axis."),
                            ["angleRadians"] = Num("The angle in radians (instead of angleDegrees)."),
                            ["axisPoint"] = WithDesc(XyzSchema(), "Optional: a point on the axis (document length unit). Omit to turn each element about itself."),
                            ["axisDirection"] = WithDesc(XyzSchema(), "Optional: the axis direction (default {0,0,1})."),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds"),
                        @"{""op"":""rotate"",""elementIds"":[123],""angleDegrees"":90}"),
                    Op("flip",
                        "Work the flip controls: flip 'facing', 'hand', 'both' or 'workPlane' on family instances that have them, or " +
                        "faceToward (a point) to make each element face it. A wall flips its orientation (flip 'facing' or faceToward).",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to flip."),
                            ["flip"] = StrEnum("Which control.", new[] { "facing", "hand", "both", "workPlane" }),
                            ["faceToward"] = WithDesc(XyzSchema(), "A point the elements should face; flips the facing of those facing away. Combines only with flip 'hand'."),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds")),
                    Op("mirror",
                        "Reflect the elements across the plane through planeOrigin with normal planeNormal. By default the originals MOVE " +
                        "to their mirrored position; mirrorCopies:true keeps them and makes reflected copies (paired with their sources). " +
                        "All-or-nothing.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to mirror."),
                            ["planeOrigin"] = WithDesc(XyzSchema(), "A point on the mirror plane (document length unit)."),
                            ["planeNormal"] = WithDesc(XyzSchema(), "The mirror plane's normal (unitless), e.g. {1,0,0} mirrors across a plane parallel to YZ."),
                            ["mirrorCopies"] = Bool("true: keep the originals and create mirrored copies. Default false."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds", "planeOrigin", "planeNormal")),
                    Op("copy_to_levels",
                        "Copy the elements to each target level, once per level, offset by (target level elevation - source level " +
                        "elevation) along Z. The source level is the elements' own level (or sourceLevelId). Face-hosted elements the " +
                        "offset would take off their host face are refused (kind OffHostTranslation) unless allowOffHostTranslation. " +
                        "stopOnError (default true) rolls every level back on the first failure.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to copy."),
                            ["targetLevels"] = Arr("integer", "The Level ids to copy to (list_levels)."),
                            ["sourceLevelId"] = Int("The level the offsets are measured from; default the elements' own level."),
                            ["stopOnError"] = Bool("Default true: all-or-nothing. false: copy to the levels that can, report the others."),
                            ["allowOffHostTranslation"] = Bool("Copy face-hosted elements anyway (their copies stay hosted to the source face)."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                        }, "elementIds", "targetLevels"),
                        @"{""op"":""copy_to_levels"",""elementIds"":[123],""targetLevels"":[456]}"),
                    Op("copy",
                        "Copy view-specific elements (annotation) into another view. " + TargetViewIdDesc("Copies"),
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The view-specific elements to copy."),
                            ["targetViewId"] = Int("The view to copy them into (list_views)."),
                            ["translation"] = WithDesc(XyzSchema(), "Optional shift in the target view (document length unit)."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds", "targetViewId")),
                    Op("move",
                        "Move view-specific elements (annotation) into another view. " + TargetViewIdDesc("Moves"),
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The view-specific elements to move."),
                            ["targetViewId"] = Int("The view to move them into (list_views)."),
                            ["translation"] = WithDesc(XyzSchema(), "Optional shift in the target view (document length unit)."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds", "targetViewId"))),
                OpEntry("edit_family",
                    "Edits the types of a family: create_type adds a type (copying another type's values), rename_type renames one, " +
                    "delete_type deletes one, category re-categorises the family. familyDocument names the family: an open family " +
                    "document, or a family loaded in the project, which is then opened from it in the background. The change is made " +
                    "in the FAMILY document; the project's types follow only when the family is loaded back into it.",
                    false, false,
                    new JObject
                    {
                        ["familyDocument"] = Str(FamilyDocDesc + " A family loaded in the project may be named too: it is opened from the project."),
                        ["document"] = Str("The project to open the family from, when familyDocument names a loaded family and several projects are open."),
                    },
                    Op("create_type",
                        "Create a new family type; it becomes current and COPIES its values from copyFrom (default the current type), " +
                        "so a placed instance of it does not silently inherit someone else's sizes.",
                        Schema(new JObject
                        {
                            ["name"] = Str("The new type's name (unique in the family)."),
                            ["copyFrom"] = Str("The type whose values the new one takes (default the current type)."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "name"),
                        @"{""op"":""create_type"",""familyDocument"":""Box"",""name"":""3' x 3'"",""copyFrom"":""2' x 2'""}"),
                    Op("rename_type",
                        "Rename a family type. Type names are unique within a family; a project that already has the family keeps the " +
                        "old name for placed instances when the family is loaded back.",
                        Schema(new JObject
                        {
                            ["familyType"] = Str("The type to rename."),
                            ["newName"] = Str("Its new name."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "familyType", "newName")),
                    Op("delete_type",
                        "Delete a family type. A family keeps at least one type.",
                        Schema(new JObject
                        {
                            ["familyType"] = Str("The type to delete."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "familyType")),
                    Op("category",
                        "Re-categorise the family, as Revit's Family Category dialog does: model categories inter-convert, annotation " +
                        "categories inter-convert, not across.",
                        Schema(new JObject
                        {
                            ["category"] = Str("A BuiltInCategory name (OST_GenericModel, OST_Furniture…) or the category's display name."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "category"))),
                OpEntry("manage_parameters",
                    "Project parameters and the shared-parameter file: bind binds a SHARED parameter to categories as a project " +
                    "parameter (instance or type); unbind removes a project parameter's binding (and every value it held); " +
                    "set_shared_file points Revit at a shared-parameter file (an application-wide setting).",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("bind",
                        "Bind a shared parameter (by name or GUID, from the shared-parameter file) to categories as a project parameter. " +
                        "bindingType is required ('Instance' or 'Type'); it cannot be changed later without losing every value. " +
                        "categoryMode 'add' (default) adds to an existing binding's categories, 'replace' sets them. Every element of " +
                        "those categories then carries the parameter (set it with set_parameter).",
                        Schema(new JObject
                        {
                            ["sharedParameterName"] = Str("The definition's name or GUID in the shared-parameter file."),
                            ["sharedParameterGroup"] = Str("The file's group the definition is in, when its name is in several."),
                            ["sharedParameterFile"] = Str(SharedFileArgDesc),
                            ["bindingType"] = StrEnum("Instance: each element carries its own value. Type: one value per type.", new[] { "Instance", "Type" }),
                            ["categories"] = Arr("string", "BuiltInCategory names (OST_PipeCurves, OST_PlumbingFixtures…) or category names."),
                            ["categoryMode"] = StrEnum("add (default) or replace an existing binding's categories.", new[] { "add", "replace" }, "add"),
                            ["group"] = Str("The parameter group it shows under (a GroupTypeId name: Data, IdentityData, Mechanical, Plumbing…). Default Data, or the existing binding's group."),
                            ["document"] = Str(DocDesc),
                        }, "sharedParameterName", "bindingType", "categories"),
                        @"{""op"":""bind"",""sharedParameterName"":""Insulation Code"",""bindingType"":""Instance"",""categories"":[""OST_PipeCurves""]}"),
                    Op("unbind",
                        "Remove a project parameter's binding: the parameter and every value it held on its categories are deleted from " +
                        "this project. The product's own shared parameters are refused.",
                        Schema(new JObject
                        {
                            ["parameter"] = Str("The project parameter's name, or a shared-parameter GUID."),
                            ["document"] = Str(DocDesc),
                        }, "parameter")),
                    Op("set_shared_file",
                        "Point Revit at a shared-parameter file (Manage > Shared Parameters): an absolute path, 'DorleRa' for the product's " +
                        "own file, or \"\" for none. create:true starts a new empty file; restore:true puts back a previousFilePath. " +
                        "Reports the file's groups and parameter count.",
                        Schema(new JObject
                        {
                            ["filePath"] = Str("Absolute path of a shared-parameter .txt, 'DorleRa', or \"\"."),
                            ["create"] = Bool("Create the file (empty) when it does not exist."),
                            ["restore"] = Bool("Set filePath back as it was (a previousFilePath), touching no file."),
                        }, "filePath"))),
                OpEntry("edit_project_settings",
                    "Project-wide settings: area_volume (Area and Volume Computations: whether volumes are computed and where the room " +
                    "boundary is measured), location (the geographic location: place, latitude, longitude, time zone, angle to true " +
                    "north), keynote_file (load the keynote table from a file, or reload it), text_type (a text type's format, or a new " +
                    "text type). Each returns {before, after}; one undo entry.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("area_volume",
                        "Whether volumes are computed (Revit's heating and cooling loads need rooms and spaces to have volumes), and where " +
                        "the room boundary is measured.",
                        Schema(new JObject
                        {
                            ["computeVolumes"] = Bool("true: areas and volumes; false: areas only."),
                            ["roomBoundaryLocation"] = StrEnum("Where the room boundary is measured.", new[] { "Finish", "Center", "CoreBoundary", "CoreCenter" }),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("location",
                        "The geographic location (Manage > Location). Weather design temperatures cannot be read or set through Revit's API.",
                        Schema(new JObject
                        {
                            ["placeName"] = Str("The place name."),
                            ["latitudeDegrees"] = Num("Latitude, -90 to 90 (north positive)."),
                            ["longitudeDegrees"] = Num("Longitude, -180 to 180 (east positive)."),
                            ["timeZoneHours"] = Num("UTC offset in hours, -12 to 14."),
                            ["angleToTrueNorthDegrees"] = Num("The project's angle to true north, degrees."),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("keynote_file",
                        "Load the keynote table from a file (path, absolute or relative to the saved project) or read the current file " +
                        "again (reload:true). A keynote file is tab-separated text with Windows (CRLF) line ends: key, text, parent key. " +
                        "A file Revit cannot read, or one with no entries, changes nothing and says why.",
                        Schema(new JObject
                        {
                            ["path"] = Str("The keynote file (a full path on the Revit machine)."),
                            ["reload"] = Bool("true: read the current keynote file again (instead of path)."),
                            ["pathType"] = StrEnum("How the path is stored.", new[] { "absolute", "relative" }, "absolute"),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("text_type",
                        "Change one text type's format, or create a text type of a given name (copying duplicateFromTextTypeId, else " +
                        "the default text type): font, size, bold, italic, underline, width factor, color, line weight, background, " +
                        "border, leader/border offset, tab size and leader arrowhead. Sizes are on paper, in inches or millimetres.",
                        Schema(new JObject
                        {
                            ["textTypeId"] = Int("The text type to change."),
                            ["name"] = Str("Instead of textTypeId: the text type of this name, made when there is none."),
                            ["newName"] = Str("Rename it (or name the new one)."),
                            ["duplicateFromTextTypeId"] = Int("A new type copies this one (default the project's default text type)."),
                            ["font"] = Str("The font name."),
                            ["sizeInches"] = Num("Text size on paper, inches."),
                            ["sizeMm"] = Num("Text size on paper, millimetres."),
                            ["bold"] = Bool("Bold."),
                            ["italic"] = Bool("Italic."),
                            ["underline"] = Bool("Underline."),
                            ["widthFactor"] = Num("Width factor (1 = normal)."),
                            ["color"] = Str("'#RRGGBB', 'R,G,B' or a color name."),
                            ["lineWeight"] = Int("Line weight, 1 to 16."),
                            ["background"] = StrEnum("The text's background.", new[] { "opaque", "transparent" }),
                            ["showBorder"] = Bool("Draw a border around the text."),
                            ["leaderBorderOffsetInches"] = Num("Leader/border offset on paper, inches."),
                            ["leaderBorderOffsetMm"] = Num("Leader/border offset on paper, millimetres."),
                            ["tabSizeInches"] = Num("Tab size on paper, inches."),
                            ["tabSizeMm"] = Num("Tab size on paper, millimetres."),
                            ["leaderArrowhead"] = Str("An arrowhead type by name or id, or 'none'."),
                            ["makeDefault"] = Bool("Make it the project's default text type."),
                            ["document"] = Str(DocDesc),
                        }))),

                // Energy model and loads

                // Dialogs and the ribbon
            };
            return list;
        }

        // edit_model_geometry: its entry, for the catalog once its handler (EditModelGeometryTool, with OpArgs and the
        // MEP curve types it reads) is in the build.
        private static JObject EditModelGeometryEntry()
        {
            JObject Pt2(string d) => WithDesc(XyStartSchema(), d);
            JObject Len(string d) => NumOrStr(d + " In the document's length unit (ft or m), or with its unit.");
            var wallProps = new JObject
            {
                ["points"] = ArrObj(XyStartSchema(), "The wall's location line, {x, y} in the document's length unit: 2 points for one wall, more for a chain."),
                ["closed"] = Bool("Close the chain back to its first point."),
                ["levelId"] = Int("The base level (default the active plan's level)."),
                ["wallTypeId"] = Int("The wall type (default the project's default wall type)."),
                ["wallType"] = Str("Instead of wallTypeId: the wall type's name."),
                ["height"] = Len("Unconnected height (not with topLevelId)."),
                ["topLevelId"] = Int("The top constraint level (not with height)."),
                ["topOffset"] = Len("Top offset from topLevelId."),
                ["baseOffset"] = Len("Base offset from the level."),
                ["locationLine"] = StrEnum("Which line of the wall the points are.", new[] { "WallCenterline", "CoreCenterline", "FinishFaceExterior", "FinishFaceInterior", "CoreFaceExterior", "CoreFaceInterior" }),
                ["structural"] = Bool("A structural wall."),
                ["flip"] = Bool("Flip the wall's orientation."),
                ["roomBounding"] = Bool("Room bounding (default the type's)."),
            };
            JObject Slab(bool ceiling) => Schema(new JObject
            {
                ["boundary"] = ArrObj(XyStartSchema(), "The outline, {x, y} corners in the document's length unit (closed automatically)."),
                ["openings"] = Arr("array", "Holes: each an outline like boundary."),
                ["levelId"] = Int("The level (default the active plan's level)."),
                [ceiling ? "ceilingTypeId" : "floorTypeId"] = Int("The type (default the project's default)."),
                [ceiling ? "ceilingType" : "floorType"] = Str("Instead of the id: the type's name."),
                ["heightOffset"] = Len(ceiling ? "Height above the level." : "Top of the floor relative to the level."),
                ["structural"] = Bool("Floors: structural."),
            }, "boundary");
            return OpEntry("edit_model_geometry",
                "Model geometry edits: DirectShape solids, housekeeping pads under equipment, sleeves and openings where a straight " +
                "pipe, duct, conduit or cable tray crosses a wall, floor or roof (measured on the run's centre line against the host's " +
                "solids, in this model and in loaded links), and the architectural wall / floor / ceiling operations: draw walls, " +
                "floors and ceilings, edit a wall (its ends, levels, heights, type, location line, flip), split a straight wall. " +
                "Each call is one undo entry.",
                false, false,
                new JObject { ["document"] = Str(DocDesc) },
                Op("wall", "Draw walls: each walls[] item is a chain of points on a level; walls drawn head to tail join as Revit's Wall tool joins them. " +
                    "Keys given beside walls[] are the defaults of every item.",
                    Schema(new JObject
                    {
                        ["walls"] = ArrObj(Schema(wallProps, "points"), "The walls to draw."),
                        ["levelId"] = wallProps["levelId"], ["wallTypeId"] = wallProps["wallTypeId"], ["wallType"] = wallProps["wallType"],
                        ["height"] = wallProps["height"], ["topLevelId"] = wallProps["topLevelId"], ["topOffset"] = wallProps["topOffset"],
                        ["baseOffset"] = wallProps["baseOffset"], ["locationLine"] = wallProps["locationLine"], ["structural"] = wallProps["structural"],
                        ["document"] = Str(DocDesc),
                    }, "walls"),
                    @"{""op"":""wall"",""walls"":[{""points"":[{""x"":0,""y"":0},{""x"":20,""y"":0}]}],""height"":10}"),
                Op("floor", "Draw floors from their outlines (with holes).",
                    Schema(new JObject { ["floors"] = ArrObj(Slab(false), "The floors."), ["levelId"] = Int("Default level."), ["heightOffset"] = Len("Default height offset."), ["document"] = Str(DocDesc) }, "floors")),
                Op("ceiling", "Draw ceilings from their outlines (with holes).",
                    Schema(new JObject { ["ceilings"] = ArrObj(Slab(true), "The ceilings."), ["levelId"] = Int("Default level."), ["heightOffset"] = Len("Default height offset."), ["document"] = Str(DocDesc) }, "ceilings")),
                Op("edit_wall", "Change existing walls: move a straight wall's ends, its levels, offsets, height, type, location line, room bounding, or flip it.",
                    Schema(new JObject
                    {
                        ["edits"] = ArrObj(Schema(new JObject
                        {
                            ["wallId"] = Int("The wall."), ["start"] = Pt2("New start point."), ["end"] = Pt2("New end point."),
                            ["levelId"] = wallProps["levelId"], ["wallTypeId"] = wallProps["wallTypeId"], ["wallType"] = wallProps["wallType"],
                            ["height"] = wallProps["height"], ["topLevelId"] = wallProps["topLevelId"], ["topOffset"] = wallProps["topOffset"],
                            ["baseOffset"] = wallProps["baseOffset"], ["locationLine"] = wallProps["locationLine"],
                            ["roomBounding"] = wallProps["roomBounding"], ["flip"] = wallProps["flip"],
                        }, "wallId"), "One entry per wall."),
                        ["document"] = Str(DocDesc),
                    }, "edits")),
                Op("split_wall", "Split one straight wall at a point (projected onto it) or at distanceFromStart: the original keeps the start, a new wall " +
                    "the rest; doors and windows past the split move to the new wall (new ids reported).",
                    Schema(new JObject
                    {
                        ["wallId"] = Int("The wall to split."),
                        ["point"] = Pt2("Where to split (projected onto the wall)."),
                        ["distanceFromStart"] = Len("Instead of point: how far from the wall's start."),
                        ["document"] = Str(DocDesc),
                    }, "wallId"),
                    @"{""op"":""split_wall"",""wallId"":12345,""distanceFromStart"":8}"),
                Op("solid", "DirectShape solids: fixed masses with no type and no parameters.",
                    Schema(new JObject
                    {
                        ["solids"] = ArrObj(Schema(ShapeProps(new JObject { ["name"] = Str("A name for the shape.") }, false)), "Each a box, cylinder or prism."),
                        ["category"] = Str("The model category (default OST_GenericModel)."),
                        ["document"] = Str(DocDesc),
                    }, "solids")),
                Op("pad", "Housekeeping pads: a floor under each equipment instance, sized from its footprint plus a margin; the instance is raised onto it unless raiseEquipment is false.",
                    Schema(new JObject
                    {
                        ["equipmentIds"] = Arr("integer", "The equipment instances."),
                        ["thicknessInches"] = Num("Pad thickness, inches."), ["thicknessMm"] = Num("Pad thickness, millimetres."),
                        ["marginInches"] = Num("Margin around the footprint, inches."), ["marginMm"] = Num("Margin, millimetres."),
                        ["raiseEquipment"] = Bool("Raise the equipment onto the pad (default true)."),
                        ["ignoreSubcategories"] = Arr("string", "Solids of these subcategories are not footprint (default Clearance)."),
                        ["floorTypeId"] = Int("The pad's floor type (default a 'Housekeeping Pad' type made for it)."),
                        ["document"] = Str(DocDesc),
                    }, "equipmentIds")),
                Op("sleeve", "Sleeves around round runs where they cross walls, floors or roofs: a DirectShape cylinder, or familyTypeId's work-plane-based family.",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Clearance around the run, inches."), ["clearanceMm"] = Num("Clearance, millimetres."),
                        ["extendInches"] = Num("How far the sleeve sticks out each side, inches."), ["extendMm"] = Num("…millimetres."),
                        ["roundUpToInches"] = Num("Round the sleeve diameter up to a multiple of this, inches."), ["roundUpToMm"] = Num("…millimetres."),
                        ["familyTypeId"] = Int("A sleeve family type to place instead of a DirectShape."),
                        ["category"] = Str("The DirectShape's category (default OST_GenericModel)."),
                        ["diameterParameter"] = Str("The sleeve family's diameter parameter (default Diameter)."),
                        ["lengthParameter"] = Str("The sleeve family's length parameter (default Length)."),
                    }))),
                Op("opening", "Openings where runs cross walls, floors and roofs of this model: a rectangle in a straight wall, a profile through a floor or roof.",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Clearance around the run, inches."), ["clearanceMm"] = Num("Clearance, millimetres."),
                    }))));
        }

        // One placement of insert_family_instances_batch: the insert request's fields this placement takes.
        private static JObject PlacementRequestSchema()
        {
            var schema = InsertRequestSchema();
            var props = (JObject)schema["properties"];
            foreach (var key in new[] { "hostFaceId", "hostLinkInstanceId", "hostFaceHint", "workPlaneNormal", "faceToward", "viewId" })
                props.Remove(key);
            return schema;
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
