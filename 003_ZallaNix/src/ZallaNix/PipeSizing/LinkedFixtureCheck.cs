/*
 * Checks linked fixtures against a stored snapshot, and holds the connector load data that pipe
 * sizing keeps for family types and for single fixtures. LinkedFixtureCheck picks a mapping row
 * for a linked family and type. It places a StandIn from that row with StandInFor, recovers a row
 * from a stored placement with RelativeMapping, and reports drift with Compare and LinkMoved
 * against fixed tolerances. LoadValues keeps a name-keyed number or a name-keyed parameter name
 * for the totals and for each connector id, and the two converters write these as flat JSON
 * objects. ConnectorLoadsData (family connectors plus TypeRecord entries) and
 * ConnectorLoadsInstanceData (one fixture) go to and from JSON through PipeSizingJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.PipeSizing
{
    public static class LinkedFixtureCheck
    {
        /// <summary>
        /// Distance tolerance of 1/12 ≈ 0.0833 units; a point counts as moved only when it is
        /// strictly farther than this.
        /// </summary>
        public const double MovedTolFt = 1.0 / 12.0;
        /// <summary>
        /// Angle tolerance in degrees; AngleDifference must strictly exceed it, so a 1.0° turn is
        /// not reported.
        /// </summary>
        public const double RotatedTolDeg = 1.0;
        public const double NearbyFt = 2.0;

        /// <summary>
        /// Prefers a row that names both the family and this exact type over a family-only row
        /// whose LinkedType is empty. Example: with rows (F, "") and (F, "T1"), a query for (F, "
        /// t1") returns the second row, since SameName trims and ignores case.
        /// </summary>
        public static FixtureMappingRow MappingFor(IEnumerable<FixtureMappingRow> rows, string family, string type)
        {
            // Without a family no row can match, so the rows are not searched.
            if (string.IsNullOrEmpty(family)) return null;
            // Materialises the sequence once, because it is searched twice below.
            var list = rows as IList<FixtureMappingRow> ?? rows.ToList();
            return list.FirstOrDefault(r => SameName(r.LinkedFamily, family) && !string.IsNullOrEmpty(r.LinkedType) && SameName(r.LinkedType, type))
                ?? list.FirstOrDefault(r => SameName(r.LinkedFamily, family) && string.IsNullOrEmpty(r.LinkedType));
        }

        public static bool SameName(string a, string b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// Угол между двумя, 0–180: симметричен, 180 и 181 — разница в градус.
        public static double AngleDifference(double a, double b)
        {
            // Both angles are brought into [0, 360) first. Example: a = −10 gives 350 and b = 10
            // stays 10, so d = 340, which is folded to 360 − 340 = 20.
            var d = Math.Abs(Normalize(a) - Normalize(b));
            return d > 180 ? 360 - d : d;
        }

        public static double Normalize(double degrees)
        {
            // In C# the remainder keeps the dividend's sign: −10 % 360 is −10, which is shifted to
            // 350, and 720.5 gives 0.5.
            var n = degrees % 360;
            return n < 0 ? n + 360 : n;
        }

        /// <summary>
        /// Заглушка там, где смонтирована связанная деталь, с отступом и поворотом
        /// правила: смещение — в системе детали, зеркало его переворачивает.
        /// </summary>
        public static FixturePlacement StandInFor(FixturePlacement linked, LinkPlacement link, FixtureMappingRow row)
        {
            // A missing row means no offset, no extra rotation, and null Family and Type on the
            // result.
            var offset = row?.Offset ?? new Point3();
            // (fx, fy) is the fixture's local X axis and (bx, by) its local Y axis, both turned by
            // the fixture's own rotation in link coordinates. Example: at 90°, an offset of (1, 0)
            // moves the point by (0, 1), and an offset of (0, 1) moves it by (−1, 0).
            var angle = linked.Rotation * Math.PI / 180;
            var bx = -Math.Sin(angle);
            var by = Math.Cos(angle);
            var fx = Math.Cos(angle);
            var fy = Math.Sin(angle);
            // Mirroring flips only the local X axis, so at 90° the offset (1, 0) lands at (0, −1)
            // instead of (0, 1).
            if (linked.Mirrored) { fx = -fx; fy = -fy; }
            // The Z offset is added unrotated, and the point is passed through link.ToHost only
            // after the offset has been applied in link coordinates.
            var point = new Point3(
                linked.Point.X + offset.X * fx + offset.Y * bx,
                linked.Point.Y + offset.X * fy + offset.Y * by,
                linked.Point.Z + offset.Z);
            // The result's rotation is the sum of the fixture, link and row rotations, normalised
            // to [0, 360).
            return new FixturePlacement
            {
                Family = row?.StandIn?.Family,
                Type = row?.StandIn?.Type,
                Point = link.ToHost(point),
                Rotation = Normalize(linked.Rotation + link.Rotation + (row?.Rotation ?? 0)),
            };
        }

        /// <summary>Обратная к StandInFor: куда встала заглушка — в смещении и повороте по отношению к детали.</summary>
        public static FixtureMappingRow RelativeMapping(LinkedFixtureData stored)
        {
            // When any point or the link transform is missing, a row with the class's default
            // values is returned.
            if (stored?.Linked?.Point == null || stored.StandIn?.Point == null || stored.LinkTransform == null)
                return new FixtureMappingRow();
            // Unlike StandInFor, the work is done in host coordinates. The fixture point goes to
            // the host first, and its rotation is combined with the link rotation.
            var point = stored.LinkTransform.ToHost(stored.Linked.Point);
            var linkedRot = stored.Linked.Rotation + stored.LinkTransform.Rotation;
            var angle = linkedRot * Math.PI / 180;
            var bx = -Math.Sin(angle);
            var by = Math.Cos(angle);
            var fx = Math.Cos(angle);
            var fy = Math.Sin(angle);
            // The same axes as in StandInFor are used, mirrored the same way, so projecting onto
            // them undoes the forward step.
            if (stored.Linked.Mirrored) { fx = -fx; fy = -fy; }
            var dx = stored.StandIn.Point.X - point.X;
            var dy = stored.StandIn.Point.Y - point.Y;
            // dx and dy are projected onto the X and Y axes. Example: at 90° with the StandIn at
            // point + (0, 1), X = 0·0 + 1·1 = 1 and Y = 0·(−1) + 1·0 = 0, so the offset is (1, 0).
            // The rotation difference is not normalised, so 10 − 350 gives −340.
            return new FixtureMappingRow
            {
                Offset = new Point3(dx * fx + dy * fy, dx * bx + dy * by,
                    stored.StandIn.Point.Z - point.Z),
                Rotation = stored.StandIn.Rotation - linkedRot,
            };
        }

        /// <summary>Что можно сказать о связанной детали и заглушке по сравнению со снимком.</summary>
        public static List<string> Compare(LinkedFixtureData stored, FixturePlacement linkedNow, FixturePlacement standInNow)
        {
            var problems = new List<string>();
            // A deleted fixture yields only "deleted" for its own part, but the StandIn check
            // below still runs. An empty list means nothing drifted.
            if (linkedNow == null)
            {
                problems.Add("deleted");
            }
            else if (stored.Linked != null)
            {
                if (stored.Linked.Point != null && linkedNow.Point != null
                    && stored.Linked.Point.DistanceTo(linkedNow.Point) > MovedTolFt)
                    problems.Add("moved");
                // A mirror flip is reported as "rotated" even when the angle is unchanged.
                // Example: 359.8° stored against 0.5° now differs by 0.7°, so it is not reported.
                if (AngleDifference(stored.Linked.Rotation, linkedNow.Rotation) > RotatedTolDeg
                    || stored.Linked.Mirrored != linkedNow.Mirrored)
                    problems.Add("rotated");
                // Family and type are compared trimmed and case-insensitively, so a change of case
                // alone is not reported.
                if (!SameName(stored.Linked.Family, linkedNow.Family) || !SameName(stored.Linked.Type, linkedNow.Type))
                    problems.Add("typeChanged");
            }
            // "standInMoved" needs both the stored and the current StandIn point, so a StandIn
            // that is missing now adds nothing here.
            if (stored.StandIn?.Point != null && standInNow?.Point != null
                && (stored.StandIn.Point.DistanceTo(standInNow.Point) > MovedTolFt
                    || AngleDifference(stored.StandIn.Rotation, standInNow.Rotation) > RotatedTolDeg))
                problems.Add("standInMoved");
            return problems;
        }

        public static bool LinkMoved(LinkPlacement stored, LinkPlacement now)
        {
            // Without an origin on either side, no move can be measured and false is returned.
            if (stored?.Origin == null || now?.Origin == null) return false;
            return stored.Origin.DistanceTo(now.Origin) > MovedTolFt
                || AngleDifference(stored.Rotation, now.Rotation) > RotatedTolDeg;
        }
    }

    /// Словарь имя → значение, где имя не важно по регистру.
    [JsonConverter(typeof(NamedValuesConverter))]
    public class NamedValues : Dictionary<string, double>
    {
        /// <summary>
        /// Keys are matched ordinal and case-insensitive, so "A" and "a" share one entry.
        /// </summary>
        public NamedValues() : base(StringComparer.OrdinalIgnoreCase) { }
        public NamedValues(IEnumerable<KeyValuePair<string, double>> values) : this()
        {
            // Goes through the indexer, not Set, so copied names and values are kept exactly as
            // given.
            foreach (var kv in values) this[kv.Key] = kv.Value;
        }

        public double? Get(string name)
        {
            // A name that Clean turns into null finds nothing.
            name = ConnectorLoadNames.Clean(name);
            return name != null && TryGetValue(name, out var v) ? v : (double?)null;
        }

        /// null снимает параметр, 0 — его значение.
        public void Set(string name, double? value)
        {
            name = ConnectorLoadNames.Clean(name);
            if (name == null) return;
            // Values are stored as absolute values, so −3 is kept as 3.
            value = ConnectorLoadsData.Clean(value);
            // An existing key that ConnectorLoadNames.SameName accepts keeps its original spelling
            // and receives the new value.
            var existing = Keys.FirstOrDefault(k => ConnectorLoadNames.SameName(k, name));
            if (!value.HasValue)
            {
                if (existing != null) Remove(existing);
                return;
            }
            // A value of 0 is stored as a real entry; only null removes one.
            this[existing ?? name] = value.Value;
        }

        [JsonIgnore]
        public bool IsEmpty => Count == 0;

        public NamedValues Copy() => new NamedValues(this);
    }

    public class NamedValuesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(NamedValues);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives back null, not an empty dictionary.
            if (reader.TokenType == JsonToken.Null) return null;
            // Fills the existing instance when the serializer passes one in.
            var result = existingValue as NamedValues ?? new NamedValues();
            foreach (var p in JObject.Load(reader).Properties())
            {
                // Only integer and float properties are kept, and other tokens are skipped
                // silently. Values are written directly, bypassing Set, so names are not cleaned
                // and negative values stay negative.
                if (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                    result[p.Name] = p.Value.Value<double>();
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var kv in (NamedValues)value)
            {
                writer.WritePropertyName(kv.Key);
                writer.WriteValue(kv.Value);
            }
            writer.WriteEndObject();
        }
    }

    public class ConnectorRecord
    {
        public int Id;
        public long? ElementId;
        public string Description;
        public string System;
        /// <summary>
        /// Deleted and MinimumSize are left out of the JSON while they are false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Deleted;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MinimumSize;

        /// <summary>
        /// Exact, case-sensitive comparison with "Vent".
        /// </summary>
        [JsonIgnore]
        public bool IsVent => System == "Vent";
    }

    [JsonConverter(typeof(NamedParametersConverter))]
    public class NamedParameters : Dictionary<string, string>
    {
        public NamedParameters() : base(StringComparer.OrdinalIgnoreCase) { }

        public string Get(string name)
        {
            name = ConnectorLoadNames.Clean(name);
            return name != null && TryGetValue(name, out var v) ? v : null;
        }

        public void Set(string name, string parameter)
        {
            name = ConnectorLoadNames.Clean(name);
            if (name == null) return;
            // As in NamedValues.Set, a matching existing key keeps its spelling. A null, empty or
            // whitespace parameter removes the entry.
            var existing = Keys.FirstOrDefault(k => ConnectorLoadNames.SameName(k, name));
            if (string.IsNullOrWhiteSpace(parameter))
            {
                if (existing != null) Remove(existing);
                return;
            }
            // Stored trimmed, so " P " becomes "P".
            this[existing ?? name] = parameter.Trim();
        }

        public NamedParameters Copy()
        {
            var copy = new NamedParameters();
            // The dictionary is filled entry by entry, which keeps keys as written rather than
            // passing them through Set.
            foreach (var kv in this) copy[kv.Key] = kv.Value;
            return copy;
        }
    }

    public class NamedParametersConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(NamedParameters);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var result = existingValue as NamedParameters ?? new NamedParameters();
            foreach (var p in JObject.Load(reader).Properties())
            {
                // Only string properties are read back; numbers and other tokens are dropped.
                if (p.Value.Type == JTokenType.String)
                    result[p.Name] = p.Value.Value<string>();
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var kv in (NamedParameters)value)
            {
                writer.WritePropertyName(kv.Key);
                writer.WriteValue(kv.Value);
            }
            writer.WriteEndObject();
        }
    }

    public class LoadSource
    {
        public double? Value;
        public string Parameter;

        /// <summary>
        /// Neither a number nor a parameter name is set.
        /// </summary>
        public bool IsNone => !Value.HasValue && Parameter == null;

        /// <summary>
        /// Parameter names compare ordinally and case-sensitively. Two absent values are equal, and
        /// present values are compared with FixtureLoadsEdit.SameValue.
        /// </summary>
        public bool Same(LoadSource other)
            => other != null && string.Equals(Parameter, other.Parameter, StringComparison.Ordinal)
            && Value.HasValue == other.Value.HasValue
            && (!Value.HasValue || FixtureLoadsEdit.SameValue(Value, other.Value));
    }

    public class LoadValues
    {
        /// <summary>
        /// Connector entries are keyed by TypeRecord.Key, the invariant string of the connector id,
        /// such as "12".
        /// </summary>
        public NamedValues Totals = new NamedValues();
        public Dictionary<string, NamedValues> Connectors = new Dictionary<string, NamedValues>();
        public NamedParameters TotalParameters = new NamedParameters();
        public Dictionary<string, NamedParameters> ConnectorParameters = new Dictionary<string, NamedParameters>();

        /// <summary>
        /// Empty parameter maps are left out of the JSON.
        /// </summary>
        public bool ShouldSerializeTotalParameters() => TotalParameters != null && TotalParameters.Count > 0;
        public bool ShouldSerializeConnectorParameters() => ConnectorParameters != null && ConnectorParameters.Count > 0;

        public NamedValues ValuesFor(int connectorId)
        {
            // Gives null when the connector has no values, which callers handle with ?.
            Connectors.TryGetValue(TypeRecord.Key(connectorId), out var v);
            return v;
        }

        public NamedParameters ParametersFor(int connectorId)
        {
            NamedParameters p = null;
            ConnectorParameters?.TryGetValue(TypeRecord.Key(connectorId), out p);
            return p;
        }

        /// <summary>
        /// A null connector id addresses the totals. A plain int argument binds to the overload
        /// below.
        /// </summary>
        public double? Get(int? connectorId, string name) => (connectorId == null ? Totals : ValuesFor(connectorId.Value))?.Get(name);

        public double? Get(int connectorId, string name) => ValuesFor(connectorId)?.Get(name);

        public string Parameter(int? connectorId, string name) => (connectorId == null ? TotalParameters : ParametersFor(connectorId.Value))?.Get(name);

        public LoadSource Source(int? connectorId, string name)
            => new LoadSource { Value = Get(connectorId, name), Parameter = Parameter(connectorId, name) };

        public void Set(int? connectorId, string name, double? value)
        {
            // A name holds either a value or a parameter, so setting a value first clears any
            // parameter under the same name.
            SetParameterOnly(connectorId, name, null);
            if (connectorId == null)
            {
                Totals.Set(name, value);
                return;
            }
            var key = TypeRecord.Key(connectorId.Value);
            // A connector entry is created on demand and removed again once it is empty, so no
            // empty maps are left behind.
            if (!Connectors.TryGetValue(key, out var values)) values = new NamedValues();
            values.Set(name, value);
            if (values.IsEmpty) Connectors.Remove(key);
            else Connectors[key] = values;
        }

        /// <summary>
        /// Lets int callers reach the nullable overload without recursing into this one.
        /// </summary>
        public void Set(int connectorId, string name, double? value) => Set((int?)connectorId, name, value);

        public void SetParameter(int? connectorId, string name, string parameter)
        {
            // Clears the value first, keeping a name to either a value or a parameter, never both.
            Set(connectorId, name, null);
            SetParameterOnly(connectorId, name, parameter);
        }

        public void SetSource(int? connectorId, string name, LoadSource source)
        {
            // A parameter wins over a value. A null source or a LoadSource that IsNone clears the
            // name.
            if (source?.Parameter != null) SetParameter(connectorId, name, source.Parameter);
            else Set(connectorId, name, source?.Value);
        }

        private void SetParameterOnly(int? connectorId, string name, string parameter)
        {
            // The parameter maps are null-checked and created on demand here, as in the other
            // members that read them.
            if (connectorId == null)
            {
                (TotalParameters ?? (TotalParameters = new NamedParameters())).Set(name, parameter);
                return;
            }
            if (ConnectorParameters == null) ConnectorParameters = new Dictionary<string, NamedParameters>();
            var key = TypeRecord.Key(connectorId.Value);
            if (!ConnectorParameters.TryGetValue(key, out var parameters)) parameters = new NamedParameters();
            parameters.Set(name, parameter);
            // Empty per-connector parameter maps are dropped, matching how Set handles values.
            if (parameters.Count == 0) ConnectorParameters.Remove(key);
            else ConnectorParameters[key] = parameters;
        }

        public List<string> Names(int? connectorId)
        {
            var names = new List<string>();
            // Value names come first and parameter names after, deduplicated with
            // ConnectorLoadNames.SameName and kept in the order of first appearance.
            foreach (var name in (connectorId == null ? Totals?.Keys : ValuesFor(connectorId.Value)?.Keys)
                ?? Enumerable.Empty<string>())
            {
                if (!names.Any(n => ConnectorLoadNames.SameName(n, name))) names.Add(name);
            }
            foreach (var name in (connectorId == null ? TotalParameters?.Keys : ParametersFor(connectorId.Value)?.Keys)
                ?? Enumerable.Empty<string>())
            {
                if (!names.Any(n => ConnectorLoadNames.SameName(n, name))) names.Add(name);
            }
            return names;
        }

        public bool IsEmptyFor(int? connectorId) => Names(connectorId).Count == 0;

        /// <summary>
        /// True when any connector has at least one value or parameter; the totals are not counted.
        /// </summary>
        [JsonIgnore]
        public bool HasConnectorValues
            => Connectors.Values.Any(v => !v.IsEmpty)
            || ConnectorParameters?.Values.Any(p => p.Count > 0) == true;

        /// <summary>
        /// Empty means no total values, no total parameters and no connector entries.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Totals.IsEmpty && (TotalParameters?.Count ?? 0) == 0 && !HasConnectorValues;

        /// <summary>
        /// Переименовывает имя нагрузки во всех записях, к которым оно применимо.
        /// Возвращает, сколько значений затронуто; если конечное имя уже есть в записи,
        /// запись не трогается, а счётчик совпадений растёт.
        /// </summary>
        public int RenameName(string from, string to, Func<int?, bool> applies, ref int collisions)
        {
            var changed = 0;
            // The totals are passed to applies as a null id.
            if (applies(null))
            {
                changed += Rename(Totals, from, to, ref collisions);
                if (TotalParameters != null) changed += Rename(TotalParameters, from, to, ref collisions);
            }
            foreach (var kv in Connectors)
            {
                // Keys that do not parse as invariant integers are skipped.
                if (!int.TryParse(kv.Key, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
                if (!applies(id)) continue;
                changed += Rename(kv.Value, from, to, ref collisions);
            }
            foreach (var kv in ConnectorParameters ?? new Dictionary<string, NamedParameters>())
            {
                if (!int.TryParse(kv.Key, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
                if (!applies(id)) continue;
                changed += Rename(kv.Value, from, to, ref collisions);
            }
            return changed;
        }

        private static int Rename<T>(Dictionary<string, T> named, string from, string to, ref int collisions)
        {
            // Finds the key by SameName. If `to` matches `from` itself, for example a change of
            // case only, the check below finds that key and counts a collision.
            var key = named.Keys.FirstOrDefault(k => ConnectorLoadNames.SameName(k, from));
            if (key == null) return 0;
            // Example: renaming A to B in a record that holds A = 2 and B = 1 adds one collision
            // and changes nothing.
            if (named.Keys.Any(k => ConnectorLoadNames.SameName(k, to)))
            {
                collisions++;
                return 0;
            }
            var value = named[key];
            named.Remove(key);
            // The value moves to the cleaned target name, and the old key is removed first.
            named[ConnectorLoadNames.Clean(to)] = value;
            return 1;
        }

        public void RemoveConnector(int connectorId)
        {
            Connectors.Remove(TypeRecord.Key(connectorId));
            ConnectorParameters?.Remove(TypeRecord.Key(connectorId));
        }

        /// Общее копирование под CopyAs: каждая схема свои поля сверх этого берёт сама.
        protected void CopyInto(LoadValues copy)
        {
            // Every map is copied, so edits to the copy do not reach this record. Null parameter
            // maps become empty ones in the copy.
            copy.Totals = Totals.Copy();
            copy.Connectors = Connectors.ToDictionary(c => c.Key, c => c.Value.Copy());
            copy.TotalParameters = TotalParameters?.Copy() ?? new NamedParameters();
            copy.ConnectorParameters = (ConnectorParameters ?? new Dictionary<string, NamedParameters>())
                .ToDictionary(c => c.Key, c => c.Value.Copy());
        }
    }

    public class TypeRecord : LoadValues
    {
        public string Name;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Deleted;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool FlushValve;

        public TypeRecord CopyAs(string name)
        {
            // Deleted is not copied, so the copy always starts out live.
            var copy = new TypeRecord { Name = name, FlushValve = FlushValve };
            CopyInto(copy);
            return copy;
        }

        /// <summary>
        /// Invariant culture keeps keys such as "12" the same on every machine.
        /// </summary>
        public static string Key(int connectorId) => connectorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ConnectorLoadsData
    {
        public const string NewerVersionMessage = "Saved by a newer version of AeroAquaBIM.";

        public int Version = CurrentVersion;
        /// <summary>
        /// Ids come from this counter, which only grows; PurgeDeleted does not reset it, so a
        /// removed id is not issued again.
        /// </summary>
        public int NextConnectorId = 1;
        public List<ConnectorRecord> Connectors = new List<ConnectorRecord>();
        public List<TypeRecord> Types = new List<TypeRecord>();

        [JsonIgnore]
        public bool IsNewerVersion;

        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = System.Array.Empty<PipeSizingJson.UpgradeStep>();
        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);

        /// <summary>
        /// Set up means at least one connector and at least one live type with a connector value or
        /// parameter; totals alone do not count.
        /// </summary>
        [JsonIgnore]
        public bool IsSetUp => Connectors.Count > 0 && Types.Any(t => !t.Deleted && t.HasConnectorValues);

        [JsonIgnore]
        public IEnumerable<ConnectorRecord> LiveConnectors => Connectors.Where(c => !c.Deleted);
        [JsonIgnore]
        public IEnumerable<TypeRecord> LiveTypes => Types.Where(t => !t.Deleted);

        /// <summary>
        /// Searches deleted connectors too. ConnectorByDescription and Type search only live
        /// entries.
        /// </summary>
        public ConnectorRecord Connector(int id) => Connectors.FirstOrDefault(c => c.Id == id);
        public ConnectorRecord ConnectorByDescription(string description)
            => LiveConnectors.FirstOrDefault(c => ConnectorLoadNames.SameConnector(c.Description, description));
        public TypeRecord Type(string name) => LiveTypes.FirstOrDefault(t => ConnectorLoadNames.SameType(t.Name, name));

        public ConnectorRecord AddConnector(long? elementId, string description, string system)
        {
            // Takes the current counter as the id, then advances it.
            var connector = new ConnectorRecord { Id = NextConnectorId++, ElementId = elementId, Description = description, System = system };
            Connectors.Add(connector);
            return connector;
        }

        public TypeRecord AddType(string name)
        {
            var type = new TypeRecord { Name = name };
            Types.Add(type);
            return type;
        }

        /// Имена, встречающиеся в значениях коннекторов системы, в порядке первого появления.
        public List<string> NamesOn(string system)
        {
            var names = new List<string>();
            foreach (var t in LiveTypes)
            {
                // A null system takes every live connector; otherwise the match is exact.
                foreach (var connector in LiveConnectors.Where(c => system == null || c.System == system))
                {
                    foreach (var name in t.Names(connector.Id))
                    {
                        if (!names.Any(n => ConnectorLoadNames.SameName(n, name))) names.Add(name);
                    }
                }
            }
            return names;
        }

        public int RenameValues(string classification, string from, string to, ref int collisions)
        {
            var applies = Applies(classification);
            var changed = 0;
            foreach (var t in Types) changed += t.RenameName(from, to, applies, ref collisions);
            return changed;
        }

        /// <summary>
        /// Totals apply only to the two domestic water classifications. A connector applies when
        /// its System equals the classification, and an unknown id does not apply.
        /// </summary>
        public Func<int?, bool> Applies(string classification)
            => id => id == null
                ? classification == "DomesticColdWater" || classification == "DomesticHotWater"
                : Connector(id.Value)?.System == classification;

        public void PurgeDeleted()
        {
            // Deleted connectors' entries are removed from every type, deleted types included,
            // before the records themselves are dropped.
            foreach (var c in Connectors.Where(c => c.Deleted))
            {
                foreach (var t in Types) t.RemoveConnector(c.Id);
            }
            Connectors.RemoveAll(c => c.Deleted);
            Types.RemoveAll(t => t.Deleted);
        }

        /// <summary>
        /// Null stays null; any other value becomes its absolute value.
        /// </summary>
        public static double? Clean(double? value) => value.HasValue ? Math.Abs(value.Value) : (double?)null;

        public string ToJson()
        {
            // Data read with IsNewerVersion set cannot be written back through this method.
            if (IsNewerVersion)
            {
                throw new InvalidOperationException("The family's connector loads were saved by a newer version of AeroAquaBIM.");
            }
            return PipeSizingJson.Serialize(this);
        }

        /// <summary>
        /// Round-trips through JSON to make a deep copy. It calls Serialize directly, so the
        /// newer-version guard in ToJson is not applied.
        /// </summary>
        public ConnectorLoadsData Clone() => FromJson(PipeSizingJson.Serialize(this));

        public static ConnectorLoadsData FromJson(string json)
        {
            var data = PipeSizingJson.DeserializeAnyVersion<ConnectorLoadsData>(json, Upgrades, "family's connector loads", out var newer);
            // When PipeSizingJson yields null, fresh empty data is returned instead.
            if (data == null) return new ConnectorLoadsData();
            data.IsNewerVersion = newer;
            return data;
        }
    }

    public class ConnectorLoadsInstanceData : LoadValues
    {
        public int Version = CurrentVersion;

        [JsonIgnore]
        public bool IsNewerVersion;

        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = System.Array.Empty<PipeSizingJson.UpgradeStep>();

        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);

        /// <summary>
        /// Connector ids are resolved against the family's connector list, so the family must be
        /// the one these instance values belong to.
        /// </summary>
        public int RenameValues(ConnectorLoadsData family, string classification, string from, string to, ref int collisions)
            => RenameName(from, to, family.Applies(classification), ref collisions);

        public string ToJson()
        {
            if (IsNewerVersion)
            {
                throw new InvalidOperationException("The fixture's connector loads were saved by a newer version of AeroAquaBIM.");
            }
            return PipeSizingJson.Serialize(this);
        }

        public static ConnectorLoadsInstanceData FromJson(string json)
        {
            var data = PipeSizingJson.DeserializeAnyVersion<ConnectorLoadsInstanceData>(json, Upgrades, "fixture's connector loads", out var newer);
            if (data == null) return new ConnectorLoadsInstanceData();
            data.IsNewerVersion = newer;
            return data;
        }

        /// <summary>
        /// Null means not set on this fixture, which is distinct from false.
        /// </summary>
        public bool? FlushValve;

        /// <summary>
        /// A FlushValve that is set keeps the data from counting as empty, even with no loads.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => base.IsEmpty && FlushValve == null;
    }
}
