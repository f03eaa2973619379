using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// The outcome of a reconcile: whether the data changed, the notes for the user, the new
    /// descriptions and the unkeyable connectors.
    /// </summary>
    public class ReconcileResult
    {
        public bool Changed;
        public List<string> Notes = new List<string>();

        // The description each renamed connector was given, by element id.
        public Dictionary<long, string> NewDescriptions = new Dictionary<long, string>();

        // Connectors that cannot be told apart in a project.
        public List<long> Unkeyable = new List<long>();
    }

    /// <summary>
    /// Matches the stored connector and type records against what a family
    /// declares now, and returns the change. Pure.
    ///
    /// Deletions are not permanent: a removed type or connector keeps its
    /// values until Exit, in case the change is undone.
    /// </summary>
    public static class ConnectorLoadsReconcile
    {
        /// <summary>
        /// Folds a family's connectors and types into its data. Loses no
        /// values — a connector or type the family no longer has is kept
        /// until Exit.
        /// </summary>
        public static ReconcileResult Full(
            ConnectorLoadsData data,
            IList<FamilyConnectorReading> connectors,
            IList<string> typeNames)
        {
            var result = new ReconcileResult();
            // Data from a newer version is left untouched and reported as unchanged.
            if (data.IsNewerVersion)
            {
                result.Notes.Add("Saved by a newer version of ZentaNo.");
                return result;
            }

            // Changed comes from comparing the serialized data before and after, so rewriting a
            // value with the same value counts as no change.
            string before = PipeSizingJson.Serialize(data);
            Connectors(data, connectors, true, result);
            Types(data, typeNames, result);
            result.Changed = PipeSizingJson.Serialize(data) != before;
            return result;
        }

        /// <summary>
        /// Folds a family's connectors into its data. Loses nothing: a
        /// connector the family no longer has is kept, marked deleted,
        /// until Exit.
        /// </summary>
        public static ReconcileResult Connectors(ConnectorLoadsData data, IList<FamilyConnectorReading> connectors,
            bool full, ReconcileResult result = null)
        {
            // Full passes its own result, so notes from both steps gather in one place. Changed is
            // ORed at the end so an earlier true is kept.
            result = result ?? new ReconcileResult();
            string before = PipeSizingJson.Serialize(data);

            // Pair each declared connector with the record holding its element id.
            var paired = new Dictionary<FamilyConnectorReading, ConnectorRecord>();
            foreach (var reading in connectors)
            {
                // Deleted records are searched too, so a connector whose id is back keeps its
                // values.
                var record = data.Connectors.FirstOrDefault(c => c.ElementId == reading.ElementId);
                if (record != null)
                    paired[reading] = record;
            }

            var descriptions = new Dictionary<FamilyConnectorReading, string>();
            if (full)
            {
                // Names held by records not paired by id, which a new name
                // must avoid.
                var taken = new HashSet<string>(
                    data.Connectors.Where(r => !paired.ContainsValue(r))
                        .Select(r => ConnectorLoadNames.ConnectorKey(r.Description)));
                // Names given this pass, which keep every connector's name
                // distinct.
                var reserved = new HashSet<string>();
                // Paired connectors first, so they keep their names.
                var order = connectors.Where(paired.ContainsKey).OrderBy(r => r.ElementId)
                    .Concat(connectors.Where(r => !paired.ContainsKey(r)).OrderBy(r => r.ElementId));
                foreach (var reading in order)
                {
                    string description = reading.Description?.Trim();
                    // The key is taken from the declared name. Renamed connectors are reserved
                    // under their final name below.
                    string key = ConnectorLoadNames.ConnectorKey(description);
                    if (reading.DescriptionReadOnly)
                    {
                        // The name is set by a family parameter: one that is
                        // empty, differs between types or is already used
                        // cannot be told apart.
                        if (string.IsNullOrEmpty(description) || reading.DescriptionVaries
                            || reserved.Contains(key))
                        {
                            // An unkeyable connector gets no entry in descriptions. It is then
                            // neither paired by name nor added, and a record it holds by id is
                            // left as it is.
                            result.Unkeyable.Add(reading.ElementId);
                            string which = string.IsNullOrEmpty(description)
                                ? "A " + SystemName(reading.System) + " connector"
                                : "\"" + description + "\"";
                            string why = string.IsNullOrEmpty(description) ? "is empty"
                                : reading.DescriptionVaries ? "differs between types"
                                : "is used by another connector";
                            result.Notes.Add(which + ": its description is set by a family parameter and "
                                             + why + ", so it can't be told apart in a project and has no values.");
                            continue;
                        }
                    }
                    else if (string.IsNullOrEmpty(description))
                    {
                        // For example, an unnamed cold water connector becomes "Cold Water", or
                        // "Cold Water 2" where that name is taken.
                        description = Unique(DefaultDescription(reading.System), taken, reserved, false);
                        result.NewDescriptions[reading.ElementId] = description;
                        result.Notes.Add($"A {SystemName(reading.System)} connector with no description was named \"{description}\".");
                    }
                    else if (reserved.Contains(key))
                    {
                        // A second "Sink" becomes "Sink 2", or "Sink 3" where "Sink 2" is taken.
                        string renamed = Unique(description, taken, reserved, true);
                        result.NewDescriptions[reading.ElementId] = renamed;
                        result.Notes.Add($"A second connector named \"{description}\" was renamed \"{renamed}\".");
                        description = renamed;
                    }
                    // The final name is reserved, so later connectors avoid it.
                    reserved.Add(ConnectorLoadNames.ConnectorKey(description));
                    descriptions[reading] = description;
                }

                // Nothing paired by id, yet the records hold ids: the ids have
                // all changed, so the pairing by name below is not a redraw.
                bool idsAllChanged = paired.Count == 0 && connectors.Count > 0
                    && data.LiveConnectors.Any(r => r.ElementId != null);

                // A connector not paired by id takes the unpaired record of
                // the same name.
                var unclaimed = new List<FamilyConnectorReading>();
                // Only connectors given a description this pass can adopt a record by name.
                foreach (var reading in connectors.Where(r => !paired.ContainsKey(r) && descriptions.ContainsKey(r)))
                {
                    string description = descriptions[reading];
                    // Any record not yet paired can be adopted, deleted ones included. The first
                    // match by name wins.
                    var adopted = data.Connectors.FirstOrDefault(r =>
                        !paired.ContainsValue(r) && ConnectorLoadNames.SameConnector(r.Description, description));
                    if (adopted != null)
                    {
                        adopted.ElementId = reading.ElementId;
                        paired[reading] = adopted;
                        // When the ids have all changed, no note is added, since the connector was
                        // not drawn again.
                        if (!idsAllChanged) result.Notes.Add($"\"{description}\" was deleted and drawn again: its values are kept.");
                    }
                    else unclaimed.Add(reading);
                }

                // Where the ids have all changed and a system has one
                // unclaimed connector and one free record, they are paired.
                if (idsAllChanged)
                {
                    foreach (var system in unclaimed.Select(r => r.System).Distinct().ToList())
                    {
                        var fresh = unclaimed.Where(r => r.System == system).ToList();
                        var free = data.LiveConnectors.Where(r => r.System == system && !paired.ContainsValue(r)).ToList();
                        // Anything other than one connector and one record in a system is left to
                        // be added as new.
                        if (fresh.Count == 1 && free.Count == 1)
                        {
                            free[0].ElementId = fresh[0].ElementId;
                            paired[fresh[0]] = free[0];
                            unclaimed.Remove(fresh[0]);
                        }
                    }
                }

                // Connectors still unclaimed get new records under their final descriptions.
                foreach (var reading in unclaimed)
                    paired[reading] = data.AddConnector(reading.ElementId, descriptions[reading], reading.System);
            }
            else
            {
                // Only the descriptions are taken.
                foreach (var reading in connectors)
                    descriptions[reading] = reading.Description?.Trim();
            }

            foreach (var pair in paired)
            {
                var record = pair.Value;
                // A connector with no description leaves its record unchanged. In the non-full
                // pass this includes blank declared names.
                if (!descriptions.TryGetValue(pair.Key, out string description) || string.IsNullOrEmpty(description)) continue;
                if (record.Deleted) record.Deleted = false;
                // No rename note is added where the record had no description before.
                if (!ConnectorLoadNames.SameConnector(record.Description, description) && !string.IsNullOrEmpty(record.Description))
                    result.Notes.Add($"\"{record.Description}\" was renamed \"{description}\".");
                record.Description = description;
                record.System = pair.Key.System;
            }

            // Records no declared connector was paired with are marked deleted.
            foreach (var record in data.Connectors.Where(r => !r.Deleted && !paired.ContainsValue(r)))
            {
                // Records that are already deleted are skipped, so the note is not repeated on
                // each reconcile.
                record.Deleted = true;
                result.Notes.Add($"\"{record.Description}\" was deleted. Its values are kept until Exit, in case the delete is undone.");
            }
            // The OR keeps a Changed already set by Full.
            result.Changed |= PipeSizingJson.Serialize(data) != before;
            return result;
        }

        private static void Types(ConnectorLoadsData data, IList<string> typeNames, ReconcileResult result)
        {
            foreach (var name in typeNames)
            {
                // A name with no live type first revives a deleted type of that name, so an undone
                // delete is not counted as an addition below.
                if (data.Type(name) == null)
                {
                    var gone = data.Types.FirstOrDefault(t => t.Deleted && ConnectorLoadNames.SameType(t.Name, name));
                    if (gone != null)
                        gone.Deleted = false;
                }
            }

            var added = typeNames.Where(n => data.Type(n) == null).ToList();
            var removed = data.LiveTypes.Where(t => !typeNames.Any(n => ConnectorLoadNames.SameType(n, t.Name))).ToList();
            // One added and one removed name is taken as a rename, and the values move with it.
            // For example, {A, B} becoming {A, C} renames B to C.
            if (added.Count == 1 && removed.Count == 1)
            {
                result.Notes.Add($"Type \"{removed[0].Name}\" was renamed \"{added[0]}\".");
                removed[0].Name = added[0];
            }
            else
            {
                foreach (var type in removed)
                {
                    type.Deleted = true;
                    result.Notes.Add($"Type \"{type.Name}\" is no longer in the family. Its values are kept until Exit.");
                }
                foreach (var name in added)
                    data.AddType(name);
            }
        }

        /// <summary>
        /// Applies a change in a family's type names: a single rename moves
        /// the values with the name; otherwise removed types are marked
        /// deleted, and added ones are restored or duplicated.
        /// </summary>
        public static List<string> ApplyTypeChange(ConnectorLoadsData data, IList<string> before,
                                                   IList<string> after, string currentBefore)
        {
            var notes = new List<string>();
            // Type names compare case-sensitively here, so a change of case alone counts as a
            // rename.
            var removed = before.Where(b => !after.Any(a => ConnectorLoadNames.SameType(a, b))).ToList();
            var added = after.Where(a => !before.Any(b => ConnectorLoadNames.SameType(a, b))).ToList();
            if (removed.Count == 1 && added.Count == 1)
            {
                // A rename: the values stay with the type.
                var type = data.Type(removed[0]);
                // Where the old name has no live type, nothing is renamed and no note is added.
                if (type != null)
                {
                    // A deleted type already holding the new name is dropped, so the renamed type
                    // is the only record of that name.
                    data.Types.RemoveAll(t => t.Deleted && ConnectorLoadNames.SameType(t.Name, added[0]));
                    type.Name = added[0];
                    notes.Add($"Type \"{removed[0]}\" was renamed \"{added[0]}\".");
                }
                return notes;
            }

            foreach (var name in removed)
            {
                var type = data.Type(name);
                if (type != null)
                {
                    type.Deleted = true;
                    notes.Add($"Type \"{name}\" was deleted. Its values are kept until Exit.");
                }
            }
            foreach (var name in added)
            {
                // A name that already has a live type needs nothing.
                if (data.Type(name) != null) continue;
                // A type deleted earlier in this session is back, with its values.
                var deleted = data.Types.FirstOrDefault(t => t.Deleted && ConnectorLoadNames.SameType(t.Name, name));
                if (deleted != null)
                {
                    deleted.Deleted = false;
                    notes.Add($"Type \"{name}\" is back, with its values.");
                    continue;
                }
                // A single new type is duplicated from the current one.
                var basis = removed.Count == 0 && added.Count == 1 ? data.Type(currentBefore) : null;
                if (basis != null)
                {
                    data.Types.Add(basis.CopyAs(name));
                    notes.Add($"Type \"{name}\" was duplicated from \"{basis.Name}\", with its values.");
                }
            }
            return notes;
        }

        /// <summary>
        /// The water systems get short names. Other systems use SystemName, for example
        /// "FireProtectWet" becomes "Fire Protect Wet".
        /// </summary>
        public static string DefaultDescription(string system)
        {
            switch (system)
            {
                case "DomesticColdWater": return "Cold Water";
                case "DomesticHotWater": return "Hot Water";
                default: return SystemName(system);
            }
        }

        /// <summary>The system name with a space before each new word.</summary>
        public static string SystemName(string system)
        {
            // A missing system reads as "Pipe".
            if (string.IsNullOrEmpty(system)) return "Pipe";
            var chars = new System.Text.StringBuilder();
            for (int i = 0; i < system.Length; i++)
            {
                // A space goes only before a capital that follows a non-capital, so a run of
                // capitals stays joined: "DomesticHotWater" becomes "Domestic Hot Water" and
                // "HVACPipe" stays "HVACPipe".
                if (i > 0 && char.IsUpper(system[i]) && !char.IsUpper(system[i - 1]))
                    chars.Append(' ');
                chars.Append(system[i]);
            }
            return chars.ToString();
        }

        private static string Unique(string name, HashSet<string> taken, HashSet<string> reserved, bool numbered)
        {
            bool free(string n) => !taken.Contains(ConnectorLoadNames.ConnectorKey(n))
                && !reserved.Contains(ConnectorLoadNames.ConnectorKey(n));
            // An unnumbered name is kept as it is where free. Numbering starts at 2 and rises
            // until a free name is found.
            if (!numbered && free(name)) return name;
            for (int i = 2; ; i++)
            {
                var candidate = $"{name} {i}";
                if (free(candidate)) return candidate;
            }
        }
    }
}
