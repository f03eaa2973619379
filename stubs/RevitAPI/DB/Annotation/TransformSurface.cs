// Stand-in for the parts of the Revit API that TransformHelpers reads (ElementTransformUtils.RotateElement,
// CurveElement, Document.FamilyManager with its FamilyType and FamilyParameter sets): a family document's types
// hold a value per family parameter; a project document has no family manager.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // A line drawn in the model or in a view: its curve is its geometry.
    public partial class CurveElement : Element
    {
        Curve _curve;
        protected CurveElement() { }
        public Curve GeometryCurve
        {
            get => _curve;
            set { var old = _curve; Document.Changed(this, () => _curve = old); _curve = value; }
        }
        public Element LineStyle { get; set; }
        public override Location Location => new LocationCurve(this, _curve);
    }

    public partial class Document
    {
        FamilyManager _familyManager;
        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager() : null;
    }

    public partial class FamilyParameter : APIObject
    {
        internal FamilyParameter(Definition definition, StorageType storageType, bool isInstance)
        {
            Definition = definition; StorageType = storageType; IsInstance = isInstance;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsInstance { get; }
    }

    // One type of the family: a value per family parameter.
    public partial class FamilyType : APIObject
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new();
        internal FamilyType(string name) { Name = name; }
        public string Name { get; internal set; }
        public bool HasValue(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v != null;
        public double? AsDouble(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v is double d ? d : null;
        public int? AsInteger(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v is int i ? i : null;
        public string AsString(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) ? v as string : null;
        public ElementId AsElementId(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) ? v as ElementId : null;
        public string AsValueString(FamilyParameter familyParameter) =>
            Values.TryGetValue(familyParameter, out var v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    public partial class FamilyTypeSet : APIObject, IEnumerable<FamilyType>
    {
        readonly List<FamilyType> _types;
        internal FamilyTypeSet(IEnumerable<FamilyType> types) { _types = types.ToList(); }
        public int Size => _types.Count;
        public bool IsEmpty => _types.Count == 0;
        public IEnumerator<FamilyType> GetEnumerator() => _types.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyParameterSet : APIObject, IEnumerable<FamilyParameter>
    {
        readonly List<FamilyParameter> _parameters;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> parameters) { _parameters = parameters.ToList(); }
        public int Size => _parameters.Count;
        public bool IsEmpty => _parameters.Count == 0;
        public IEnumerator<FamilyParameter> GetEnumerator() => _parameters.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyManager : APIObject
    {
        internal readonly List<FamilyType> TypeList = new();
        internal readonly List<FamilyParameter> ParameterList = new();
        internal FamilyManager() { }
        public FamilyTypeSet Types => new FamilyTypeSet(TypeList);
        public FamilyParameterSet Parameters => new FamilyParameterSet(ParameterList);
        public FamilyType CurrentType => TypeList.FirstOrDefault();
    }
}
