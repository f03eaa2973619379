/*
 * Builds the JSON Schema objects that describe the arguments of the pipe sizing and run tools:
 * size_pipes, set_pipes, get_connectors, the linked fixture checks, the sizing table, load
 * category, fixture mapping, demand curve and settings file edits, the project options and the
 * connector loads. Each method fills a JObject of properties, most often starting from Props(),
 * through small builders such as Int, Str, Bool, Arr and ArrObj. It hands the result to Schema
 * with the names of the properties the tool needs, and passes it through WithDocument where the
 * tool reads a document. Shared builders (AddTableSettings, AddConnectorLoadsTarget,
 * LinkedFixtureCategoriesArg, SizingScheduleSchema) keep paired tools on the same wording. The
 * water demand parts are added or dropped by reading the ABIM_WaterDemandCalculator flag each time
 * a schema is built.
 */
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    // Schema pieces of the pipe sizing tools (size_pipes, the sizing tables, the connector loads, the linked
    // fixtures) and of the run tools that read or write their data (set_pipes, get_connectors).
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Only startElementId is named to Schema; every other field carries its default in its
        /// text, so a call with just a pipe id is a dry run of the whole run.
        /// </summary>
        private static JObject SizePipesSchema()
        {
            var p = Props();
            p["startElementId"] = Int("A pipe in the run to size. The run is read from its source (or, for a drain or vent, its outlet) through every pipe, fitting and accessory joined to it.");
            p["sourceElementId"] = Int("Optional. The element the run is fed from (or drains to); default the one the walk finds. Pass it when equipment between the pipe and the source ends the walk.");
            p["apply"] = Bool("true: resize the pipes whose size changes (the fittings between them placed again) and save every pipe's loads and flow parameters, in one undo entry. Default false: a dry run that changes nothing.");
            p["sizingTableId"] = Str("Optional. A sizing table (list_pipe_sizing_tables) put on the run's first pipes for this sizing; pipes that set their own table keep it.");
            // pipeIds and maxResults only trim what is listed, so the summary still counts the
            // whole run whatever they hold.
            p["pipeIds"] = Arr("integer", "Optional. List only these pipes of the run; the whole run is still sized and counted.");
            p["maxResults"] = Int("The most pipes listed (default 200); the summary counts them all.");
            // The read-style tools here go through WithDocument, while SetPipesSchema hands its
            // properties straight to Schema.
            return Schema(WithDocument(p), "startElementId");
        }

        /// <summary>
        /// No property names follow the properties, so every filter here may be left out and the
        /// call lists all tables.
        /// </summary>
        private static JObject ListPipeSizingTablesSchema()
        {
            var p = Props();
            p["systemTypeId"] = Int("Optional. Only the tables of this piping system type (list_piping_types); its load categories come with it.");
            p["segmentId"] = Int("Optional. Only the tables of this pipe segment (list_pipe_segments).");
            // Leaving includeRows out keeps the rows, so false has to be sent to get the tables
            // alone.
            p["includeRows"] = Bool("Default true: each table's rows (size, maxHorizontal, maxVertical, standardSize). false: the tables alone.");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// Only pipeIds is named to Schema; every other field is a change applied to each listed
        /// pipe when it is given.
        /// </summary>
        private static JObject SetPipesSchema()
        {
            var p = Props();
            p["pipeIds"] = Arr("integer", "The pipes to change.");
            // The size argument comes from the shared AddMepSize helper under the name diameter,
            // not from a plain Num like the slope.
            AddMepSize(p, "diameter", "A new size; the fittings at their joined ends are placed again to match. It must be a size of the pipe type's segment.");
            p["slopePercent"] = Num("A new slope in percent (0-100); where Revit can't set it, the low end is moved so the high end stays. A vertical pipe is left as it is.");
            // The two slope forms describe the same fall: 1 inch per foot is a fall of 1 in 12,
            // about 8.33 percent, so the 0-12 range matches 0-100 only as far as 12 in/ft, which
            // is 100 percent.
            p["slopeInchesPerFoot"] = Num("The slope as inches of fall per foot (0-12), instead of slopePercent.");
            AddNamedLength(p, "offsetFromLevel", "Raises or lowers each pipe so its middle is this far above its level (or offsetLevelId).");
            p["offsetLevelId"] = Int("The level offsetFromLevel is measured from; default each pipe's own reference level.");
            p["pipeTypeId"] = Int("A new pipe type (list_piping_types).");
            p["systemTypeId"] = Int("A new piping system type (list_piping_types); pieces joined to the pipes that take it too are reported in alsoRetyped.");
            // The type array ["string", "null"] lets a caller send null as well as a table id, and
            // the text gives null and the empty string the same meaning, Same as Previous.
            p["sizingTableId"] = new JObject
            {
                ["type"] = new JArray("string", "null"),
                ["description"] = "The pipe's own sizing table (list_pipe_sizing_tables), of its system type and segment. null or '': Same as Previous, the table of the nearest pipe upstream.",
            };
            p["sizeLocked"] = Bool("true: size_pipes keeps this pipe's size (governedBy locked).");
            // Setting recirculation keeps the pipe out of size_pipes, unlike sizeLocked, which
            // keeps the pipe in the run but holds its size.
            p["recirculation"] = Bool("true: a Domestic Hot Water recirculation return, which size_pipes leaves out of the run.");
            p["response"] = MepSetResponseArg("pipe");
            // The property list goes to Schema without WithDocument.
            return Schema(p, "pipeIds");
        }

        /// <summary>
        /// No property is named to Schema, so a call may give elementIds or a scope; the text asks
        /// for one of them.
        /// </summary>
        private static JObject GetConnectorsSchema()
        {
            var p = Props();
            p["elementIds"] = Arr("integer", "The elements to read. Pass these, or a scope (categories, systemId, levelId).");
            p["categories"] = Arr("string", "A scope: every element of these categories (e.g. [\"OST_PipeFitting\", \"OST_PlumbingFixtures\"]).");
            p["systemId"] = Int("A scope: the members of this MEP system (list_mep_systems).");
            // levelId is described as narrowing categories or systemId, not as a scope of its own.
            p["levelId"] = Int("Narrows categories or systemId to the elements on this level.");
            p["connectorIds"] = Arr("integer", "Optional. Only these connectors of each element.");
            p["openOnly"] = Bool("true: only connectors joined to nothing.");
            p["maxResults"] = Int("The most elements read (default 100).");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// Returns a new JObject on each call, so the check and place schemas each get their own
        /// copy of the same categories argument.
        /// </summary>
        private static JObject LinkedFixtureCategoriesArg() =>
            Arr("string", "The fixture categories looked at (OST_PlumbingFixtures, OST_MechanicalEquipment...); default the plumbing fixtures.");

        private static JObject CheckLinkedFixturesSchema()
        {
            var p = Props();
            p["linkInstanceId"] = Int("Optional. Only this link (a Revit link instance); default every loaded link.");
            p["categories"] = LinkedFixtureCategoriesArg();
            // NumOrStr takes either a bare number in the document's length unit or text carrying
            // its own unit; left out, the distance is 2 ft.
            p["nearby"] = NumOrStr("How far a replacement of a deleted fixture may stand from it, in the document's length unit or text with its unit (default 2 ft).");
            p["includeUnchanged"] = Bool("true: list the stand-ins that match their fixture too.");
            p["maxResults"] = Int("The most stand-ins and fixtures listed (default 200).");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// The text passed as what is followed by " (check_linked_fixtures standIns[].standInId).",
        /// so a caller passing "X" gets the description "X (check_linked_fixtures
        /// standIns[].standInId).".
        /// </summary>
        private static JObject StandInIdsSchema(string what) => Schema(new JObject
        {
            ["standInIds"] = Arr("integer", what + " (check_linked_fixtures standIns[].standInId)."),
        }, "standInIds");

        /// <summary>
        /// Nothing is named to Schema here: with no arguments the place covers every loaded link
        /// and the default categories.
        /// </summary>
        private static JObject LinkedFixturesPlaceSchema() => Schema(new JObject
        {
            ["linkInstanceId"] = Int("Optional. Only this link; default every loaded link."),
            ["linkedElementIds"] = Arr("integer", "Optional. Only these fixtures of linkInstanceId (check_linked_fixtures unmatched[].linkedElementIds)."),
            ["categories"] = LinkedFixtureCategoriesArg(),
        });

        /// <summary>
        /// Each pair must carry all three ids, and the pairs array itself is the one argument named
        /// to Schema.
        /// </summary>
        private static JObject LinkedFixturesAdoptSchema() => Schema(new JObject
        {
            ["pairs"] = ArrObj(Schema(new JObject
            {
                ["standInId"] = Int("A fixture already placed in this model."),
                ["linkInstanceId"] = Int("The link the architect's fixture is in."),
                ["linkedElementId"] = Int("The architect's fixture in that link."),
            }, "standInId", "linkInstanceId", "linkedElementId"), "The stand-ins to link, each to its fixture in a link; none is moved."),
        }, "pairs");

        // ── edit_pipe_sizing_tables ─────────────────────────────────────────

        private static void AddTableSettings(JObject p)
        {
            // The default name ends in n, and the text asks for a name unique within the system
            // type and segment.
            p["name"] = Str("The table's name, unique for its system type and segment; default \"New Sizing Table n\".");
            p["active"] = Bool("Whether size_pipes and Place Sizing Table use the table; default true.");
            p["horizontalOnly"] = Bool("true: one column, used for every pipe, vertical or not.");
            // With the default of 45, a pipe at 60 degrees uses the vertical column and one at 30
            // degrees the horizontal; a pipe at exactly 45 counts as vertical, since the rule is
            // at or above.
            p["verticalAngle"] = Num("Degrees from horizontal at or above which a pipe uses the vertical column (default 45).");
            // For example, 0.5 on a vent table asks for a vent at least half its drain, so a
            // 4-inch drain calls for a vent of at least 2 inches.
            p["minDrainFraction"] = Num("A Vent system type's table: a vent is at least this fraction of the drain it serves (0.5 is half); 0 or null: none.");
            // Rows are matched by nominal size and only the fields sent change; the two max
            // columns use the base load unit that list_pipe_sizing_tables reports.
            p["rows"] = ArrObj(SizingRowSchema(), "Rows by nominal size, each a size of the table's segment; only the fields given change. maxHorizontal and maxVertical are in the system type's base load unit (list_pipe_sizing_tables baseLoadUnit).");
            p["schedule"] = SizingScheduleSchema();
            p["waterDemandCalculator"] = Bool("Domestic water tables: size by the Water Demand Calculator.");
            // Called last, once waterDemandCalculator is already in p, with the flag's current
            // state, the property list and that property's name.
            WaterDemandOnly(FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator), p, "waterDemandCalculator");
        }

        private static JObject CreateTableSchema()
        {
            // Starts from a plain JObject rather than Props(), with the two ids that place a new
            // table ahead of the shared settings.
            var p = new JObject
            {
                ["systemTypeId"] = Int("The piping system type (list_piping_types)."),
                ["segmentId"] = Int("The pipe segment whose sizes the rows are (list_pipe_segments)."),
            };
            AddTableSettings(p);
            return Schema(p, "systemTypeId", "segmentId");
        }

        /// <summary>
        /// The table is picked by its string tableId; sortOrder and removeRows are added after the
        /// shared settings because only an edit has a place or rows to remove.
        /// </summary>
        private static JObject EditTableSchema()
        {
            var p = new JObject { ["tableId"] = Str("The table (list_pipe_sizing_tables).") };
            AddTableSettings(p);
            p["sortOrder"] = Int("The table's place among the tables of its system type and segment.");
            // A row can go only if the segment lacks its size; the text gives standardSize false
            // as the way a row is left out while its size remains.
            p["removeRows"] = ArrObj(SizeOnlySchema(), "Rows to remove, by nominal size; only a size the segment no longer has can go (standardSize false leaves one out).");
            return Schema(p, "tableId");
        }

        /// <summary>
        /// Only tableId is named; system type, segment and name default to the source table's, and
        /// rows for sizes the new segment lacks are dropped.
        /// </summary>
        private static JObject CopyTableSchema() => Schema(new JObject
        {
            ["tableId"] = Str("The table to copy."),
            ["systemTypeId"] = Int("The copy's piping system type; default the table's."),
            ["segmentId"] = Int("The copy's segment; default the table's. Rows of sizes it hasn't got are left out."),
            ["name"] = Str("The copy's name; default the table's, made unique."),
        }, "tableId");

        /// <summary>
        /// Shared by the table tools that need only a table id, with what as the description.
        /// </summary>
        private static JObject TableIdSchema(string what) => Schema(new JObject { ["tableId"] = Str(what) }, "tableId");

        private static JObject SetCategoriesSchema()
        {
            var category = Schema(new JObject
            {
                ["name"] = Str("The category's name, as the fixtures' connector values name it (\"Fixture Units\", \"GPM\")."),
                ["conversion"] = StrEnum("How it turns into the first category (the sizing unit): none for the first, else multiplier, lookup or hunter.",
                    FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator)
                        ? new[] { "none", "multiplier", "lookup", "hunter", "waterDemand" }
                        : new[] { "none", "multiplier", "lookup", "hunter" }),
                ["multiplier"] = Num("conversion multiplier: the sizing-unit amount per unit of this category."),
                ["lookup"] = ArrObj(Schema(new JObject
                {
                    ["count"] = Num("A count of this category, greater than 0."),
                    ["load"] = Num("The sizing-unit load for that count."),
                    ["minNominalInches"] = Num("The smallest pipe for that count, in inches (or minNominalMm / minNominal)."),
                    ["minNominalMm"] = Num("The smallest pipe for that count, in millimetres."),
                    ["minNominal"] = NumOrStr("The smallest pipe for that count, in the document's pipe size unit."),
                }, "count", "load"), "conversion lookup: the sizing-unit load by count."),
                ["eachAdditional"] = Num("conversion lookup: the load per count above the last row."),
                ["curve"] = Str("conversion hunter: the demand curve (list_pipe_sizing_tables demandCurves; \"Hunter\" is made when missing). Default the project's first."),
                ["into"] = Str("multiplier / lookup: the category it adds to instead of the sizing unit."),
                ["renamedFrom"] = Str("The name this category had: a rename, so the fixtures' values follow (with renameValuesInFamilies)."),
                ["flow"] = Num("conversion waterDemand: the flow per fixture."),
                ["probability"] = Num("conversion waterDemand: the probability of use, 0 to 1."),
            }, "name");
            var p = new JObject
            {
                ["systemTypeId"] = Int("The piping system type (list_piping_types)."),
                ["categories"] = ArrObj(category, "The system type's whole list, in order: the first is the sizing unit (conversion none); [] removes them all."),
                ["renameValuesInFamilies"] = Bool("With renamedFrom: rename the value in every loaded family's connector loads too."),
            };
            // With the flag off, flow and probability are taken out of the category's properties
            // after Schema has built it, matching the conversion list above, which then lacks
            // waterDemand; the cast relies on Schema keeping them under "properties".
            if (!FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator))
            {
                ((JObject)category["properties"]).Remove("flow");
                ((JObject)category["properties"]).Remove("probability");
            }
            return Schema(p, "systemTypeId", "categories");
        }

        /// <summary>
        /// The rows replace the whole mapping table, and in each row only linkedFamily is needed:
        /// an empty linkedType covers every type of the family.
        /// </summary>
        private static JObject SetFixtureMappingsSchema() => Schema(new JObject
        {
            ["rows"] = ArrObj(Schema(new JObject
            {
                ["linkedFamily"] = Str("The architect's fixture family name in the link."),
                ["linkedType"] = Str("Its type; empty for every type of the family."),
                ["standInFamily"] = Str("The stand-in family in this project (list_family_symbols)."),
                ["standInType"] = Str("The stand-in family type."),
                ["offset"] = XyzSchema(),
                ["rotation"] = Num("Degrees the stand-in turns from the linked fixture."),
                ["ignore"] = Bool("true: the linked fixture gets no stand-in."),
            }, "linkedFamily"), "The whole fixture mapping table ([] empties it): which stand-in the architect's fixtures get (edit_linked_fixtures op place)."),
        }, "rows");

        /// <summary>
        /// Only name is named to Schema; that a new curve needs flushTank points is stated in that
        /// field's text alone.
        /// </summary>
        private static JObject SetDemandCurveSchema() => Schema(new JObject
        {
            ["name"] = Str("The curve to make or replace."),
            ["newName"] = Str("Renames it."),
            ["flushTank"] = ArrObj(CurvePointSchema(), "Its flush tank points; required for a new curve."),
            ["flushValve"] = ArrObj(CurvePointSchema(), "Its flush valve points."),
        }, "name");

        /// <summary>
        /// One builder serves import and export: import changes the path text and adds the four
        /// switches below, and path is required either way.
        /// </summary>
        private static JObject SettingsFileSchema(bool import)
        {
            var p = new JObject
            {
                ["path"] = Str(import ? "The settings file's absolute path." : "The file to write, an absolute path (\".json\" added when it has no extension)."),
                ["systemTypeIds"] = Arr("integer", "Only these piping system types; default all."),
            };
            if (import)
            {
                // The three part switches default to true, so an import with only a path brings in
                // tables, curves and mappings.
                p["tables"] = Bool("Import the sizing tables (default true).");
                p["demandCurves"] = Bool("Import the demand curves (default true).");
                p["fixtureMappings"] = Bool("Import the fixture mappings (default true).");
                p["dryRun"] = Bool("true: say what would change, change nothing.");
            }
            return Schema(p, "path");
        }

        /// <summary>
        /// Both tableId and location are required, and the view falls back to the active one when
        /// left out.
        /// </summary>
        private static JObject InsertScheduleSchema() => Schema(new JObject
        {
            ["tableId"] = Str("The table to draw (list_pipe_sizing_tables)."),
            ["viewId"] = Int("The view to draw in: a drafting view, plan, section or sheet; default the active view."),
            ["location"] = XyzSchema(),
            ["schedule"] = SizingScheduleSchema(),
        }, "tableId", "location");

        // ── the project options ─────────────────────────────────────────────

        private static JObject DescribeProjectOptionsSchema()
        {
            var p = Props();
            // The text names Pipe Sizing Tables as the only section.
            p["sections"] = Arr("string", "Only these sections (\"Pipe Sizing Tables\" is the only one).");
            p["options"] = Arr("string", "Only these options, by name; each comes with its choices.");
            return Schema(WithDocument(p));
        }

        private static JObject SetProjectOptionsSchema()
        {
            var p = Props();
            // values is an open object of option name to value, so its keys are not checked here;
            // describe_project_options lists the names.
            p["values"] = new JObject
            {
                ["type"] = "object",
                ["description"] = "{optionName: value}: a text type or line style by name (one the project has), a width as inches on the printed sheet, e.g. {\"pipeSizingTableFlowColumnWidth\": 1.5}. describe_project_options names them.",
            };
            return Schema(WithDocument(p), "values");
        }

        // ── the connector loads ─────────────────────────────────────────────

        private static void AddConnectorLoadsTarget(JObject p)
        {
            // The four fields are alternative targets: placed instances, a family, a family type
            // or an open family document.
            p["instanceIds"] = Arr("integer", "Placed fixtures or equipment: their own loads and overrides.");
            p["familyId"] = Int("A family in the project (its types' loads), opened and loaded back.");
            p["typeId"] = Int("A family type in the project: its family, that type by default.");
            p["familyDocument"] = Str("An open family document, by title or path, instead.");
            WithDocument(p);
        }

        /// <summary>
        /// The describe tool takes only the target, with nothing named to Schema.
        /// </summary>
        private static JObject DescribeConnectorLoadsSchema()
        {
            var p = Props();
            AddConnectorLoadsTarget(p);
            return Schema(p);
        }

        private static JObject EditConnectorLoadsSchema()
        {
            var p = Props();
            AddConnectorLoadsTarget(p);
            // This one text is used twice: as the description of each connector's values and,
            // after a prefix, of the whole-fixture totals.
            const string values = "{name: value}: a number, {\"parameter\": name} (read from the family's or fixture's parameter), or null to clear. The name is the project's load category (list_pipe_sizing_tables).";
            // The type array lets types be one string, such as "all", or an array of type names;
            // left out, only the current type changes.
            p["types"] = new JObject
            {
                ["type"] = new JArray("array", "string"),
                ["items"] = new JObject { ["type"] = "string" },
                ["description"] = "A family's types to change: names, or \"all\"; default the current (typeId's) type.",
            };
            // Only connector is needed per entry; the fields marked as a family's connector apply
            // when the target is a family, not a placed fixture.
            p["connectors"] = ArrObj(Schema(new JObject
            {
                ["connector"] = Str("The connector's id or description (describe_connector_loads); on fixtures, the row."),
                ["values"] = new JObject { ["type"] = "object", ["description"] = values },
                ["description"] = Str("A family's connector: renames it."),
                ["system"] = Str("A family's connector: its system classification (DomesticColdWater, Sanitary...)."),
                ["direction"] = StrEnum("A family's connector: its flow direction.", new[] { "In", "Out", "Bidirectional" }),
                ["diameter"] = NumOrStr("A family's connector: its size, in the document's pipe size unit."),
                ["minimumSize"] = Bool("A family's connector: pipes at it are at least its size."),
                ["renameValues"] = Dict("A family's connector: {old name: new name}."),
                ["deleteValues"] = Arr("string", "A family's connector: value names to remove."),
            }, "connector"), "Per connector (or, on fixtures, per row).");
            // The shared text is prefixed with "Whole-fixture values ", giving the totals the same
            // number, parameter or null forms as the connector values.
            p["totals"] = new JObject { ["type"] = "object", ["description"] = "Whole-fixture values " + values };
            p["renameTotals"] = Dict("A family: {old name: new name} of its totals.");
            p["deleteTotals"] = Arr("string", "A family: total names to remove.");
            // The type array lets flushValve be true, false or null, and null on a fixture brings
            // back the family's setting.
            p["flushValve"] = new JObject
            {
                ["type"] = new JArray("boolean", "null"),
                ["description"] = "Whether the fixture is a flush valve fixture; on fixtures null uses the family's again.",
            };
            // No property is named to Schema, since the target may come from any one of the four
            // alternatives.
            return Schema(p);
        }
    }
}
