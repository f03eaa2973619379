// Stand-in for placing and reading family instances (Creation.Document.NewFamilyInstance, StructuralType,
// FamilyInstance and FamilySymbol parameters, FamilyInstanceFilter, nested family type references): a family
// declares its parameters once; each type keeps its type values, each instance its instance values.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
}

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType
    {
        Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6,
        CenterElevation = 7, Top = 8, NotAReference = 9, StrongReference = 10, WeakReference = 11,
    }

    // One parameter a family declares: its name, storage, spec, and whether each instance or each type holds it.
    internal sealed class FamilyParamDef
    {
        public string Name;
        public BuiltInParameter Bip = BuiltInParameter.INVALID;
        public StorageType Storage;
        public ForgeTypeId Spec;
        public bool IsInstance;
        public Guid? Guid;
        public ForgeTypeId Group = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public string Formula = "";
        public object Default;
        public FamilyParamDef Clone() => (FamilyParamDef)MemberwiseClone();
        internal InternalDefinition Definition() => new InternalDefinition(Name, Bip, Spec) { GroupType = Group };
    }

    public partial class Family
    {
        internal readonly List<FamilyParamDef> ParamDefs = new();

        // The values a Family Type parameter accepts: the loaded types of the parameter's category.
        public ISet<ElementId> GetFamilyTypeParameterValues(ElementId parameterId)
        {
            // Throws for every parameter id in this stub, even for a real Family Type parameter,
            // whereas Revit returns the ids of the types such a parameter can take.
            throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not a Family Type parameter of this family.");
        }
    }

    public partial class NestedFamilyTypeReference : Element
    {
        protected NestedFamilyTypeReference() { }
        public string FamilyName { get; internal set; } = "";
        public string TypeName { get; internal set; } = "";
    }

    public partial class FamilySymbol
    {
        // A type of the family, not yet in any document.
        internal static FamilySymbol New(Family family, string name)
        {
            var s = new FamilySymbol { Family = family };
            s.InitName(name);
            return s;
        }

        // This type's value of each family parameter: a type parameter's value, an instance parameter's default.
        internal Dictionary<string, object> TypeValues = new();

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", StorageType.String, () => Name, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Family Name", StorageType.String, () => FamilyName, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_MARK, "Type Mark", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MODEL, "Model", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer", StorageType.String, ""));
            foreach (var def in Family?.ParamDefs.Where(d => !d.IsInstance) ?? Enumerable.Empty<FamilyParamDef>())
                AddFamilyParameter(this, def, TypeValues.TryGetValue(def.Name, out var v) ? v : def.Default);
            ProjectParameterBindings.Attach(this);
        }

        // A family parameter on an instance or type, unless one of that name is there already (a copy keeps its own).
        internal static void AddFamilyParameter(Element e, FamilyParamDef def, object value)
        {
            if (e.LookupParameter(def.Name) != null) return;
            var p = new Parameter(e, def.Definition(), def.Storage, value ?? DefaultOf(def.Storage), !string.IsNullOrEmpty(def.Formula));
            p.GUIDInternal = def.Guid;
            e.ParameterList.Add(p);
        }

        internal static object DefaultOf(StorageType st) => st switch
        {
            StorageType.Double => 0.0,
            StorageType.Integer => 0,
            StorageType.String => "",
            StorageType.ElementId => ElementId.InvalidElementId,
            _ => null,
        };

        // A type made by Duplicate carries its source's instance defaults, not a shared dictionary.
        internal override Element MemberwiseCloneElement()
        {
            var copy = (FamilySymbol)base.MemberwiseCloneElement();
            copy.TypeValues = new Dictionary<string, object>(TypeValues);
            copy._active = false;
            return copy;
        }
    }

    public partial class FamilyInstance
    {
        internal FamilyInstance(FamilySymbol symbol, XYZ point, Level level, Element host, double rotation)
            : this(symbol, point, level)
        {
            Host = host;
            _location.SetRotationInitial(rotation);
        }

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ELEM_FAMILY_PARAM, "Family", StorageType.ElementId, () => Symbol?.Family?.Id ?? ElementId.InvalidElementId, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => GetTypeId(), v => InitTypeId((ElementId)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, () => GetTypeId(), v => InitTypeId((ElementId)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", StorageType.ElementId, () => LevelIdInternal, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double,
                () => (_location?.Point.Z ?? 0) - LevelElevation(),
                v => _location.InitPoint(new XYZ(_location.Point.X, _location.Point.Y, LevelElevation() + (double)v)), SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PHASE_CREATED, "Phase Created", StorageType.ElementId, () => CreatedPhaseId, v => CreatedPhaseId = (ElementId)v));
            var symbol = Document?.GetElement(GetTypeId()) as FamilySymbol;
            foreach (var def in symbol?.Family?.ParamDefs.Where(d => d.IsInstance) ?? Enumerable.Empty<FamilyParamDef>())
                FamilySymbol.AddFamilyParameter(this, def, symbol.TypeValues.TryGetValue(def.Name, out var v) ? v : def.Default);
            ProjectParameterBindings.Attach(this);
        }

        double LevelElevation() => (Document?.GetElement(LevelIdInternal) as Level)?.Elevation ?? 0;

        // A copy stands at its own place, and is hosted on the copy of its host when that was copied too.
        internal override void AfterClone(Element source, Dictionary<Element, Element> copies)
        {
            var src = (FamilyInstance)source;
            _location = new LocationPoint(this, src._location.Point, src._location.Rotation);
        }

        internal override void RemapAfterCopy(Dictionary<Element, Element> copies)
        {
            if (Host != null && copies.TryGetValue(Host, out var hostCopy)) Host = hostCopy;
        }

        // A reflection mirrors the instance: its facing follows the reflected facing and its hand flips.
        internal override void TransformBy(Transform t)
        {
            if (_location == null) return;
            // A fitting or an MEP family turned out of plan turns whole, connectors and all.
            if (MEPModel != null && (!MepOrientation.IsIdentity || !t.OfVector(XYZ.BasisZ).IsAlmostEqualTo(XYZ.BasisZ)))
            {
                TransformMep(t);
                return;
            }
            XYZ facing = FacingOrientation, hand = HandOrientation;
            _location.Point = t.OfPoint(_location.Point);
            XYZ f = t.OfVector(facing), h = t.OfVector(hand);
            XYZ baseFacing = XYZ.BasisY * (FacingFlipped ? -1 : 1);
            double angle = Math.Atan2(f.Y, f.X) - Math.Atan2(baseFacing.Y, baseFacing.X);
            _location.SetRotation(angle);
            if (!HandOrientation.IsAlmostEqualTo(h, 1e-6))
            {
                bool old = HandFlipped;
                Document?.Changed(this, () => HandFlipped = old);
                HandFlipped = !HandFlipped;
            }
        }

        /// <summary>
        /// Always empty here, for every reference type, whereas Revit returns the instance's
        /// references of the requested type.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => new List<Reference>();
        /// <summary>
        /// Throws for every reference here, even one of this instance, whereas Revit returns that
        /// reference's name.
        /// </summary>
        public string GetReferenceName(Reference reference) =>
            throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a reference of this family instance.");
        /// <summary>
        /// Always null here, whereas Revit returns the instance's reference of that name when it
        /// has one.
        /// </summary>
        public Reference GetReferenceByName(string name) => null;
        /// <summary>
        /// Gives the invalid id here, whereas Revit returns a list of the instance's point
        /// placement references.
        /// </summary>
        public ElementId GetFamilyPointPlacementReferences() => ElementId.InvalidElementId;
    }

    public partial class LocationPoint
    {
        internal void SetRotationInitial(double r) => _rotation = r;
        internal void InitPoint(XYZ p) => _point = p;
    }

    public partial class FamilyInstanceFilter : ElementQuickFilter
    {
        readonly ElementId _symbol;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId)
        {
            if (!(document.GetElement(familySymbolId) is FamilySymbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("familySymbolId is not a family symbol.");
            _symbol = familySymbolId;
        }
        internal override bool Passes(Element e) => (e is FamilyInstance fi && fi.GetTypeId() == _symbol) != Inverted;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// Every overload in this stub ignores the structural type, so no instance is placed as a
        /// structural column, beam or brace the way Revit places one.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(location, symbol, null, null, 0);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, level, null, 0);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            NewFamilyInstance(location, symbol, host, null, structuralType);

        // A hosted instance stands on its host: on a wall it sits on the wall's location line, facing out of it.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (host == null) return Place(location, symbol, level, null, 0);
            if (host is Wall wall && wall.Location is LocationCurve lc && lc.Curve is Line line)
            {
                var on = line.Project(new XYZ(location.X, location.Y, line.GetEndPoint(0).Z)).XYZPoint;
                var o = wall.Orientation;
                return Place(new XYZ(on.X, on.Y, location.Z), symbol, level ?? Doc.GetElement(wall.LevelId) as Level, wall,
                    Math.Atan2(o.Y, o.X) - Math.PI / 2);
            }
            return Place(location, symbol, level ?? Doc.GetElement(host.LevelId) as Level, host, 0);
        }

        /// <summary>
        /// Here the reference direction turns the instance only when no host is given and is
        /// ignored for a hosted one, whereas Revit uses it to orient the instance on its host.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType)
        {
            var fi = NewFamilyInstance(location, symbol, host, structuralType);
            if (host == null && referenceDirection != null && !referenceDirection.IsZeroLength())
                ((LocationPoint)fi.Location).SetRotation(Math.Atan2(referenceDirection.Y, referenceDirection.X));
            return fi;
        }

        FamilyInstance Place(XYZ location, FamilySymbol symbol, Level level, Element host, double rotation)
        {
            if (symbol == null || symbol.Document != Doc)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in this document.");
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance(symbol, location, level, host, rotation);
            Doc.Add(fi);
            return fi;
        }
    }
}
