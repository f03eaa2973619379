using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>How much a describe tool says: standard (the common fields), complete (every field), edit (what an edit needs).</summary>
    internal enum McpDetailLevel
    {
        Standard,
        Complete,
        Edit,
    }

    /// <summary>
    /// One settable field of an object viewed through <typeparamref name="TVm"/>: its key and label, its options and
    /// current value, how a value is written, and when it applies or is locked. A domain wires a registry of these.
    /// </summary>
    internal sealed class McpField<TVm>
    {
        public string Key;
        public string Label;
        public string Kind;
        public string Section;
        public string Unit;
        public string RevitParameter;
        public string[] Aliases;
        public bool ReadOnly;
        public bool AllowFreeText;
        public bool HasSideEffects;
        public bool ApplyFirst;
        public int ApplyOrder;

        /// <summary>The values a free-text field takes: a number (in range), a length, and the label meaning "custom".</summary>
        public bool CustomIsNumeric;
        public bool CustomIsLength;
        public double? CustomMin;
        public double? CustomMax;
        public string CustomSentinel;

        /// <summary>The labels that mean "at the default", and whether "Default (…)" / "Family default (…)" labels do.</summary>
        public string[] DefaultLabels;
        public bool DefaultIsProjectDefault;
        public bool DefaultIsFamilyDefault;

        public Func<TVm, bool> IsApplicable;
        public Func<TVm, bool> IsEditable;
        public Func<TVm, bool> IncludeInDescribe;
        public Func<TVm, string> LockedReason;
        public Func<TVm, IEnumerable<string>> GetOptions;
        public Func<TVm, string> GetCurrentLabel;
        public Func<TVm, string> GetCurrentValue;
        public Func<TVm, string> GetCustomText;
        public Func<TVm, double?> GetNumber;
        public Func<TVm, string> GetUnit;
        public Func<TVm, JToken> GetBasis;
        public Func<TVm, JToken> GetSource;
        public Func<TVm, double, string> NumberToInput;
        public Func<TVm, string, ISet<string>, string> CheckWrite;
        public Func<TVm, string> PostWriteWarning;

        /// <summary>Writes the value: the input text and, when an option was matched, its label.</summary>
        public Action<TVm, string, string> Apply;

        /// <summary>An option label's stored value; a label maps to itself unless the field maps it.</summary>
        public Func<string, string> LabelToValue;

        public string LabelToValueOrSelf(string label)
        {
            if (LabelToValue == null || label == null) return label;
            string v = LabelToValue(label);
            return string.IsNullOrEmpty(v) ? label : v;
        }
    }

    /// <summary>The engine's wording and rules for one domain.</summary>
    internal sealed class FieldEngineOptions
    {
        public string TargetNoun = "object";
        public string DescribeToolName = "the describe tool";
        public string NotApplicableText = "Does not apply";
        public string ReadOnlyText = "Read-only";
        public bool AlwaysReadCurrent;
        public bool HonorLockedReasonOnLock;
        public ISet<string> IdentityKeys;
        public ISet<string> StandardHiddenSections;
    }

    /// <summary>What a describe call asked for, and what the engine noted while answering it.</summary>
    internal sealed class McpDescribeSpec
    {
        public McpDetailLevel Detail = McpDetailLevel.Standard;
        public IList<string> FieldKeys;
        public string FieldShape;
        public bool IncludeDefaults = true;

        public bool HasFieldKeys => FieldKeys != null && FieldKeys.Count > 0;

        public List<string> AlreadyPresent { get; } = new List<string>();
        public List<string> NotApplicable { get; } = new List<string>();
        public int DefaultOmittedCount { get; private set; }

        public void NoteAlreadyPresent(string key) { if (!AlreadyPresent.Contains(key)) AlreadyPresent.Add(key); }
        public void NoteNotApplicable(string key) { if (!NotApplicable.Contains(key)) NotApplicable.Add(key); }
        public void NoteDefaultOmitted() => DefaultOmittedCount++;
    }

    /// <summary>A field's value: the label shown, the stored value and, for a numeric field, its number.</summary>
    internal sealed class FieldValue
    {
        public FieldValue(string label, string value) { Label = label; Value = value; }
        public string Label;
        public string Value;
        public double? Number;
    }

    /// <summary>One option of a field: its label, its stored value and whether it is the default.</summary>
    internal sealed class OptionItem
    {
        public OptionItem(string label, string value, bool isDefault) { Label = label; Value = value; IsDefault = isDefault; }
        public string Label;
        public string Value;
        public bool IsDefault;

        public JObject ToJson()
        {
            var o = new JObject { ["label"] = Label };
            if (!string.IsNullOrEmpty(Value) && !string.Equals(Value, Label, StringComparison.Ordinal)) o["value"] = Value;
            if (IsDefault) o["isDefault"] = true;
            return o;
        }
    }

    /// <summary>A described field.</summary>
    internal sealed class FieldDescriptor
    {
        public string Key;
        public string Label;
        public string Kind;
        public string Unit;
        public string RevitParameter;
        public bool AllowFreeText;
        public bool HasSideEffects;
        public bool Applicable;
        public bool Editable;
        public string LockedReason;
        public List<OptionItem> Options = new List<OptionItem>();
        public FieldValue Current;
        public JToken Basis;
        public JToken Source;

        /// <summary>
        /// The field as JSON. fieldShape "lean" gives {key, value[, number][, unit]}; otherwise its label, kind,
        /// current value, unit, editability and options, with (at complete detail) where the value comes from.
        /// </summary>
        public JObject ToJson(bool completeDetail, string fieldShape)
        {
            var o = new JObject { ["key"] = Key };
            if (string.Equals(fieldShape, "lean", StringComparison.OrdinalIgnoreCase))
            {
                o["value"] = Current?.Label ?? "";
                if (Current?.Number != null) o["number"] = Current.Number.Value;
                if (!string.IsNullOrEmpty(Unit)) o["unit"] = Unit;
                return o;
            }
            o["label"] = Label;
            if (!string.IsNullOrEmpty(Kind)) o["kind"] = Kind;
            o["current"] = Current?.Label ?? "";
            if (Current != null && !string.IsNullOrEmpty(Current.Value) && !string.Equals(Current.Value, Current.Label, StringComparison.Ordinal))
                o["currentValue"] = Current.Value;
            if (Current?.Number != null) o["number"] = Current.Number.Value;
            if (!string.IsNullOrEmpty(Unit)) o["unit"] = Unit;
            o["editable"] = Editable;
            if (!string.IsNullOrEmpty(LockedReason)) o["lockedReason"] = LockedReason;
            if (Options.Count > 0)
            {
                var options = new JArray();
                foreach (OptionItem option in Options) options.Add(option.ToJson());
                o["options"] = options;
            }
            if (AllowFreeText) o["allowFreeText"] = true;
            if (completeDetail)
            {
                if (!string.IsNullOrEmpty(RevitParameter)) o["revitParameter"] = RevitParameter;
                if (HasSideEffects) o["hasSideEffects"] = true;
                if (Basis != null) o["basis"] = Basis;
                if (Source != null) o["source"] = Source;
            }
            return o;
        }
    }
}
