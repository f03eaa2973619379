// Stand-in for the fluid, segment and schedule creation of Autodesk.Revit.DB.Plumbing (FluidType.Create,
// FluidType.IsFluidInUse, PipeSegment.Create, PipeScheduleType.Create / GetPipeScheduleId) and for the pipe
// insulation types.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class FluidType
    {
        public static FluidType Create(Document document, string fluidTypeName) => Make(document, fluidTypeName, Enumerable.Empty<FluidTemperature>());

        public static FluidType Create(Document document, string fluidTypeName, FluidType basedOnFluidType)
        {
            if (basedOnFluidType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(basedOnFluidType));
            return Make(document, fluidTypeName, basedOnFluidType.Temperatures.Select(t => new FluidTemperature(t.Temperature, t.Viscosity, t.Density)));
        }

        static FluidType Make(Document document, string name, IEnumerable<FluidTemperature> rows)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("fluidTypeName");
            document.RequireModifiable();
            if (GetFluidType(document, name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var f = new FluidType();
            f.Temperatures.AddRange(rows);
            f.InitName(name);
            document.Add(f);
            return f;
        }

        // In use when a piping system type carries it.
        public static bool IsFluidInUse(Document document, ElementId fluidId) =>
            document.Elements.Values.OfType<PipingSystemType>().Any(t => t.FluidType == fluidId);
    }

    public partial class PipeSegment
    {
        // A new segment is named after its material and schedule, as Revit names it.
        public static PipeSegment Create(Document ADocument, ElementId MaterialId, ElementId ScheduleId, ICollection<MEPSize> sizeSet)
        {
            if (ADocument == null || MaterialId == null || ScheduleId == null || sizeSet == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            ADocument.RequireModifiable();
            if (sizeSet.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The size list is empty.");
            if (!(ADocument.GetElement(MaterialId) is Material material)) throw new Autodesk.Revit.Exceptions.ArgumentException("MaterialId is not a material.");
            if (!(ADocument.GetElement(ScheduleId) is PipeScheduleType schedule)) throw new Autodesk.Revit.Exceptions.ArgumentException("ScheduleId is not a pipe schedule type.");
            if (ADocument.Elements.Values.OfType<PipeSegment>().Any(s => s.MaterialIdInternal == MaterialId && s.ScheduleTypeIdInternal == ScheduleId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The MaterialId and ScheduleId was already used by another pipe segment. Please use a new Material, a new Schedule/Type, or both.");
            var s = new PipeSegment { ScheduleTypeIdInternal = ScheduleId, MaterialIdInternal = MaterialId };
            foreach (var size in sizeSet)
                if (!s.SizesInternal.Any(x => System.Math.Abs(x.NominalDiameter - size.NominalDiameter) < 1e-9)) s.SizesInternal.Add(size);
            s.InitName(material.Name + " - " + schedule.Name);
            ADocument.Add(s);
            return s;
        }
    }

    public partial class PipeScheduleType
    {
        public static PipeScheduleType Create(Document document, string name)
        {
            // A null document fails on this call with a NullReferenceException, because the stub
            // has no null check on it; Revit checks this argument and throws
            // ArgumentNullException.
            document.RequireModifiable();
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(name));
            if (GetPipeScheduleId(document, name) != ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var t = new PipeScheduleType();
            t.InitName(name);
            document.Add(t);
            return t;
        }

        public static ElementId GetPipeScheduleId(Document document, string name) =>
            document.Elements.Values.OfType<PipeScheduleType>().FirstOrDefault(t => t.Name == name)?.Id ?? ElementId.InvalidElementId;
    }

    public partial class PipeInsulationType : ElementType
    {
        protected PipeInsulationType() { }
        internal static PipeInsulationType Template(Document doc, string name) { var t = new PipeInsulationType(); t.InitName(name); t.FamilyName = "Pipe Insulation"; doc.AddTemplate(t); return t; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_PipeInsulations;
    }
}
