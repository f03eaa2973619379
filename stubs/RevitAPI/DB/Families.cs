// Stand-in for Revit's families (Family, FamilySymbol, FamilyInstance): loaded families hold their types;
// an instance stands at a point (or on a host) with its type's parameters beside its own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A family keeps its category and placement type and finds its types by scanning the document.
    /// Activating a type, or flipping an instance's hand or facing, goes through Document.Changed
    /// with the old value so it can be undone. An instance's orientations and total transform come
    /// from its location's rotation about Z and its point.
    /// </summary>
    public enum FamilyPlacementType
    {
        OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4,
        CurveBased = 5, CurveBasedDetail = 6, CurveDrivenStructural = 7, Adaptive = 8, Invalid = 9,
    }

    public partial class Family : Element
    {
        internal BuiltInCategory FamilyBuiltInCategory = BuiltInCategory.OST_GenericModel;
        protected Family() { }

        internal static Family Template(Document doc, string name, BuiltInCategory category, FamilyPlacementType placement)
        {
            var f = new Family { FamilyBuiltInCategory = category, FamilyPlacementType = placement };
            f.InitName(name);
            doc.AddTemplate(f);
            return f;
        }

        public Category FamilyCategory { get => Category.GetCategory(Document, FamilyBuiltInCategory); set => SetFamilyCategory(value); }
        public FamilyPlacementType FamilyPlacementType { get; internal set; }
        public bool IsEditable => true;
        public bool IsInPlace => false;
        public bool IsUserCreated => true;
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Elements.Values.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }

    public partial class FamilySymbol : ElementType
    {
        bool _active;
        protected FamilySymbol() { }

        internal static FamilySymbol Template(Document doc, Family family, string name, Action<FamilySymbol> init = null)
        {
            var s = new FamilySymbol { Family = family };
            s.InitName(name);
            doc.AddTemplate(s);
            init?.Invoke(s);
            return s;
        }

        public Family Family { get; internal set; }
        public override string FamilyName { get => Family?.Name ?? ""; internal set { } }
        public bool IsActive => _active;
        public void Activate()
        {
            if (_active) return;
            Document.Changed(this, () => _active = false);
            _active = true;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => Family?.FamilyBuiltInCategory;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == Family;
    }

    public partial class FamilyInstance : Instance
    {
        LocationPoint _location;
        protected FamilyInstance() { }

        internal FamilyInstance(FamilySymbol symbol, XYZ point, Level level)
        {
            InitTypeId(symbol.Id);
            LevelIdInternal = level?.Id ?? ElementId.InvalidElementId;
            _location = new LocationPoint(this, point);
        }

        internal ElementId LevelIdInternal = ElementId.InvalidElementId;

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public Element Host { get; internal set; }
        /// <summary>
        /// HostFace is always null in this stub; in Revit a face-hosted instance gives a reference
        /// to its host face.
        /// </summary>
        public Reference HostFace => null;
        public FamilyInstance SuperComponent { get; internal set; }
        public override Location Location => _location;
        public override ElementId LevelId => LevelIdInternal;
        public XYZ HandOrientation => Rotate(XYZ.BasisX) * (HandFlipped ? -1 : 1);
        public XYZ FacingOrientation => Rotate(XYZ.BasisY) * (FacingFlipped ? -1 : 1);
        public bool HandFlipped { get; private set; }
        public bool FacingFlipped { get; private set; }
        public bool Mirrored => HandFlipped ^ FacingFlipped;
        public bool CanFlipHand => true;
        public bool CanFlipFacing => true;
        public bool CanFlipWorkPlane => false;
        /// <summary>
        /// Setting IsWorkPlaneFlipped is ignored in this stub and it always reads false, whereas
        /// Revit flips the work plane where the family allows it.
        /// </summary>
        public bool IsWorkPlaneFlipped { get => false; set { } }
        public bool flipHand() { bool old = HandFlipped; Document.Changed(this, () => HandFlipped = old); HandFlipped = !HandFlipped; return true; }
        public bool flipFacing() { bool old = FacingFlipped; Document.Changed(this, () => FacingFlipped = old); FacingFlipped = !FacingFlipped; return true; }

        XYZ Rotate(XYZ v) => Transform.CreateRotation(XYZ.BasisZ, _location?.Rotation ?? 0).OfVector(v);

        public override Transform GetTotalTransform()
        {
            var t = Transform.CreateRotation(XYZ.BasisZ, _location?.Rotation ?? 0);
            t.Origin = _location?.Point ?? XYZ.Zero;
            return t;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => Symbol?.Family?.FamilyBuiltInCategory;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == Host || other == SuperComponent;
    }
}

namespace Autodesk.Revit.Creation
{
    // Stand-in for Autodesk.Revit.Creation.Document (Revit API): the document's element factory.
    public partial class Document
    {
        internal readonly Autodesk.Revit.DB.Document Doc;
        internal Document(Autodesk.Revit.DB.Document doc) { Doc = doc; }
    }

    public partial class ItemFactoryBase { }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
    }
}
