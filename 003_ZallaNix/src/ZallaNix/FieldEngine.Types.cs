using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix
{
    /// <summary>How much a describe tool returns: the lean readout, every section, or the edit metadata too.</summary>
    internal enum McpDetailLevel
    {
        Standard,
        Complete,
        Edit,
    }

    /// <summary>
    /// One settable field of an object the <see cref="MCP.FieldEngine"/> describes and edits: its identity, how its
    /// options, current value and number are read off the object, and how a value is written.
    /// </summary>
    internal sealed class McpField<TVm>
    {
        public string Key;
        public string Label;
        public string Kind;
        public string Unit;
        public string Section;
        public string RevitParameter;
        public string[] Aliases;

        /// <summary>The field cannot be written.</summary>
        public bool ReadOnly;
        /// <summary>The field takes a value outside its options.</summary>
        public bool AllowFreeText;
        /// <summary>Writing the field changes other things too.</summary>
        public bool HasSideEffects;

        /// <summary>The option labels that mean "at its default".</summary>
        public string[] DefaultLabels;
        /// <summary>A "Default (…)" option inherits the project's setting.</summary>
        public bool DefaultIsProjectDefault;
        /// <summary>A "Family default (…)" option inherits the family's setting.</summary>
        public bool DefaultIsFamilyDefault;

        /// <summary>A free-text value is a number, within CustomMin..CustomMax when they are set.</summary>
        public bool CustomIsNumeric;
        /// <summary>A free-text value is a length in the document's unit.</summary>
        public bool CustomIsLength;
        public double? CustomMin;
        public double? CustomMax;
        /// <summary>The label the object shows while it holds a free-text value.</summary>
        public string CustomSentinel;

        /// <summary>Written before every other field of a batch.</summary>
        public bool ApplyFirst;
        /// <summary>The phase the field is written in; lower first.</summary>
        public int ApplyOrder;

        public Func<TVm, bool> IncludeInDescribe;
        public Func<TVm, bool> IsApplicable;
        public Func<TVm, bool> IsEditable;
        public Func<TVm, string> LockedReason;
        public Func<TVm, IEnumerable<string>> GetOptions;
        public Func<TVm, string> GetCurrentLabel;
        public Func<TVm, string> GetCurrentValue;
        public Func<TVm, string> GetCustomText;
        public Func<TVm, double?> GetNumber;
        public Func<TVm, string> GetUnit;
        public Func<TVm, string> GetBasis;
        public Func<TVm, string> GetSource;
        public Func<TVm, string> PostWriteWarning;

        /// <summary>A number turned into the text the field's writer takes.</summary>
        public Func<TVm, double, string> NumberToInput;

        /// <summary>A veto on a write, given the matched label and every key of the batch; null or empty allows it.</summary>
        public Func<TVm, string, ISet<string>, string> CheckWrite;

        /// <summary>Writes the field: the value to write, and the option label it matched (null for free text).</summary>
        public Action<TVm, string, string> Apply;

        /// <summary>The raw value an option label stands for; none means the label is the value.</summary>
        public Func<string, string> LabelToValue;

        /// <summary>
        /// Never throws. A missing converter, a null result or an exception each falls back to the
        /// label itself.
        /// </summary>
        public string LabelToValueOrSelf(string label)
        {
            if (LabelToValue == null) return label;
            try { return LabelToValue(label) ?? label; }
            catch { return label; }
        }
    }

    /// <summary>A field's value: the label the object shows, the raw value, and its number when it reads as one.</summary>
    internal sealed class FieldValue
    {
        /// <summary>
        /// A null label or value becomes empty, so Label and Value are never null.
        /// </summary>
        public FieldValue(string label, string value)
        {
            Label = label ?? "";
            Value = value ?? "";
        }

        public string Label { get; }
        public string Value { get; }
        /// <summary>
        /// Set after construction. When present, ToJson writes it in place of the text value.
        /// </summary>
        public double? Number;
    }

    /// <summary>One option of a field: its label, the raw value behind it, and whether it is the field's default.</summary>
    internal sealed class OptionItem
    {
        public OptionItem(string label, string value, bool isDefault)
        {
            // Only the label is trimmed here. Value is kept as given and is trimmed only when
            // written to JSON.
            Label = MCP.FieldEngine.TrimPadding(label);
            Value = value;
            IsDefault = isDefault;
        }

        public string Label { get; }
        public string Value { get; }
        public bool IsDefault { get; }

        public JObject ToJson()
        {
            var o = new JObject { ["label"] = Label };
            string v = MCP.FieldEngine.TrimPadding(Value);
            // The value is written only when it adds something beyond the label. For example,
            // label "Yes" with value "Yes" gives just {label}.
            if (v.Length > 0 && v != Label) o["value"] = v;
            if (IsDefault) o["isDefault"] = true;
            return o;
        }
    }

    /// <summary>A described field: its identity, options, current value and whether and why it can't be edited.</summary>
    internal sealed class FieldDescriptor
    {
        public string Key;
        public string Label;
        public string Kind;
        public string Unit;
        public bool AllowFreeText;
        public string RevitParameter;
        public bool HasSideEffects;
        public bool Applicable;
        public List<OptionItem> Options = new List<OptionItem>();
        public FieldValue Current = new FieldValue("", "");
        public string Basis;
        public string Source;
        public bool Editable;
        public string LockedReason;

        /// <summary>
        /// The field as a describe tool returns it. 'full' shape: {key, label, current:{label, value?}, unit?}; 'lean':
        /// {key, value, display?, unit?}. The edit tier adds kind, editable, allowFreeText, lockedReason, revitParameter,
        /// hasSideEffects and the options.
        /// </summary>
        public JObject ToJson(bool completeDetail, string fieldShape)
        {
            string label = MCP.FieldEngine.TrimPadding(Current?.Label);
            string value = MCP.FieldEngine.TrimPadding(Current?.Value);
            // In both shapes a number wins over the text value, so it comes out as a JSON number
            // rather than a string.
            JToken number = Current?.Number is double n ? (JToken)n : null;
            var o = new JObject { ["key"] = Key };
            // Any shape other than "lean", in any case and including null, gives the full shape.
            if (string.Equals(fieldShape, "lean", StringComparison.OrdinalIgnoreCase))
            {
                // If the raw value is empty, the label stands in. For example, label "150 mm",
                // value "150" and Number 150 give {value: 150, display: "150 mm"}.
                o["value"] = number ?? (value.Length > 0 ? value : label);
                string shown = value.Length > 0 ? value : label;
                // Display is added only when the label differs from the text that value falls back
                // to.
                if (label.Length > 0 && label != shown) o["display"] = label;
            }
            else
            {
                o["label"] = Label;
                var current = new JObject { ["label"] = label };
                if (number != null) current["value"] = number;
                else if (value.Length > 0 && value != label) current["value"] = value;
                o["current"] = current;
            }
            if (!string.IsNullOrEmpty(Unit)) o["unit"] = Unit;
            if (!string.IsNullOrEmpty(Basis)) o["basis"] = Basis;
            if (!string.IsNullOrEmpty(Source)) o["source"] = Source;
            // Edit tier. Editable is always written, and the rest only when set.
            if (completeDetail)
            {
                if (!string.IsNullOrEmpty(Kind)) o["kind"] = Kind;
                o["editable"] = Editable;
                if (AllowFreeText) o["allowFreeText"] = true;
                if (!string.IsNullOrEmpty(LockedReason)) o["lockedReason"] = LockedReason;
                if (!string.IsNullOrEmpty(RevitParameter)) o["revitParameter"] = RevitParameter;
                if (HasSideEffects) o["hasSideEffects"] = true;
                if (Options.Count > 0) o["options"] = new JArray(Options.Select(x => (object)x.ToJson()).ToArray());
            }
            return o;
        }
    }

    /// <summary>What a describe call asked for, and what the engine noted while answering it.</summary>
    internal sealed class McpDescribeSpec
    {
        /// <summary>
        /// A bare spec asks for the standard tier with defaults included and no projection.
        /// </summary>
        public McpDetailLevel Detail = McpDetailLevel.Standard;
        public IList<string> FieldKeys;
        public bool IncludeDefaults = true;
        /// <summary>"full" (default) or "lean".</summary>
        public string FieldShape;

        /// <summary>
        /// An empty key list counts as no projection.
        /// </summary>
        public bool HasFieldKeys => FieldKeys != null && FieldKeys.Count > 0;

        /// <summary>Projected keys that name an identity key rather than a field.</summary>
        public readonly List<string> AlreadyPresent = new List<string>();
        /// <summary>Projected keys whose field does not apply to this object.</summary>
        public readonly List<string> NotApplicable = new List<string>();
        /// <summary>How many fields were left out for sitting at their default.</summary>
        public int DefaultsOmitted;

        /// <summary>
        /// Each key is noted once, however often it is projected.
        /// </summary>
        public void NoteAlreadyPresent(string key) { if (!AlreadyPresent.Contains(key)) AlreadyPresent.Add(key); }
        public void NoteNotApplicable(string key) { if (!NotApplicable.Contains(key)) NotApplicable.Add(key); }
        public void NoteDefaultOmitted() => DefaultsOmitted++;
    }

    /// <summary>How one domain's objects are described and edited by the field engine.</summary>
    internal sealed class FieldEngineOptions
    {
        /// <summary>The word for the object in messages ("panel", "pipe").</summary>
        public string TargetNoun = "element";
        /// <summary>The describe tool messages point to.</summary>
        public string DescribeToolName;
        /// <summary>The payload's own identity keys, accepted in a projection.</summary>
        public ISet<string> IdentityKeys;
        /// <summary>Sections the standard tier leaves out.</summary>
        public ISet<string> StandardHiddenSections;
        /// <summary>
        /// Used as the locked reason unless HonorLockedReasonOnLock lets the field's own reason
        /// win.
        /// </summary>
        public string ReadOnlyText = "Read-only";
        public string NotApplicableText = "Does not apply";
        /// <summary>A field's own locked reason wins over the read-only and not-applicable texts.</summary>
        public bool HonorLockedReasonOnLock;
        /// <summary>Read the current value even of a field that does not apply.</summary>
        public bool AlwaysReadCurrent;
    }
}
