// Stand-in for Autodesk.Revit.DB.Parameter, Definition and ParameterSet (Revit API): a parameter either
// stores its value or reads and writes its element's own state; a write is journaled on the document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition : APIObject
    {
        public virtual string Name { get; internal set; } = "";
        internal ForgeTypeId DataType = new ForgeTypeId();
        internal ForgeTypeId GroupType = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupType;
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip, ForgeTypeId dataType)
        {
            Name = name; BuiltInParameter = bip; DataType = dataType ?? new ForgeTypeId();
            Id = bip == BuiltInParameter.INVALID ? ElementId.InvalidElementId : new ElementId(bip);
        }
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; internal set; }
        /// <summary>
        /// These two are fixed here, so no definition varies across groups and every definition is
        /// visible. In Revit both come from each parameter's own definition.
        /// </summary>
        public bool VariesAcrossGroups => false;
        public bool Visible => true;
        public ForgeTypeId GetParameterTypeId() => new ForgeTypeId("autodesk.revit.parameter:" + BuiltInParameter);
    }

    public partial class Parameter : APIObject
    {
        object _stored;
        readonly Func<object> _get;
        readonly Action<object> _set;

        // A parameter that keeps its own value.
        internal Parameter(Element element, Definition definition, StorageType storageType, object value, bool readOnly = false)
        {
            Element = element; Definition = definition; StorageType = storageType; _stored = Normalize(value); _readOnly = readOnly;
            IsStored = true;
        }

        // A parameter that reads (and, with a setter, writes) its element's state.
        internal Parameter(Element element, Definition definition, StorageType storageType, Func<object> get, Action<object> set)
        {
            Element = element; Definition = definition; StorageType = storageType; _get = get; _set = set; _readOnly = set == null;
        }

        readonly bool _readOnly;
        internal bool IsStored { get; }
        internal Parameter CloneFor(Element element) => new Parameter(element, Definition, StorageType, _stored, _readOnly) { GUIDInternal = GUIDInternal };
        internal Guid? GUIDInternal;

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public override bool IsReadOnly => _readOnly;
        public bool UserModifiable => !_readOnly;
        public bool IsShared => GUIDInternal.HasValue;
        public Guid GUID => GUIDInternal ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        public bool HasValue => Raw != null && !(Raw is string s && s.Length == 0 && StorageType != StorageType.String);
        public ForgeTypeId GetTypeId() => (Definition as InternalDefinition)?.GetParameterTypeId() ?? new ForgeTypeId();
        public ForgeTypeId GetUnitTypeId() => Element.Document.UnitsInternal.GetFormatOptions(Definition.GetDataType()).GetUnitTypeId();

        internal object Raw => _get != null ? _get() : _stored;

        public double AsDouble() => Raw is double d ? d : Raw is int i ? i : 0.0;
        public int AsInteger() => Raw is int i ? i : Raw is bool b ? (b ? 1 : 0) : 0;
        public string AsString() => StorageType == StorageType.String ? Raw as string : null;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString() => AsValueString(new FormatOptions());
        public string AsValueString(FormatOptions formatOptions)
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    var units = Element.Document.GetUnits();
                    var spec = Definition.GetDataType();
                    if (formatOptions != null && !formatOptions.UseDefault) units.SetFormatOptions(spec, formatOptions);
                    return spec.Empty() ? AsDouble().ToString(CultureInfo.InvariantCulture) : UnitFormatUtils.Format(units, spec, AsDouble(), false);
                case StorageType.Integer:
                    return Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No") : ValueLabel?.Invoke(AsInteger()) ?? AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    return id == ElementId.InvalidElementId ? "" : Element.Document.GetElement(id)?.Name ?? id.ToString();
                case StorageType.String:
                    return AsString();
                default:
                    return null;
            }
        }

        public bool Set(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("Value must be a finite number."); return Write(StorageType.Double, value); }
        public bool Set(int value) => Write(StorageType.Integer, value);
        public bool Set(string value) => Write(StorageType.String, value ?? "");
        public bool Set(ElementId value) => Write(StorageType.ElementId, value ?? ElementId.InvalidElementId);
        public bool SetValueString(string text)
        {
            if (StorageType != StorageType.Double) return Set(text);
            return UnitFormatUtils.TryParse(Element.Document.GetUnits(), Definition.GetDataType(), text, out double v) && Set(v);
        }
        public bool ClearValue() => Write(StorageType, StorageType == StorageType.String ? "" : null);

        bool Write(StorageType kind, object value)
        {
            if (_readOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (kind != StorageType) return false;
            var doc = Element.Document;
            object old = Raw;
            if (_set != null)
            {
                doc?.Changed(Element, () => _set(old));
                _set(value);
            }
            else
            {
                doc?.Changed(Element, () => _stored = old);
                _stored = value;
            }
            return true;
        }

        static object Normalize(object v) => v is bool b ? (b ? 1 : 0) : v;

        // A built-in parameter of an element (its definition is shared by every element of that kind).
        internal static Parameter BuiltIn(Element e, BuiltInParameter bip, string name, StorageType st, object value, ForgeTypeId spec = null, bool readOnly = false) =>
            new Parameter(e, new InternalDefinition(name, bip, spec), st, value, readOnly);
        internal static Parameter BuiltIn(Element e, BuiltInParameter bip, string name, StorageType st, Func<object> get, Action<object> set, ForgeTypeId spec = null) =>
            new Parameter(e, new InternalDefinition(name, bip, spec), st, get, set);
    }

    public partial class ParameterSet : APIObject, IEnumerable<Parameter>
    {
        readonly List<Parameter> _list;
        internal ParameterSet(IEnumerable<Parameter> list) { _list = list.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public bool Contains(Parameter item) => _list.Contains(item);
        public IEnumerator<Parameter> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}
