/*
 * Snapshots one dialog's persisted layout values from the product's current-user registry key,
 * stores them as a JSON preset file, and writes them back later. ReadRegistry and Load both keep
 * only the value names that BelongsTo assigns to the entry's window type, so a preset never
 * carries another dialog's values. ToJson and Save turn a preset into indented JSON. Load parses
 * that JSON back into typed registry values and rejects files saved for another window type.
 * WriteRegistry first deletes that window type's existing values, then writes the preset's values.
 * Summary reports what a preset holds, including the window size parsed from the placement XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>A named bundle of ONE dialog's persisted UI state: the values of the product's HKCU
    /// key that belong to that dialog's window type (its window placement and its grid placements).
    /// Values are kept as raw registry kind+value pairs, and a preset carries only ITS dialog's
    /// values, never the whole shared key.</summary>
    internal sealed class DialogLayoutPreset
    {
        /// <summary>
        /// Written to the "format" property by ToJson; Load does not read it back.
        /// </summary>
        private const int FormatVersion = 1;

        public string Dialog { get; set; }
        public string Product { get; set; }
        public string WindowType { get; set; }
        public List<RegValue> Values { get; set; } = new List<RegValue>();

        private static string ProductKeyPath => @"Software\DorleRa Software\" + DialogLayoutCatalog.Product;

        /// <summary>
        /// A name belongs to the window type if it is exactly "WindowPlacement:&lt;type&gt;" or
        /// starts with "GridPlacement:&lt;type&gt;:"; the match is ordinal and case-sensitive. For
        /// type "Opts", "GridPlacement:Opts:Main" matches but "GridPlacement:Options:Main" does
        /// not, because of the trailing colon.
        /// </summary>
        private static bool BelongsTo(string valueName, string windowType)
            => string.Equals(valueName, "WindowPlacement:" + windowType, System.StringComparison.Ordinal)
            || valueName.StartsWith("GridPlacement:" + windowType + ":", System.StringComparison.Ordinal);

        /// <summary>Snapshot exactly the dialog's own values from the registry — nothing else in the
        /// shared key is read.</summary>
        public static DialogLayoutPreset ReadRegistry(DialogEntry entry)
        {
            var preset = new DialogLayoutPreset
            {
                Dialog = entry.Key,
                Product = DialogLayoutCatalog.Product,
                WindowType = entry.WindowType,
            };
            // The key is opened read-only; if it does not exist yet, the preset is returned with
            // no values.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProductKeyPath))
            {
                if (key == null) return preset;
                // Sorting the names ordinally gives a stable order, so saving the same registry
                // state twice produces identical files.
                foreach (string name in key.GetValueNames().Where(n => BelongsTo(n, entry.WindowType)).OrderBy(n => n, System.StringComparer.Ordinal))
                {
                    // The kind is stored next to the value so that WriteRegistry can call SetValue
                    // with the same registry type.
                    preset.Values.Add(new RegValue { Name = name, Kind = key.GetValueKind(name), Value = key.GetValue(name) });
                }
            }
            return preset;
        }

        /// <summary>Write the preset's values back into this dialog's own portion of the persisted
        /// state, replacing whatever a previous apply left there (so successive presets do not mix).</summary>
        public void WriteRegistry()
        {
            // CreateSubKey opens the key for writing and creates it if it is missing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductKeyPath))
            {
                // Deleting first means a value that exists in the registry but not in the preset
                // is removed rather than left over from an earlier apply. Values itself is not
                // filtered here; it is only as narrow as ReadRegistry or Load made it.
                foreach (string stale in key.GetValueNames().Where(n => BelongsTo(n, WindowType)).ToList())
                    key.DeleteValue(stale, throwOnMissingValue: false);
                foreach (RegValue value in Values)
                    key.SetValue(value.Name, value.Value, value.Kind);
            }
        }

        public JObject ToJson()
        {
            var values = new JArray();
            foreach (RegValue value in Values)
            {
                values.Add(new JObject
                {
                    ["name"] = value.Name,
                    ["kind"] = value.Kind.ToString(),
                    ["value"] = value.Value == null ? JValue.CreateNull() : JToken.FromObject(value.Value),
                });
            }
            return new JObject
            {
                ["format"] = FormatVersion,
                ["dialog"] = Dialog,
                ["product"] = Product,
                ["windowType"] = WindowType,
                ["values"] = values,
            };
        }

        public void Save(string path)
        {
            // For a bare file name the directory part is empty, so no folder is created.
            string folder = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(path, ToJson().ToString(Formatting.Indented) + System.Environment.NewLine);
        }

        public static DialogLayoutPreset Load(string path, DialogEntry entry)
        {
            if (!System.IO.File.Exists(path))
                throw new McpException(-32602, $"presetPath '{path}' does not exist. Save one first with dialog_layout op save.", new JObject { ["kind"] = "PresetNotFound" });

            JObject root;
            // Any read or parse error is reported as PresetInvalid.
            try { root = JObject.Parse(System.IO.File.ReadAllText(path)); }
            catch (System.Exception ex) { throw new McpException(-32602, $"presetPath '{path}' is not a layout preset: {ex.Message}", new JObject { ["kind"] = "PresetInvalid" }); }

            var preset = new DialogLayoutPreset
            {
                Dialog = (string)root["dialog"],
                Product = (string)root["product"],
                WindowType = (string)root["windowType"],
            };
            // Only the window type is compared, so a preset saved from another dialog key or
            // product with the same window type is accepted.
            if (!string.Equals(preset.WindowType, entry.WindowType, System.StringComparison.Ordinal))
            {
                throw new McpException(-32602,
                    $"The preset in '{path}' was saved from {preset.Product ?? "?"} dialog '{preset.Dialog ?? "?"}' (window {preset.WindowType ?? "?"}), " +
                    $"not {DialogLayoutCatalog.Product} '{entry.Key}' (window {entry.WindowType}). Save a preset from a dialog with that window.",
                    new JObject { ["kind"] = "PresetWrongDialog" });
            }

            // If "values" is missing or not an array, the preset is empty, and applying it clears
            // the dialog's values.
            var values = root["values"] as JArray ?? new JArray();
            foreach (JObject item in values.OfType<JObject>())
            {
                string name = (string)item["name"];
                // Names outside this dialog's portion are skipped without an error, so an edited
                // file cannot write other values in the shared key.
                if (name == null || !BelongsTo(name, entry.WindowType)) continue;
                RegistryValueKind kind;
                // An unparsable or missing kind falls back to String.
                if (!System.Enum.TryParse((string)item["kind"], out kind)) kind = RegistryValueKind.String;
                object value;
                switch (kind)
                {
                    case RegistryValueKind.DWord:
                        // A missing value becomes 0.
                        value = (int)(item["value"] ?? 0);
                        break;
                    case RegistryValueKind.QWord:
                        value = (long)(item["value"] ?? 0);
                        break;
                    case RegistryValueKind.MultiString:
                        value = (item["value"] is JArray a ? a.Select(t => (string)t).ToArray() : new string[0]);
                        break;
                    case RegistryValueKind.Binary:
                        // A missing value decodes to an empty byte array.
                        value = System.Convert.FromBase64String((string)item["value"] ?? "");
                        break;
                    // Every other kind, ExpandString included, is written back as a plain String.
                    default:
                        kind = RegistryValueKind.String;
                        value = (string)item["value"] ?? "";
                        break;
                }
                preset.Values.Add(new RegValue { Name = name, Kind = kind, Value = value });
            }
            return preset;
        }

        public JObject Summary()
        {
            // The grid name is the third colon-separated part; "GridPlacement:Opts:Main" yields
            // "Main", and each name is listed once.
            var grids = Values
                .Where(v => v.Name.StartsWith("GridPlacement:", System.StringComparison.Ordinal))
                .Select(v => v.Name.Split(':'))
                .Where(p => p.Length > 2)
                .Select(p => p[2])
                .Distinct()
                .ToList();
            var result = new JObject
            {
                ["valueCount"] = Values.Count,
                ["hasWindowPlacement"] = Values.Any(v => v.Name.StartsWith("WindowPlacement:", System.StringComparison.Ordinal)),
                ["grids"] = new JArray(grids),
            };
            JObject normalSize = NormalSize();
            // savedWindowSize is added only when the placement XML gives a normal position.
            if (normalSize != null) result["savedWindowSize"] = normalSize;
            return result;
        }

        private JObject NormalSize()
        {
            RegValue placement = Values.FirstOrDefault(v => v.Name.StartsWith("WindowPlacement:", System.StringComparison.Ordinal));
            // Only a placement stored as a string is parsed; any other value gives no size.
            if (placement?.Value is not string xml) return null;
            try
            {
                // A leading byte-order mark is removed before the XML is parsed.
                var doc = XDocument.Parse(xml.TrimStart('\uFEFF'));
                XElement normal = doc.Root?.Element("normalPosition");
                if (normal == null) return null;
                // With Left 100 and Right 740 the width is 640. A missing element makes the cast
                // throw, and the catch below turns that into null.
                int width = (int)normal.Element("Right") - (int)normal.Element("Left");
                int height = (int)normal.Element("Bottom") - (int)normal.Element("Top");
                return new JObject { ["width"] = width, ["height"] = height };
            }
            catch { return null; }
        }

        /// <summary>
        /// One registry value: its name, registry kind and typed value as passed to SetValue.
        /// </summary>
        internal sealed class RegValue
        {
            public string Name;
            public RegistryValueKind Kind;
            public object Value;
        }
    }
}
