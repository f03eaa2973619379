// Stand-in for Autodesk.Revit.DB.Plumbing (Revit API): pipes and pipe placeholders, flex pipes, pipe types and
// segments, piping system types and systems, fluid types, and PlumbingUtils (break, placeholder joins and
// conversion, caps).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        protected Pipe() { }

        internal override BuiltInCategory? BuiltInCategoryInternal => PlaceholderInternal ? BuiltInCategory.OST_PlaceHolderPipes : BuiltInCategory.OST_PipeCurves;
        internal override Domain DomainInternal => Domain.DomainPiping;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, false);

        public static Pipe CreatePlaceholder(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, true);

        static Pipe Make(Document doc, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ a, XYZ b, bool placeholder)
        {
            doc.RequireModifiable();
            if (!(doc.GetElement(pipeTypeId) is PipeType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            if (!(doc.GetElement(systemTypeId) is PipingSystemType)) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a piping system type.");
            var pipe = new Pipe { PlaceholderInternal = placeholder, DiameterInternal = type.DefaultDiameter };
            pipe.InitRun(doc, pipeTypeId, levelId, systemTypeId, a, b);
            doc.Add(pipe);
            return pipe;
        }

        public bool IsPlaceholder => PlaceholderInternal;

        public PipeType PipeType
        {
            get => Document.GetElement(GetTypeId()) as PipeType;
            set => ChangeTypeId(value.Id);
        }

        // The segment the pipe's type uses at its size.
        public PipeSegment PipeSegment => Document.GetElement(SegmentId()) as PipeSegment;

        internal ElementId SegmentId()
        {
            var rpm = PipeType?.RoutingPreferenceManager;
            if (rpm == null) return ElementId.InvalidElementId;
            var cond = new RoutingConditions(RoutingPreferenceErrorLevel.None);
            cond.AppendCondition(new RoutingCondition(DiameterInternal));
            return rpm.GetMEPPartId(RoutingPreferenceRuleGroupType.Segments, cond);
        }

        MEPSize SizeNow() => PipeSegment?.SizesInternal.FirstOrDefault(s => Math.Abs(s.NominalDiameter - DiameterInternal) < 1e-6);

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double,
                () => DiameterInternal, v => SetDiameter((double)v), SpecTypeId.PipeSize));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, "Outside Diameter", StorageType.Double,
                () => SizeNow()?.OuterDiameter ?? DiameterInternal, null, SpecTypeId.PipeSize));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, "Inside Diameter", StorageType.Double,
                () => SizeNow()?.InnerDiameter ?? DiameterInternal, null, SpecTypeId.PipeSize));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId,
                () => SystemTypeIdInternal, v => SetSystemType((ElementId)v, typeof(PipingSystemType))));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_SLOPE, "Slope", StorageType.Double,
                () => Slope, v => Slope = (double)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_SEGMENT_PARAM, "Pipe Segment", StorageType.ElementId,
                () => SegmentId(), null));
        }
    }

    public partial class PipeType : MEPCurveType
    {
        internal double DefaultDiameter = 1.0 / 12;
        protected PipeType() { }
        internal static PipeType Template(Document doc, string name) { var t = new PipeType(); t.InitName(name); t.FamilyName = "Pipe Types"; doc.AddTemplate(t); return t; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_PipeCurves;
    }

    public partial class FlexPipe : MEPCurve
    {
        protected FlexPipe() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_FlexPipeCurves;
        internal override Domain DomainInternal => Domain.DomainPiping;

        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points)
        {
            document.RequireModifiable();
            if (!(document.GetElement(pipeTypeId) is FlexPipeType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a flex pipe type.");
            if (!(document.GetElement(systemTypeId) is PipingSystemType)) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a piping system type.");
            if (points == null || points.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A flex pipe needs at least two points.");
            var flex = new FlexPipe { DiameterInternal = type.DefaultDiameter };
            flex.InitRun(document, pipeTypeId, levelId, systemTypeId, points[0], points[points.Count - 1]);
            flex.InitCurve(new HermiteSpline(points, startTangent, endTangent));
            document.Add(flex);
            return flex;
        }

        public FlexPipeType FlexPipeType => Document.GetElement(GetTypeId()) as FlexPipeType;
        public IList<XYZ> Points => ((HermiteSpline)CurveInternal).ControlPoints;
        public XYZ StartTangent => ((HermiteSpline)CurveInternal).StartTangent;
        public XYZ EndTangent => ((HermiteSpline)CurveInternal).EndTangent;

        internal override XYZ Along(int index) => index == 0 ? StartTangent : EndTangent;
        internal override void MoveEndPoint(int index, XYZ to) => ((LocationCurve)Location).Curve = ((HermiteSpline)CurveInternal).WithEnd(index, to);

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double,
                () => DiameterInternal, v => SetDiameter((double)v), SpecTypeId.PipeSize));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId,
                () => SystemTypeIdInternal, v => SetSystemType((ElementId)v, typeof(PipingSystemType))));
        }
    }

    public partial class FlexPipeType : MEPCurveType
    {
        internal double DefaultDiameter = 1.0 / 12;
        protected FlexPipeType() { }
        internal static FlexPipeType Template(Document doc, string name) { var t = new FlexPipeType(); t.InitName(name); t.FamilyName = "Flex Pipe Types"; doc.AddTemplate(t); return t; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_FlexPipeCurves;
    }

    public partial class PipeSegment : Segment
    {
        protected PipeSegment() { }
        internal static PipeSegment Template(Document doc, string name, ElementId scheduleTypeId, IEnumerable<MEPSize> sizes)
        {
            var s = new PipeSegment { ScheduleTypeIdInternal = scheduleTypeId };
            s.SizesInternal.AddRange(sizes);
            s.InitName(name);
            doc.AddTemplate(s);
            return s;
        }
        internal ElementId ScheduleTypeIdInternal = ElementId.InvalidElementId;
        public ElementId ScheduleTypeId => ScheduleTypeIdInternal;
    }

    public partial class PipeScheduleType : ElementType
    {
        protected PipeScheduleType() { }
        internal static PipeScheduleType Template(Document doc, string name) { var t = new PipeScheduleType(); t.InitName(name); doc.AddTemplate(t); return t; }
    }

    public partial class PipingSystemType : MEPSystemType
    {
        ElementId _fluid = ElementId.InvalidElementId;
        double _temperature = 288.7055;
        protected PipingSystemType() { }

        internal static PipingSystemType Template(Document doc, string name, MEPSystemClassification classification, string abbreviation) =>
            AddTemplate(doc, new PipingSystemType(), name, classification, abbreviation);

        public static PipingSystemType Create(Document ADoc, MEPSystemClassification systemClassification, string name) =>
            AddCreated(ADoc, new PipingSystemType(), systemClassification, name);

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_PipingSystem;

        internal void InitFluid(ElementId fluid, double temperature) { _fluid = fluid; _temperature = temperature; }

        public ElementId FluidType
        {
            get => _fluid;
            set { var old = _fluid; Document?.Changed(this, () => _fluid = old); _fluid = value ?? ElementId.InvalidElementId; }
        }

        public double FluidTemperature
        {
            get => _temperature;
            set { var old = _temperature; Document?.Changed(this, () => _temperature = old); _temperature = value; }
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_FLUID_TYPE_PARAM, "Fluid Type", StorageType.ElementId, () => _fluid, v => _fluid = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_PIPE_FLUID_TEMPERATURE_PARAM, "Fluid Temperature", StorageType.Double,
                () => _temperature, v => _temperature = (double)v, SpecTypeId.PipingTemperature));
        }
    }

    public partial class PipingSystem : MEPSystem
    {
        internal PipingSystem() { DomainInternal = Domain.DomainPiping; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_PipingSystem;

        public PipeSystemType SystemType =>
            (PipeSystemType)(int)((Document.GetElement(GetTypeId()) as MEPSystemType)?.SystemClassification ?? MEPSystemClassification.UndefinedSystemClassification);

        // The runs and fittings of the system.
        public ElementSet PipingNetwork => new ElementSet(Elements.List.Where(e => e is MEPCurve || e is FamilyInstance fi && fi.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting));

        public static PipingSystem Create(Document ADocument, ElementId pipingSystemTypeId) => Create(ADocument, pipingSystemTypeId, null);

        public static PipingSystem Create(Document ADocument, ElementId pipingSystemTypeId, string name)
        {
            if (!(ADocument.GetElement(pipingSystemTypeId) is PipingSystemType type))
                throw new Autodesk.Revit.Exceptions.ArgumentException("pipingSystemTypeId is not a piping system type.");
            return AddNew(ADocument, new PipingSystem(), pipingSystemTypeId, type.Name, name);
        }
    }

    public partial class FluidTemperature : IDisposable
    {
        public FluidTemperature(double temperature, double viscosity, double density) { Temperature = temperature; Viscosity = viscosity; Density = density; }
        public double Temperature { get; }
        public double Viscosity { get; set; }
        public double Density { get; set; }
        /// <summary>
        /// Dispose has an empty body here, so the object stays usable after it is called; in Revit,
        /// Dispose releases the native object, and the object is no longer valid afterwards.
        /// </summary>
        public void Dispose() { }
    }

    // A fluid: its viscosity and density at each temperature it lists.
    public partial class FluidType : ElementType, IEnumerable<FluidTemperature>
    {
        internal List<FluidTemperature> Temperatures = new List<FluidTemperature>();
        protected FluidType() { }

        internal static FluidType Template(Document doc, string name, IEnumerable<FluidTemperature> temperatures)
        {
            var f = new FluidType();
            f.Temperatures.AddRange(temperatures);
            f.InitName(name);
            doc.AddTemplate(f);
            return f;
        }

        public static FluidType GetFluidType(Document document, string fluidName) =>
            document.Elements.Values.OfType<FluidType>().FirstOrDefault(f => f.Name == fluidName);

        public FluidTemperature GetTemperature(double temperature) => Temperatures.FirstOrDefault(t => Math.Abs(t.Temperature - temperature) < 1e-6);

        public void AddTemperature(FluidTemperature fluidTemperature)
        {
            if (GetTemperature(fluidTemperature.Temperature) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The fluid already lists that temperature.");
            Temperatures.Add(fluidTemperature);
            Document?.Changed(this, () => Temperatures.Remove(fluidTemperature));
        }

        public void RemoveTemperature(double temperature)
        {
            var t = GetTemperature(temperature) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The fluid does not list that temperature.");
            Temperatures.Remove(t);
            Document?.Changed(this, () => Temperatures.Add(t));
        }

        public IEnumerator<FluidTemperature> GetEnumerator() => Temperatures.OrderBy(t => t.Temperature).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override Element MemberwiseCloneElement()
        {
            var copy = (FluidType)base.MemberwiseCloneElement();
            copy.Temperatures = Temperatures.Select(t => new FluidTemperature(t.Temperature, t.Viscosity, t.Density)).ToList();
            return copy;
        }
    }

    public static partial class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) =>
            MepFittings.Break(document, document.GetElement(pipeId) as Pipe ?? throw new Autodesk.Revit.Exceptions.ArgumentException("pipeId is not a pipe."), ptBreak).Id;

        public static bool ConnectPipePlaceholdersAtElbow(Document document, Connector connector1, Connector connector2) =>
            MepFittings.PlaceholderElbow(document, connector1, connector2);

        public static bool ConnectPipePlaceholdersAtTee(Document document, ElementId connector1, ElementId connector2) =>
            MepFittings.PlaceholderTee(document, connector1, connector2);

        public static ICollection<ElementId> ConvertPipePlaceholders(Document document, ICollection<ElementId> placeholderIds) =>
            MepFittings.ConvertPlaceholders<Pipe>(document, placeholderIds);

        // Caps every open piping end of the element with the cap its pipe type's routing preferences give, or the type given.
        public static bool PlaceCapOnOpenEnds(Document document, ElementId elementId, ElementId typeId) =>
            MepFittings.CapOpenEnds(document, document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an element of the document."), typeId, Domain.DomainPiping);
    }
}
