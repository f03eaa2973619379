using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using DmExtensions = ZallaNix.Utilities.Extensions.DmExtensions;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Edits AeroAquaBIM's connector loads in a family document: one record per
    /// family type, with the loads of each pipe connector and the totals.
    ///
    /// The saved record changes only in Save(), which skips the write when nothing
    /// moved, so closing the dialog without touching anything leaves the family
    /// untouched.
    /// </summary>
    public class ConnectorLoadsFamily
    {
        public readonly Document Doc;

        private string savedJson;

        /// <summary>
        /// The load names of the project's pipes, built once per dialog opening.
        /// Null when no pipe has categories.
        /// </summary>
        public Dictionary<string, List<string>> ProjectNames { get; set; }

        public const double DefaultLoad = 1.0;

        private readonly Dictionary<long, ConnectorElement> elements = new();

        private ConnectorLoadsFamily(Document doc)
        {
            Doc = doc;
        }

        private FamilyManager Manager => Doc.FamilyManager;

        /// <summary>The transaction name for the changes this class makes.</summary>
        public const string TransactionName = "AeroAquaBIM connector loads";

        public ConnectorLoadsData Data { get; private set; }

        /// <summary>What the record was reconciled with the connectors into on open.</summary>
        public ReconcileResult Opened { get; private set; }

        /// <summary>
        /// What to say instead of opening this document; null when the family
        /// edit works here.
        /// </summary>
        public static string Refusal(Document doc)
        {
            if (doc == null || !doc.IsFamilyDocument)
                return "Family Edit works in the family editor: open a family first.";

            // Fitting and accessory families are refused even when they have pipe connectors.
            if (ConnectorLoadsProject.IsFittingOrAccessory(doc.OwnerFamily?.FamilyCategory))
                return "Selected family category is not supported.";

            if (PipeConnectors(doc).Count == 0)
                return "This family has no pipe connectors.";

            return null;
        }

        public static List<ConnectorElement> PipeConnectors(Document doc)
        {
            // Sorted by element id so the connectors, and the readings built from them, come in
            // the same order on every open.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ConnectorElement))
                .Cast<ConnectorElement>()
                .Where(c =>
                {
                    // A connector whose domain cannot be read is left out rather than failing the
                    // whole list.
                    try { return c.Domain == Domain.DomainPiping; } catch { return false; }
                })
                .OrderBy(c => c.Id.GetIdValue())
                .ToList();
        }

        /// <summary>The connector loads saved with the family, if any.</summary>
        public static ConnectorLoadsData Stored(Document doc) => FamilyInfo.ReadConnectorLoads(doc.OwnerFamily);

        /// <summary>
        /// Opens a family's connector loads for editing.
        ///
        /// readOnly reads without adding a type or writing anything; a record
        /// saved by a newer version is opened for reading only as well.
        /// </summary>
        /// <param name="projectNames">The load names of the project's pipes,
        /// built once per dialog opening. Null when no pipe has categories.</param>
        /// <param name="firstLoads">Give every connector that has no load yet
        /// its first offered load.</param>
        public static ConnectorLoadsFamily Open(Document doc, bool readOnly = false, Dictionary<string, List<string>> projectNames = null, bool firstLoads = true)
        {
            string refusal = Refusal(doc);
            if (refusal != null)
                throw new InvalidOperationException(refusal);

            var family = new ConnectorLoadsFamily(doc) { ProjectNames = projectNames };

            // A family with no types gets its "Default".
            if (!readOnly && doc.FamilyManager.Types.Size == 0)
            {
                doc.FamilyManager.NewType("Default");
            }

            var stored = Stored(doc);

            // Data is built from a clone of the stored record, while savedJson is taken from the
            // stored record itself. The baseline for Save therefore stays as it was read, whatever
            // the dialog later does to Data.
            family.Data = stored?.Clone() ?? new ConnectorLoadsData();
            // savedJson stays null when nothing is stored or the record is from a newer version.
            // With a null baseline, the first Save always writes, which is why the write further
            // down is guarded.
            family.savedJson = stored != null && !stored.IsNewerVersion ? stored.ToJson() : null;

            // Type changes are taken only from a record this version can read. The third argument
            // is false when opening read-only.
            if (!family.Data.IsNewerVersion)
            {
                ConnectorLoadsTracker.TakeTypeChanges(doc, family.Data, !readOnly);
            }

            // Read fills the element map that Keyed, Element and the description write-back below
            // rely on, so it must run before any of them.
            List<FamilyConnectorReading> readings = family.Read();
            family.Opened = ConnectorLoadsReconcile.Full(family.Data, readings, family.TypeNames);

            // Read-only and newer-version records leave here, before descriptions are written
            // back, first loads are given or anything is saved.
            if (readOnly || family.Data.IsNewerVersion)
            {
                return family;
            }

            foreach (var renamed in family.Opened.NewDescriptions)
            {
                // Descriptions the reconcile chose are pushed onto the connector elements, keyed
                // by element id from the map Read just filled.
                family.elements[renamed.Key].get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION).Set(renamed.Value);
            }

            if (firstLoads)
            {
                family.GiveFirstLoads();
            }

            // The family is written only when the saved data or the drawing moves
            // it; opening and closing again leaves it exactly as it was.
            if (stored != null || family.Data.Types.Any(t => !t.IsEmpty))
            {
                family.Save();
            }

            return family;
        }

        /// <summary>The family's types, in the order the manager keeps them.</summary>
        public List<string> TypeNames => Manager.Types.Cast<FamilyType>().Select(t => t.Name).ToList();

        /// <summary>The type the designer is editing.</summary>
        public string CurrentType => Manager.CurrentType?.Name;

        /// <summary>Every live connector record that has an element in this family and
        /// whose description still keys it.</summary>
        public IEnumerable<ConnectorRecord> Keyed =>
            Data.LiveConnectors.Where(c => c.ElementId.HasValue
                && elements.ContainsKey(c.ElementId.Value)
                && !Opened.Unkeyable.Contains(c.ElementId.Value));

        public ConnectorElement Element(ConnectorRecord record) => record.ElementId.HasValue && elements.TryGetValue(record.ElementId.Value, out var e) ? e : null;

        public FamilyConnectorReading Reading(ConnectorRecord record)
        {
            var e = Element(record);
            return e == null ? null : Read(Doc, e);
        }

        /// <summary>The load names to offer for one connector, by its system.</summary>
        public List<OfferedName> Offered(ConnectorRecord record) => ConnectorLoadsOffered.For(record.System, ProjectNames, Data);

        /// <summary>The load names to offer for the totals.</summary>
        public List<OfferedName> OfferedTotals() => ConnectorLoadsOffered.Totals(Keyed, ProjectNames, Data);

        /// <summary>The connector named by an id, else the one with that description; null otherwise.</summary>
        public ConnectorRecord Find(string idOrDescription)
        {
            // A numeric text is tried as a record id first. If no record has that id, the same
            // text is still matched as a description, so a description like "2" can be found.
            if (int.TryParse(idOrDescription?.Trim(), out var id))
            {
                var record = Keyed.FirstOrDefault(c => c.Id == id);
                if (record != null) return record;
            }

            return Keyed.FirstOrDefault(c => ConnectorLoadNames.SameConnector(c.Description, idOrDescription));
        }

        /// <summary>Where a load's value comes from at this connector in this type; an empty source when none.</summary>
        public LoadSource Source(ConnectorRecord record, string name, string type)
            => Data.Type(type)?.Source(record?.Id, name) ?? new LoadSource();

        /// <summary>Sets a load of a connector to a number (or clears it) in every one of the given types.</summary>
        public void SetValue(ConnectorRecord record, string name, IEnumerable<string> types, double? value)
            => SetSource(record, name, types, new LoadSource { Value = value });

        /// <summary>Sets a total to a number (or clears it) in every one of the given types.</summary>
        public void SetTotal(string name, IEnumerable<string> types, double? value)
            => SetSource(null, name, types, new LoadSource { Value = value });

        /// <summary>Takes a load's value from a family parameter in every one of the given types.</summary>
        public void SetParameter(ConnectorRecord record, string name, IEnumerable<string> types, string parameter)
            => SetSource(record, name, types, new LoadSource { Parameter = string.IsNullOrWhiteSpace(parameter) ? null : parameter.Trim() });

        /// <summary>Sets where one load's value comes from in every one of the given types.</summary>
        public void SetSource(ConnectorRecord record, string name, IEnumerable<string> types, LoadSource source)
        {
            CheckWritable();
            CheckNotVent(record);

            if (ConnectorLoadNames.Clean(name) == null)
            {
                throw new InvalidOperationException((record == null ? "A total" : "A value") + " needs a name: the load category it adds to.");
            }

            foreach (string type in types)
            {
                TypeRecordFor(type).SetSource(record?.Id, name, source);
            }

            Save();
        }

        /// <summary>Gives every connector that is not a vent, has no load yet and has something in its
        /// offering a first load, in every type.</summary>
        public List<(ConnectorRecord Record, string Category)> GiveFirstLoads()
        {
            var given = new List<(ConnectorRecord, string)>();

            foreach (ConnectorRecord record in Keyed.Where(c => !c.IsVent).ToList())
            {
                // Only connectors with no load at all in any live type get a first load. One that
                // already has any name is left alone.
                if (LoadNames(record).Count > 0) continue;

                var offered = Offered(record).Select(o => o.Name).ToList();
                if (offered.Count == 0) continue;

                // The first offered name the connector's element carries a value for in some
                // type, else the first offered name.
                ConnectorElement e = Element(record);
                // For example, if the offering is ["GPM", "Fixture Units"] and the element carries
                // fixture units in some type but no flow, "Fixture Units" is chosen. If it carries
                // neither, "GPM" is chosen.
                string category = offered.FirstOrDefault(n => TypeNames.Any(t => ConnectorField(e, n, t) != null)) ?? offered[0];

                foreach (string type in TypeNames)
                {
                    // Every family type gets the load, and a type with no record yet gets one
                    // added.
                    TypeRecordFor(type).SetSource(record.Id, category, new LoadSource { Value = StartingLoad(record, category, type) });
                }

                given.Add((record, category));
            }

            // Save is skipped when no connector received a load.
            if (given.Count > 0)
            {
                Save();
            }

            return given;
        }

        /// <summary>The starting load for a load in a type: the connector's own value, else one.</summary>
        private double StartingLoad(ConnectorRecord record, string name, string type)
            => (record == null ? null : ConnectorField(Element(record), name, type)) ?? DefaultLoad;

        /// <summary>The value the connector element carries for a load in a type: its fixture units, or its
        /// flow in the unit the load is named after; null when it carries none.</summary>
        public double? ConnectorField(ConnectorElement e, string name, string typeName)
        {
            if (e == null || ConnectorLoadNames.Clean(name) == null)
            {
                return null;
            }

            // Trimmed so " GPM " still matches the case-insensitive FlowUnits keys.
            name = name.Trim();
            BuiltInParameter parameter;
            ForgeTypeId units = null;
            if (ConnectorLoadNames.SameName(name, "Fixture Units"))
            {
                parameter = BuiltInParameter.RBS_PIPE_FIXTURE_UNITS_PARAM;
            }
            else if (FlowUnits.TryGetValue(name, out units))
            {
                parameter = BuiltInParameter.RBS_PIPE_FLOW_PARAM;
            }
            else
            {
                return null;
            }

            try
            {
                Parameter value = e.get_Parameter(parameter);
                if (value == null || value.StorageType != StorageType.Double) return null;

                double internalUnits = value.AsDouble();
                // When the element's parameter is driven by a family parameter, that parameter's
                // value in the named type replaces the element's current value. If no type matches
                // or it has no value, the element's own value is used.
                FamilyParameter source = Manager.GetAssociatedFamilyParameter(value);
                FamilyType type = Manager.Types.Cast<FamilyType>().FirstOrDefault(t => ConnectorLoadNames.SameType(t.Name, typeName));
                if (source != null && type != null && source.StorageType == StorageType.Double && type.HasValue(source))
                {
                    internalUnits = type.AsDouble(source) ?? internalUnits;
                }

                if (units != null)
                {
                    // Revit keeps flow in internal units, so this converts to the unit the load is
                    // named after. For example, 1 internal flow unit read as "L/s" gives about
                    // 28.3168.
                    internalUnits = UnitUtils.ConvertFromInternalUnits(internalUnits, units);
                }

                // The sign is dropped and the value rounded to 4 places. For example, -0.12345
                // gives 0.1235, and 0.00004 rounds to 0, which returns null like no value at all.
                double load = Math.Round(Math.Abs(internalUnits), 4);
                return load > 0 ? load : null;
            }
            catch { }

            return null;
        }

        public void SetFlushValve(IEnumerable<string> types, bool flushValve)
        {
            CheckWritable();
            foreach (string type in types)
            {
                TypeRecordFor(type).FlushValve = flushValve;
            }

            Save();
        }

        /// <summary>Sets the connector's minimum size flag.</summary>
        public void SetMinimumSize(ConnectorRecord record, bool minimumSize)
        {
            CheckWritable();
            // An unchanged flag returns before Save.
            if (record.MinimumSize == minimumSize) return;

            record.MinimumSize = minimumSize;
            Save();
        }

        /// <summary>Whether the type is marked as having a flush valve.</summary>
        public bool FlushValve(string type) => Data.Type(type)?.FlushValve ?? false;

        /// <summary>
        /// Every load named against one connector in any of the document's
        /// live types. A null record is the totals.
        /// </summary>
        public List<string> LoadNames(ConnectorRecord record)
        {
            var names = new List<string>();

            foreach (TypeRecord type in Data.LiveTypes)
            {
                foreach (string name in type.Names(record?.Id))
                {
                    // Names are compared with SameName, so differently spelled duplicates across
                    // types collapse to the first spelling met.
                    if (!names.Any(n => ConnectorLoadNames.SameName(n, name)))
                    {
                        names.Add(name);
                    }
                }
            }

            // The names in the order the offering lists them, then the ones it
            // does not list.
            var offered = record == null ? OfferedTotals() : Offered(record);
            // For example, with names ["X", "GPM"] and the offering ["Fixture Units", "GPM"], the
            // result is ["GPM", "X"]: offered names in offering order, then the unlisted ones as
            // first met.
            return offered
                .Select(o => names.FirstOrDefault(n => ConnectorLoadNames.SameName(n, o.Name)))
                .Where(n => n != null)
                .Concat(names.Where(n => !offered.Any(o => ConnectorLoadNames.SameName(o.Name, n))))
                .ToList();
        }

        /// <summary>Whether the load is offered with no category it belongs to; false when the project has no
        /// names. A null connector is the totals.</summary>
        public bool NoCategory(ConnectorRecord record, string name) => ProjectNames != null && !(record == null ? OfferedTotals() : Offered(record)).Any(o => !o.NoCategory && ConnectorLoadNames.SameName(o.Name, name));

        /// <summary>A name no load of this connector has: the first offered name that is free,
        /// else "New Load Category", "New Load Category 2", ... until one is free.</summary>
        public string NewLoadName(ConnectorRecord record)
        {
            var taken = LoadNames(record);
            var offered = (record == null ? OfferedTotals() : Offered(record)).Select(o => o.Name);

            // For example, when nothing offered is free and "New Load Category" and "New Load
            // Category 2" are taken, this gives "New Load Category 3".
            return offered.FirstOrDefault(n => !taken.Any(s => ConnectorLoadNames.SameName(s, n))) ?? Free("New Load Category", taken);
        }

        /// <summary>The first count-suffixed name none of the taken names is.</summary>
        private static string Free(string name, List<string> taken)
        {
            // The loop always ends, because the taken list is finite and each candidate is new.
            for (int i = 1; ; i++)
            {
                string candidate = i == 1 ? name : $"{name} {i}";
                if (!taken.Any(s => ConnectorLoadNames.SameName(s, candidate))) return candidate;
            }
        }

        /// <summary>
        /// Adds a load with a value for every type: the connector element's
        /// own value where it carries one, one otherwise.
        /// </summary>
        public void AddLoad(ConnectorRecord record, string name)
        {
            CheckWritable();
            CheckNotVent(record);

            foreach (string type in TypeNames)
            {
                TypeRecordFor(type).SetSource(record?.Id, name, new LoadSource { Value = StartingLoad(record, name, type) });
            }

            Save();
        }

        /// <summary>
        /// Changes a connector's description. Null means it went through;
        /// otherwise a sentence to show the designer.
        /// </summary>
        public string Rename(ConnectorRecord record, string description)
        {
            CheckWritable();

            description = description?.Trim();
            if (string.IsNullOrEmpty(description))
            {
                return "A connector needs a description.";
            }

            // The record itself is excluded, so changing only the case or spacing of its own
            // description is allowed.
            if (Keyed.Any(c => c != record && ConnectorLoadNames.SameConnector(c.Description, description)))
            {
                return "Another connector is already named \"" + description + "\".";
            }

            ConnectorElement e = Element(record);
            Parameter d = e.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
            // A description driven by a family parameter, or one that is read-only, is refused
            // before anything is written.
            if (d == null || d.IsReadOnly || Manager.GetAssociatedFamilyParameter(d) != null)
            {
                return "\"" + record.Description + "\"'s description is set by a family parameter; change it there.";
            }

            // The element is changed first, then the record, then the record is saved, so the
            // record never claims a description the element lacks.
            d.Set(description);
            record.Description = description;
            Save();
            return null;
        }

        /// <summary>
        /// Renames a load in every type that carries it. Null means it went
        /// through; otherwise a sentence to show the designer.
        /// </summary>
        public string RenameValue(ConnectorRecord record, string from, string to)
        {
            CheckWritable();
            CheckNotVent(record);

            to = ConnectorLoadNames.Clean(to);
            if (to == null)
            {
                return "A value needs a name: the load category it adds to.";
            }

            // Renaming to the same name under SameName skips the clash check, so a spelling-only
            // change is allowed. A clash is looked for in live types only.
            TypeRecord taken = ConnectorLoadNames.SameName(from, to) ? null : Data.LiveTypes.FirstOrDefault(t => !t.Source(record?.Id, to).IsNone);
            if (taken != null)
            {
                return $"There is already a value named \"{to}\" (type \"{taken.Name}\" has one). "
                    + "Delete it first, or rename to another name.";
            }

            if (Data.LiveTypes.All(t => t.Source(record?.Id, from).IsNone))
            {
                return $"No type has a value named \"{from}\".";
            }

            // The move runs over every type record in Data, not only the live ones.
            foreach (TypeRecord type in Data.Types)
            {
                LoadSource kept = type.Source(record?.Id, from);
                if (!kept.IsNone)
                {
                    // The old name is cleared before the new one is set. When the two differ only
                    // in spelling, setting first and clearing after could remove the value just
                    // moved.
                    type.Set(record?.Id, from, null);
                    type.SetSource(record?.Id, to, kept);
                }
            }

            Save();
            return null;
        }

        public void DeleteValue(ConnectorRecord record, string name)
        {
            CheckWritable();
            CheckNotVent(record);

            foreach (TypeRecord type in Data.Types)
            {
                type.Set(record?.Id, name, null);
            }

            Save();
        }

        /// <summary>The given types that carry a value of this load at the connector.</summary>
        public List<string> TypesWithValue(ConnectorRecord record, string name, IEnumerable<string> types)
            => types.Where(n =>
            {
                TypeRecord t = Data.Type(n);
                return t != null && !t.Source(record?.Id, name).IsNone;
            }).ToList();

        private static void CheckNotVent(ConnectorRecord record)
        {
            if (record?.IsVent == true)
            {
                throw new InvalidOperationException("\"" + record.Description + "\" is a vent connector: it carries the values of the fixture's sanitary connectors and has none of its own.");
            }
        }

        /// <summary>The system classifications a connector can have, by name.</summary>
        public static List<string> Systems(ConnectorElement e)
        {
            var systems = new List<string>();
            foreach (MEPSystemClassification classification in Enum.GetValues(typeof(MEPSystemClassification)))
            {
                bool valid = false;
                try { valid = e.IsSystemClassificationValid(classification); } catch { }

                string name = classification.ToString();
                if (valid && !systems.Contains(name)) systems.Add(name);
            }

            return systems;
        }

        /// <summary>Sets a connector's system. A connector that is a vent afterwards has its values removed
        /// from every type. Null means it went through; otherwise a sentence to show the designer.</summary>
        public string SetSystem(ConnectorElement e, ConnectorRecord record, string system)
        {
            CheckWritable();

            if (!Enum.TryParse(system, out MEPSystemClassification classification) || !e.IsSystemClassificationValid(classification))
            {
                return "\"" + system + "\" isn't a system a pipe connector can have.";
            }

            // The element's classification changes even when there is no record. Only a record
            // change is saved.
            e.SystemClassification = classification;
            if (record != null)
            {
                record.System = classification.ToString();

                // A vent carries no values of its own, so any it had are removed from every type.
                // The other edits refuse vents through CheckNotVent.
                if (record.IsVent)
                {
                    foreach (TypeRecord type in Data.Types)
                    {
                        type.RemoveConnector(record.Id);
                    }
                }

                Save();
            }
            return null;
        }

        /// <summary>Sets a connector's flow direction. Null means it went through;
        /// otherwise a sentence to show the designer.</summary>
        public static string SetDirection(ConnectorElement e, string direction)
        {
            // Matching is exact and case-sensitive: only "In", "Out" and "Bidirectional" are
            // accepted.
            int? code = direction switch
            {
                "In" => (int)FlowDirectionType.In,
                "Out" => (int)FlowDirectionType.Out,
                "Bidirectional" => (int)FlowDirectionType.Bidirectional,
                _ => null
            };
            if (code == null) return "\"" + direction + "\" isn't a flow direction: In, Out or Bidirectional.";

            Parameter p = e.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM);
            if (p == null || p.IsReadOnly) return "This connector's flow direction can't be changed.";

            // Set returning false is reported as a refusal rather than thrown.
            return p.Set(code.Value) ? null : "Revit wouldn't set the flow direction.";
        }

        /// <summary>The direction a connector has now, ignoring an unreadable value.</summary>
        public static string Direction(ConnectorElement e)
        {
            try
            {
                Parameter p = e?.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM);
                if (p == null) return null;

                return (FlowDirectionType)p.AsInteger() switch
                {
                    FlowDirectionType.In => "In",
                    FlowDirectionType.Out => "Out",
                    FlowDirectionType.Bidirectional => "Bidirectional",
                    _ => null
                };
            }
            catch { return null; }
        }

        /// <summary>The family parameter that sizes this connector (its diameter, else its radius), when it has one.</summary>
        public FamilyParameter DiameterParameter(ConnectorElement e)
        {
            // Diameter is looked at before radius. The first one that is tied to a family
            // parameter wins.
            foreach (var parameter in new[] { BuiltInParameter.CONNECTOR_DIAMETER, BuiltInParameter.CONNECTOR_RADIUS })
            {
                Parameter p = e?.get_Parameter(parameter);

                FamilyParameter associated = null;
                // A parameter whose association cannot be read is treated as not tied to a family
                // parameter.
                try { associated = p == null ? null : Manager.GetAssociatedFamilyParameter(p); } catch { }

                if (associated != null) return associated;
            }

            return null;
        }

        /// <summary>Sets a round connector's size from text in the document's units. Null means it went through;
        /// otherwise a sentence to show the designer.</summary>
        public string SetDiameter(ConnectorElement e, string text)
        {
            FamilyParameter parameter = DiameterParameter(e);
            if (parameter != null)
            {
                return $"The size is set by the family parameter \"{parameter.Definition.Name}\": change it in Family Types.";
            }

            // The text is parsed in the document's own units. Zero and negative sizes are rejected
            // along with unparsable text.
            if (!UnitFormatUtils.TryParse(Doc.GetUnits(), SpecTypeId.PipeSize, text ?? "", out double internalValue) || internalValue <= 0)
            {
                return $"\"{text}\" isn't a pipe size.";
            }

            Parameter diameter = e.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER);
            Parameter radius = e.get_Parameter(BuiltInParameter.CONNECTOR_RADIUS);
            // Radius is tried first, at half the parsed size. For example, 0.5 ft sets a radius of
            // 0.25 ft. A connector without a writable radius falls back to its diameter.
            if (radius != null && !radius.IsReadOnly && radius.Set(internalValue / 2))
            {
                return null;
            }

            if (diameter != null && !diameter.IsReadOnly && diameter.Set(internalValue))
            {
                return null;
            }

            return "This connector's size can't be changed: it isn't round.";
        }

        public void Exit()
        {
            if (Data.IsNewerVersion)
            {
                return;
            }

            // The deleted connectors and types are purged, and the record saved, only when there
            // is something to purge.
            if (Data.Connectors.Any(c => c.Deleted) || Data.Types.Any(t => t.Deleted))
            {
                Data.PurgeDeleted();
                Save();
            }
        }

        /// <summary>A record saved by a newer version is readable here but not changeable.</summary>
        private void CheckWritable()
        {
            if (Data.IsNewerVersion)
            {
                throw new InvalidOperationException("This family's connector loads were saved by a newer version of AeroAquaBIM and can't be changed here.");
            }
        }

        /// <summary>The record of a type, added if there is none yet.</summary>
        private TypeRecord TypeRecordFor(string name) => Data.Type(name) ?? Data.AddType(name);

        /// <summary>
        /// Writes the record back when it changed since it was last read or
        /// written.
        /// </summary>
        private void Save()
        {
            string json = Data.ToJson();
            // An identical serialization skips the write, so repeated Saves with no real change
            // leave the family untouched.
            if (json == savedJson) return;

            FamilyInfo.WriteConnectorLoads(Doc.OwnerFamily, Data);
            savedJson = json;
        }

        // ---- reading the connectors' parameters -------------------------------

        private List<FamilyConnectorReading> Read()
        {
            // Cleared so connectors removed since the last read do not stay in the map.
            elements.Clear();

            var readings = new List<FamilyConnectorReading>();
            foreach (ConnectorElement e in PipeConnectors(Doc))
            {
                elements[e.Id.GetIdValue()] = e;
                readings.Add(Read(Doc, e));
            }

            return readings;
        }

        /// <summary>Reads a connector's id, system and description.</summary>
        public static FamilyConnectorReading Read(Document doc, ConnectorElement e)
        {
            FamilyManager manager = doc.FamilyManager;

            var reading = new FamilyConnectorReading { ElementId = e.Id.GetIdValue() };

            try { reading.System = e.SystemClassification.ToString(); } catch { }

            Parameter description = e.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
            reading.Description = description?.AsString();

            FamilyParameter descriptionParameter = description == null ? null : manager.GetAssociatedFamilyParameter(description);
            if (descriptionParameter != null)
            {
                reading.DescriptionReadOnly = true;
                // A type with no value counts as "", and the description varies when types give
                // more than one distinct text.
                reading.DescriptionVaries = manager.Types.Cast<FamilyType>()
                    .Select(t => t.AsString(descriptionParameter) ?? "")
                    .Distinct()
                    .Count() > 1;
            }

            return reading;
        }

        /// <summary>The connectors of this family whose description does not key them, with the reason for the dialog's notice.</summary>
        public IEnumerable<(ConnectorElement Element, FamilyConnectorReading Reading, string Why)> Unkeyable
            => Opened.Unkeyable.Where(id => elements.ContainsKey(id)).Select(id =>
            {
                ConnectorElement e = elements[id];
                FamilyConnectorReading reading = Read(Doc, e);
                // Reasons are checked in this order: empty first, then varying between types.
                // Anything else left unkeyable is taken to be a clash with another connector.
                string why = string.IsNullOrEmpty(reading.Description) ? "Its description, set by a family parameter, is empty."
                    : reading.DescriptionVaries ? "Its description, set by a family parameter, differs between types."
                    : "Its description, set by a family parameter, is used by another connector.";
                return (e, reading, why);
            });

        /// <summary>
        /// The pipe size of a type for a connector: from the diameter parameter
        /// when there is one, else twice the radius. Null when there is neither,
        /// in Revit units, so the caller formats once.
        /// </summary>
        public double? Diameter(ConnectorElement e, string typeName)
        {
            if (e == null) return null;

            // The family parameters first, in this order, then the connector's own values.
            (BuiltInParameter parameter, double assumeFeet)[] parameters =
            {
                (BuiltInParameter.CONNECTOR_DIAMETER, 1),
                (BuiltInParameter.CONNECTOR_RADIUS, 2),
            };

            // When no type matches the name, the family-parameter pass finds nothing and the
            // element's own values are used.
            FamilyType type = Manager.Types.Cast<FamilyType>().FirstOrDefault(t => ConnectorLoadNames.SameType(t.Name, typeName));

            // A per-type family-parameter value beats the element's current value, because the
            // element shows only the current type's size.
            foreach ((BuiltInParameter parameter, double assumeFeet) in parameters)
            {
                Parameter value = e.get_Parameter(parameter);
                FamilyParameter associated = value == null ? null : Manager.GetAssociatedFamilyParameter(value);
                if (associated != null
                    && type != null
                    && associated.StorageType == StorageType.Double
                    && type.HasValue(associated))
                {
                    return type.AsDouble(associated) * assumeFeet;
                }
            }

            foreach ((BuiltInParameter parameter, double assumeFeet) in parameters)
            {
                Parameter value = e.get_Parameter(parameter);
                if (value != null && value.StorageType == StorageType.Double && value.HasValue)
                {
                    return value.AsDouble() * assumeFeet;
                }
            }

            return null;
        }

        /// <summary>A pipe size in feet, in the document's own pipe size unit.</summary>
        public string FormatSize(double feet) => UIForm.PipeSizingUnits.FormatSize(Doc.GetUnits(), feet);

        /// <summary>The connector's flow direction as Revit displays it; null when it has none or it can't be read.</summary>
        public static string FlowDirection(ConnectorElement e)
        {
            try
            {
                Parameter flow = e.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM);
                return flow != null ? flow.AsValueString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keys match regardless of case, and several spellings map to one unit. For example, "L/s"
        /// and "LPS" are both litres per second.
        /// </summary>
        private static readonly Dictionary<string, ForgeTypeId> FlowUnits = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase)
        {
            ["GPM"] = UnitTypeId.UsGallonsPerMinute,
            ["GPH"] = UnitTypeId.UsGallonsPerHour,
            ["L/s"] = UnitTypeId.LitersPerSecond,
            ["LPS"] = UnitTypeId.LitersPerSecond,
            ["L/min"] = UnitTypeId.LitersPerMinute,
            ["LPM"] = UnitTypeId.LitersPerMinute,
            ["CFH"] = UnitTypeId.CubicFeetPerHour,
            ["CFM"] = UnitTypeId.CubicFeetPerMinute,
            ["m3/h"] = UnitTypeId.CubicMetersPerHour,
        };

        public static readonly string[] Directions = { "In", "Out", "Bidirectional" };
    }
}
