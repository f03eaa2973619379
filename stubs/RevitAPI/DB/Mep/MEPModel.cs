// Stand-in for the MEP side of family instances (FamilyInstance.MEPModel, MEPModel, MechanicalFitting) and for
// placing and moving them (Creation.Document.NewFamilyInstance, NewReferencePlane, ReferencePlane,
// ElementTransformUtils): a family defines its connectors in its own coordinates; an instance carries them
// through its placement, so moving or turning it moves them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    // A connector as its family defines it, in the family's coordinates.
    internal sealed class ConnectorDef
    {
        public int Id;
        public Domain Domain;
        public ConnectorProfileType Shape = ConnectorProfileType.Round;
        public XYZ Origin = XYZ.Zero;
        public XYZ Direction = XYZ.BasisZ;    // out of the family
        public XYZ WidthAxis;                 // square to Direction; null for the default
        public double Radius = 1.0 / 24, Width = 1, Height = 1;
        public MEPSystemClassification Classification;
        public FlowDirectionType Flow = FlowDirectionType.Bidirectional;
        public double FlowValue;
        public string Description = "";

        internal Transform LocalFrame()
        {
            XYZ z = Direction.Normalize();
            XYZ x = WidthAxis ?? (Math.Abs(z.Z) < 0.999 ? XYZ.BasisZ.CrossProduct(z) : XYZ.BasisX);
            x = (x - z * x.DotProduct(z)).Normalize();
            var t = Transform.Identity;
            t.Origin = Origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
            return t;
        }
    }

    public partial class Family
    {
        internal readonly List<ConnectorDef> ConnectorDefs = new List<ConnectorDef>();
        internal PartType PartTypeInternal = PartType.Undefined;
    }

    public partial class FamilyInstance
    {
        List<FamilyConnector> _mepConnectors;
        MEPModel _mepModel;
        // The instance's turn beyond its rotation about Z (a fitting lying in any plane, a turned accessory).
        internal Transform MepOrientation = Transform.Identity;

        static readonly HashSet<BuiltInCategory> MepCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment,
        };

        internal static bool IsFittingCategory(BuiltInCategory? c) =>
            c == BuiltInCategory.OST_PipeFitting || c == BuiltInCategory.OST_DuctFitting || c == BuiltInCategory.OST_PipeAccessory || c == BuiltInCategory.OST_DuctAccessory;

        // The MEP side of the instance: a fitting's for fittings and accessories, null for a family with no connectors.
        public MEPModel MEPModel
        {
            get
            {
                var family = Symbol?.Family;
                if (family == null) return null;
                if (family.ConnectorDefs.Count == 0 && _mepConnectors == null && !MepCategories.Contains(family.FamilyBuiltInCategory)) return null;
                return _mepModel ??= IsFittingCategory(family.FamilyBuiltInCategory)
                    ? new Autodesk.Revit.DB.Mechanical.MechanicalFitting(this)
                    : new FamilyMepModel(this);
            }
        }

        // Where the instance's own coordinates sit in the model.
        internal Transform MepTransform
        {
            get
            {
                var lp = Location as LocationPoint;
                var t = Transform.CreateRotation(XYZ.BasisZ, lp?.Rotation ?? 0).Multiply(MepOrientation);
                t.Origin = lp?.Point ?? XYZ.Zero;
                return t;
            }
        }

        internal List<FamilyConnector> MepConnectorList()
        {
            if (_mepConnectors == null)
            {
                var family = Symbol?.Family;
                _mepConnectors = family == null ? new List<FamilyConnector>()
                    : family.ConnectorDefs.Select(d => new FamilyConnector(this, d.Id, d.Domain, d)).ToList();
            }
            return _mepConnectors;
        }

        // Gives the instance connectors of its own, placed in the model (a fitting made for the ends it joins).
        internal List<FamilyConnector> SetMepConnectors(IEnumerable<(ConnectorDef Def, Transform World)> connectors)
        {
            var inverse = MepTransform.Inverse;
            _mepConnectors = connectors.Select(c =>
            {
                var fc = new FamilyConnector(this, c.Def.Id, c.Def.Domain, c.Def);
                fc.Local = inverse.Multiply(c.World);
                return fc;
            }).ToList();
            return _mepConnectors;
        }

        internal void SetMepOrientation(Transform orientation)
        {
            var old = MepOrientation;
            Document?.Changed(this, () => MepOrientation = old);
            MepOrientation = orientation;
        }

        // Turns the instance about an axis in the model; its connectors turn with it.
        internal void RotateMep(Line axis, double angle) => TransformMep(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        // Places the instance with a transform in any direction; its connectors go with it.
        internal void TransformMep(Transform r)
        {
            var lp = (LocationPoint)Location;
            var full = MepTransform;
            var turned = r.Multiply(full);
            var unZ = Transform.CreateRotation(XYZ.BasisZ, -lp.Rotation);
            var m = unZ.Multiply(turned);
            m.Origin = XYZ.Zero;
            SetMepOrientation(m);
            lp.Point = turned.Origin;
        }

        // A deleted instance lets go of everything joined to it.
        internal override void OnDeleted()
        {
            base.OnDeleted();
            if (_mepConnectors != null) foreach (var c in _mepConnectors) c.UnlinkAll();
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (FamilyInstance)base.MemberwiseCloneElement();
            copy._location = new LocationPoint(copy, _location.Point, _location.Rotation);
            copy._mepModel = null;
            if (_mepConnectors != null)
                copy._mepConnectors = _mepConnectors.Select(c => new FamilyConnector(copy, c.Id, c.Domain, c.Def) { Local = new Transform(c.Local), R = c.R, W = c.W, H = c.H }).ToList();
            return copy;
        }
    }

    // A connector of a family instance: the family's, carried by the instance's placement.
    internal sealed class FamilyConnector : Connector
    {
        readonly FamilyInstance _instance;
        internal readonly ConnectorDef Def;
        internal Transform Local;
        internal double R, W, H;

        internal FamilyConnector(FamilyInstance instance, int id, Domain domain, ConnectorDef def) : base(instance, id, domain, ConnectorType.End)
        {
            _instance = instance; Def = def; Local = def.LocalFrame(); R = def.Radius; W = def.Width; H = def.Height;
        }

        internal override Transform Frame => _instance.MepTransform.Multiply(Local);
        internal override ConnectorProfileType ShapeInternal => Def.Shape;

        internal override double RadiusInternal { get => R; set => Set(ref R, value, v => R = v); }
        internal override double WidthInternal { get => W; set => Set(ref W, value, v => W = v); }
        internal override double HeightInternal { get => H; set => Set(ref H, value, v => H = v); }

        void Set(ref double field, double value, Action<double> restore)
        {
            double old = field;
            _instance.Document?.Changed(_instance, () => restore(old));
            field = value;
        }

        internal override MEPSystemClassification Classification =>
            FamilyInstance.IsFittingCategory(_instance.Symbol?.Family?.FamilyBuiltInCategory) ? MEPSystemClassification.Fitting : Def.Classification;
        internal override FlowDirectionType FlowDirection => Def.Flow;
        internal override double FlowInternal => Def.FlowValue;
        internal override string DescriptionInternal => Def.Description;

        internal override MEPConnectorInfo MepInfo()
        {
            var values = new Dictionary<long, ParameterValue>
            {
                [(long)(Domain == Domain.DomainHvac ? BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM : BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM)] = new IntegerParameterValue((int)Def.Flow),
                [(long)BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM] = new IntegerParameterValue((int)Def.Classification),
            };
            return new MEPFamilyConnectorInfo(Id == 1, values);
        }
    }

    public abstract partial class MEPModel : APIObject
    {
        internal readonly FamilyInstance Instance;
        internal MEPModel(FamilyInstance instance) { Instance = instance; }
        public ConnectorManager ConnectorManager => new ConnectorManager(Instance, () => Instance.MepConnectorList());
    }

    // The MEP model of a fixture, a terminal or equipment.
    internal sealed class FamilyMepModel : MEPModel
    {
        internal FamilyMepModel(FamilyInstance instance) : base(instance) { }
    }

}

namespace Autodesk.Revit.DB.Mechanical
{
    // The MEP model of a fitting or an accessory: its part type.
    public partial class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(FamilyInstance instance) : base(instance) { }
        public PartType PartType => Instance.Symbol?.Family?.PartTypeInternal ?? PartType.Undefined;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        // A family instance on a work plane: its Z along the plane's normal, its X along the reference direction.
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            RequirePlaceable(symbol);
            var host = Doc.GetElement(reference) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not of an element of the document.");
            XYZ z = host is ReferencePlane plane ? plane.Normal : reference.PlanarFaceIn(Doc)?.FaceNormal
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a work plane or a planar face.");
            XYZ x = referenceDirection - z * referenceDirection.DotProduct(z);
            if (x.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference direction is normal to the work plane.");
            x = x.Normalize();
            var level = Doc.GetElement(Level.GetNearestLevelId(Doc, location.Z)) as Level;
            var fi = new FamilyInstance(symbol, location, level) { Host = host };
            var m = Transform.Identity;
            m.BasisX = x; m.BasisY = z.CrossProduct(x); m.BasisZ = z;
            fi.MepOrientation = m;
            Doc.Add(fi);
            return fi;
        }

        static void RequirePlaceable(FamilySymbol symbol)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        }
    }
}
