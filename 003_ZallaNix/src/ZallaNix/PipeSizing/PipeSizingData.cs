using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
namespace ZallaNix.PipeSizing {
/// <summary>A pipe's sizing settings.</summary>
public class PipeSizingPipeData {
 /// <summary>The sizing table the size was picked in — null falls back to the system type's own.</summary>
 public string SizingTableId;
 /// <summary>The size was picked by hand. False sizes the pipe from the loads.</summary>
 public bool SizeLocked;
 /// <summary>A hot line that carries recirculation.</summary>
 public bool Recirculation;
 /// <summary>
 /// Newtonsoft's ShouldSerialize convention: Recirculation is written only when true.
 /// </summary>
 public bool ShouldSerializeRecirculation() => Recirculation;
 [JsonIgnore] public bool HasSettings => SizingTableId != null || SizeLocked || Recirculation;
 /// <summary>Every setting back to its default.</summary>
 [JsonIgnore] public bool IsEmpty => !HasSettings && Loads == null && BaseLoad == null;
 /// <summary>Copies this pipe's own settings onto <paramref name="section"/>.</summary>
 public void ApplyTo(PipeSection section) {
  // Only the table and the lock are copied. Recirculation and the loads stay with this object.
  section.SizingTableId = SizingTableId;
  section.SizeLocked = SizeLocked;
 }

 /// <summary>
 /// A new object starts at the current version. Reading JSON overwrites it with the stored one,
 /// upgraded.
 /// </summary>
 public int Version = CurrentVersion;

 /// <summary>The loads the connectors brought when this size was worked out, in load categories
 /// order.</summary>
 public List<PipeSizingLoad> Loads;
 /// <summary>A non-fixture system's supply, typed in.</summary>
 public double? BaseLoad;

 public string ToJson() => PipeSizingJson.Serialize(this);
 public static PipeSizingPipeData FromJson(string json) =>
  PipeSizingJson.Deserialize<PipeSizingPipeData>(json, Upgrades, "pipe's sizing data") ?? new PipeSizingPipeData();
 public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);
 /// <summary>
 /// Step i upgrades JSON from version i to i+1. Appending a step raises CurrentVersion by one; with
 /// none it is 1.
 /// </summary>
 public static readonly PipeSizingJson.UpgradeStep[] Upgrades = new PipeSizingJson.UpgradeStep[] { };
}
public class PipeSizingLoad { public string Category; public double Value; }
public static class PipeSizingJson {
 public delegate void UpgradeStep(JObject json);
 /// <summary>Camel-case names, enums as camel-case text, and a property left out rather than
 /// written as null.</summary>
 static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
  ContractResolver = new CamelCasePropertyNamesContractResolver(),
  Converters = { new StringEnumConverter { CamelCaseText = true } },
  NullValueHandling = NullValueHandling.Ignore,
  Formatting = Formatting.None,
 };

 public static string Serialize(object data) => JsonConvert.SerializeObject(data, Settings);

 /// <summary>Number of upgrade steps a document type has today.</summary>
 public static int CurrentVersion(UpgradeStep[] steps) => steps.Length + 1;

 /// <summary>
 /// A missing, null, zero or negative version reads as 1.
 /// </summary>
 static int VersionOf(JObject json) => Math.Max(1, json.Value<int?>("version") ?? 1);

 /// <summary>Parses with the same rules every time — date-like strings stay strings.</summary>
 static JObject Parse(string json) {
  // Without this, date-like strings would be turned into dates and written back differently.
  using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
  return JObject.Load(reader);
 }

 /// <summary>Parses it to the JObject; null if it is blank.</summary>
 public static JObject ParseObject(string json) => string.IsNullOrWhiteSpace(json) ? null : Parse(json);
 /// <summary>Converting a token with the shared settings.</summary>
 public static T ToObject<T>(JToken token) => token.ToObject<T>(JsonSerializer.Create(Settings));
 /// <summary>
 /// A round trip through JSON. A null member is left out, so it comes back as its field
 /// initializer.
 /// </summary>
 public static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(Serialize(value), Settings);

 static T Read<T>(JObject json, int version, UpgradeStep[] steps) {
  // Version 1 with two steps, so current 3, runs steps[0] then steps[1] on the JSON in place.
  for (int at = version; at < CurrentVersion(steps); at++) steps[at - 1](json);
  if (version < CurrentVersion(steps)) json["version"] = CurrentVersion(steps);
  return ToObject<T>(json);
 }

 /// <summary>Reads a data entity's JSON into <typeparamref name="T"/>. Upgrades it to the
 /// current version first; throws if it was saved by a newer one.</summary>
 public static T Deserialize<T>(string json, UpgradeStep[] steps, string what) where T : class {
  if (string.IsNullOrWhiteSpace(json)) return null;
  try {
   var o = Parse(json);
   int version = VersionOf(o);
   if (version > CurrentVersion(steps))
    throw new InvalidOperationException($"The {what} was saved by a newer version of AeroAquaBIM. Update to use it.");
   return Read<T>(o, version, steps);
  } catch (JsonException ex) { throw new InvalidOperationException("The " + what + " can't be read: " + ex.Message, ex); }
 }

 /// <summary>Reads any version, for keeping as-is.</summary>
 public static T DeserializeAnyVersion<T>(string json, UpgradeStep[] steps, string what, out bool newer) where T : class {
  newer = false;
  if (string.IsNullOrWhiteSpace(json)) return null;
  try {
   var o = Parse(json);
   int version = VersionOf(o);
   newer = version > CurrentVersion(steps);
   // Newer JSON is read without any upgrade step. The caller learns this through the newer flag.
   return newer ? ToObject<T>(o) : Read<T>(o, version, steps);
  } catch (JsonException ex) { throw new InvalidOperationException("The " + what + " can't be read: " + ex.Message, ex); }
 }
}
}
