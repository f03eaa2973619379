// Stand-in for the duct side of Autodesk.Revit.DB.Mechanical (Revit API): ducts and duct placeholders, flex ducts,
// duct types, mechanical system types and systems, and MechanicalUtils (break, air terminals on ducts, placeholder
// joins and conversion).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctShape { Round = 0, Rectangular = 1, Oval = 2 }

    public partial class Duct : MEPCurve
    {
        protected Duct() { }

        internal override BuiltInCategory? BuiltInCategoryInternal => PlaceholderInternal ? BuiltInCategory.OST_PlaceHolderDucts : BuiltInCategory.OST_DuctCurves;
        internal override Domain DomainInternal => Domain.DomainHvac;
        internal override ConnectorProfileType ShapeInternal => DuctType?.ShapeInternal ?? ConnectorProfileType.Rectangular;

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, systemTypeId, ductTypeId, levelId, startPoint, endPoint, false);

        public static Duct CreatePlaceholder(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, systemTypeId, ductTypeId, levelId, startPoint, endPoint, true);

        static Duct Make(Document doc, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ a, XYZ b, bool placeholder)
        {
            doc.RequireModifiable();
            if (!(doc.GetElement(ductTypeId) is DuctType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("ductTypeId is not a duct type.");
            if (!(doc.GetElement(systemTypeId) is MechanicalSystemType)) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a mechanical system type.");
            var duct = new Duct { PlaceholderInternal = placeholder, DiameterInternal = type.DefaultDiameter, WidthInternal = type.DefaultWidth, HeightInternal = type.DefaultHeight };
            duct.InitRun(doc, ductTypeId, levelId, systemTypeId, a, b);
            doc.Add(duct);
            return duct;
        }

        public bool IsPlaceholder => PlaceholderInternal;

        public DuctType DuctType
        {
            get => Document?.GetElement(GetTypeId()) as DuctType;
            set => ChangeTypeId(value.Id);
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            DuctParameters.Add(this);
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId,
                () => SystemTypeIdInternal, v => SetSystemType((ElementId)v, typeof(MechanicalSystemType))));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_DUCT_SLOPE, "Slope", StorageType.Double, () => Slope, v => Slope = (double)v));
        }
    }

    // The size parameters of a duct or flex duct: the diameter of a round one, the width and height of a shaped one.
    internal static class DuctParameters
    {
        /// <summary>
        /// All three size parameters are added to every duct and flex duct, and the ones that don't
        /// fit the shape read 0. In Revit, a round duct has no Width or Height parameter and a
        /// rectangular or oval one has no Diameter parameter.
        /// </summary>
        internal static void Add(MEPCurve m)
        {
            m.AddParameter(Parameter.BuiltIn(m, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", StorageType.Double,
                () => m.ShapeInternal == ConnectorProfileType.Round ? m.DiameterInternal : 0.0, v => m.SetDiameter((double)v), SpecTypeId.DuctSize));
            m.AddParameter(Parameter.BuiltIn(m, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double,
                () => m.ShapeInternal == ConnectorProfileType.Round ? 0.0 : m.WidthInternal, v => m.SetWidth((double)v), SpecTypeId.DuctSize));
            m.AddParameter(Parameter.BuiltIn(m, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double,
                () => m.ShapeInternal == ConnectorProfileType.Round ? 0.0 : m.HeightInternal, v => m.SetHeight((double)v), SpecTypeId.DuctSize));
        }
    }

    public partial class DuctType : MEPCurveType
    {
        internal ConnectorProfileType ShapeInternal = ConnectorProfileType.Rectangular;
        internal double DefaultDiameter = 1, DefaultWidth = 1, DefaultHeight = 1;
        protected DuctType() { }

        internal static DuctType Template(Document doc, string familyName, string name, ConnectorProfileType shape)
        {
            var t = new DuctType { ShapeInternal = shape };
            t.InitName(name);
            t.FamilyName = familyName;
            doc.AddTemplate(t);
            return t;
        }

        public ConnectorProfileType Shape => ShapeInternal;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_DuctCurves;
    }

    public partial class FlexDuct : MEPCurve
    {
        protected FlexDuct() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_FlexDuctCurves;
        internal override Domain DomainInternal => Domain.DomainHvac;
        internal override ConnectorProfileType ShapeInternal => FlexDuctType?.ShapeInternal ?? ConnectorProfileType.Round;

        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points)
        {
            document.RequireModifiable();
            if (!(document.GetElement(ductTypeId) is FlexDuctType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("ductTypeId is not a flex duct type.");
            if (!(document.GetElement(systemTypeId) is MechanicalSystemType)) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a mechanical system type.");
            if (points == null || points.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A flex duct needs at least two points.");
            var flex = new FlexDuct { DiameterInternal = type.DefaultDiameter, WidthInternal = type.DefaultDiameter, HeightInternal = type.DefaultDiameter };
            flex.InitRun(document, ductTypeId, levelId, systemTypeId, points[0], points[points.Count - 1]);
            flex.InitCurve(new HermiteSpline(points, startTangent, endTangent));
            document.Add(flex);
            return flex;
        }

        public FlexDuctType FlexDuctType => Document?.GetElement(GetTypeId()) as FlexDuctType;
        public IList<XYZ> Points => ((HermiteSpline)CurveInternal).ControlPoints;
        public XYZ StartTangent => ((HermiteSpline)CurveInternal).StartTangent;
        public XYZ EndTangent => ((HermiteSpline)CurveInternal).EndTangent;

        internal override XYZ Along(int index) => index == 0 ? StartTangent : EndTangent;
        internal override void MoveEndPoint(int index, XYZ to) => ((LocationCurve)Location).Curve = ((HermiteSpline)CurveInternal).WithEnd(index, to);

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            DuctParameters.Add(this);
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId,
                () => SystemTypeIdInternal, v => SetSystemType((ElementId)v, typeof(MechanicalSystemType))));
        }
    }

    public partial class FlexDuctType : MEPCurveType
    {
        internal ConnectorProfileType ShapeInternal = ConnectorProfileType.Round;
        internal double DefaultDiameter = 0.5;
        protected FlexDuctType() { }

        internal static FlexDuctType Template(Document doc, string name, ConnectorProfileType shape)
        {
            var t = new FlexDuctType { ShapeInternal = shape };
            t.InitName(name);
            t.FamilyName = "Flex Duct Types";
            doc.AddTemplate(t);
            return t;
        }

        public ConnectorProfileType Shape => ShapeInternal;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_FlexDuctCurves;
    }

    public partial class MechanicalSystemType : MEPSystemType
    {
        protected MechanicalSystemType() { }

        internal static MechanicalSystemType Template(Document doc, string name, MEPSystemClassification classification, string abbreviation) =>
            AddTemplate(doc, new MechanicalSystemType(), name, classification, abbreviation);

        public static MechanicalSystemType Create(Document ADoc, MEPSystemClassification systemClassification, string name) =>
            AddCreated(ADoc, new MechanicalSystemType(), systemClassification, name);

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_DuctSystem;
    }

    public partial class MechanicalSystem : MEPSystem
    {
        internal MechanicalSystem() { DomainInternal = Domain.DomainHvac; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_DuctSystem;

        public DuctSystemType SystemType =>
            (DuctSystemType)(int)((Document.GetElement(GetTypeId()) as MEPSystemType)?.SystemClassification ?? MEPSystemClassification.UndefinedSystemClassification);

        // The ducts and fittings of the system.
        public ElementSet DuctNetwork => new ElementSet(Elements.List.Where(e => e is MEPCurve || e is FamilyInstance fi && fi.MEPModel is MechanicalFitting));

        public static MechanicalSystem Create(Document ADocument, ElementId systemTypeId) => Create(ADocument, systemTypeId, null);

        public static MechanicalSystem Create(Document ADocument, ElementId systemTypeId, string name)
        {
            if (!(ADocument.GetElement(systemTypeId) is MechanicalSystemType type))
                throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a mechanical system type.");
            return AddNew(ADocument, new MechanicalSystem(), systemTypeId, type.Name, name);
        }
    }

    public static partial class MechanicalUtils
    {
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) =>
            MepFittings.Break(document, document.GetElement(ductId) as Duct ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ductId is not a duct."), ptBreak).Id;

        // Joins an air terminal sitting on a face of a duct, its connector pointing into the duct; false when it does not.
        public static bool ConnectAirTerminalOnDuct(Document document, ElementId airTerminalId, ElementId ductId) =>
            MepFittings.TerminalOnDuct(document,
                document.GetElement(airTerminalId) as FamilyInstance ?? throw new Autodesk.Revit.Exceptions.ArgumentException("airTerminalId is not a family instance."),
                document.GetElement(ductId) as Duct ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ductId is not a duct."));

        public static bool ConnectDuctPlaceholdersAtElbow(Document document, Connector connector1, Connector connector2) =>
            MepFittings.PlaceholderElbow(document, connector1, connector2);

        public static bool ConnectDuctPlaceholdersAtTee(Document document, ElementId connector1, ElementId connector2) =>
            MepFittings.PlaceholderTee(document, connector1, connector2);

        public static ICollection<ElementId> ConvertDuctPlaceholders(Document document, ICollection<ElementId> placeholderIds) =>
            MepFittings.ConvertPlaceholders<Duct>(document, placeholderIds);
    }
}
