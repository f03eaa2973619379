// Stand-in for Autodesk.Revit.DB.ConnectorElement (Revit API): a connector drawn in a family document, made from its
// family's connector definition; its system, description, flow direction and size read and write that definition.
// A family opened for editing gets its connectors and its family's stored data; loaded back, they go to the project.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ConnectorElement : Element
    {
        internal ConnectorDef Def;

        ConnectorElement() { }

        internal static ConnectorElement Template(Document familyDoc, ConnectorDef def)
        {
            var e = new ConnectorElement { Def = def };
            familyDoc.AddTemplate(e);
            return e;
        }

        public Domain Domain => Def.Domain;
        public XYZ Origin => Def.Origin;
        public Transform CoordinateSystem => Def.LocalFrame();
        public ConnectorProfileType Shape => Def.Shape;

        public double Radius
        {
            get => Def.Radius;
            set { var old = Def.Radius; Document.Changed(this, () => Def.Radius = old); Def.Radius = value; }
        }

        public MEPSystemClassification SystemClassification
        {
            get => Def.Classification;
            set
            {
                if (!IsSystemClassificationValid(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The system classification is not valid for this connector.");
                var old = Def.Classification;
                Document.Changed(this, () => Def.Classification = old);
                Def.Classification = value;
            }
        }

        // The classifications a connector of this domain can take.
        public bool IsSystemClassificationValid(MEPSystemClassification systemClassification) => Def.Domain switch
        {
            Domain.DomainPiping => Enum.IsDefined(typeof(Autodesk.Revit.DB.Plumbing.PipeSystemType), (int)systemClassification)
                && systemClassification != MEPSystemClassification.UndefinedSystemClassification && systemClassification != MEPSystemClassification.Fitting,
            Domain.DomainHvac => Enum.IsDefined(typeof(Autodesk.Revit.DB.Mechanical.DuctSystemType), (int)systemClassification)
                && systemClassification != MEPSystemClassification.UndefinedSystemClassification && systemClassification != MEPSystemClassification.Fitting,
            _ => false,
        };

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_CONNECTOR_DESCRIPTION, "Connector Description", StorageType.String,
                () => Def.Description, v => Def.Description = (string)v ?? ""));
            if (Def.Domain == Domain.DomainPiping || Def.Domain == Domain.DomainHvac)
                AddParameter(Parameter.BuiltIn(this, Def.Domain == Domain.DomainHvac ? BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM : BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM,
                    "Flow Direction", StorageType.Integer, () => (int)Def.Flow, v => Def.Flow = (FlowDirectionType)(int)v));
            if (Def.Shape == ConnectorProfileType.Round)
            {
                AddParameter(Parameter.BuiltIn(this, BuiltInParameter.CONNECTOR_RADIUS, "Radius", StorageType.Double,
                    () => Def.Radius, v => Def.Radius = (double)v, SpecTypeId.PipeSize));
                AddParameter(Parameter.BuiltIn(this, BuiltInParameter.CONNECTOR_DIAMETER, "Diameter", StorageType.Double,
                    () => Def.Radius * 2, v => Def.Radius = (double)v / 2, SpecTypeId.PipeSize));
            }
        }
    }

    public partial class ConnectorElement
    {
        // A family opened for editing (Document.EditFamily): its connectors, copied from the project family, in their
        // order, so the family document's connector ids are the same each time it is opened; and the family's
        // extensible storage on the family document's own family.
        internal static void OpenIn(Document familyDoc, Family loadedFamily)
        {
            familyDoc.OwnerFamily?.CopyEntitiesFrom(loadedFamily);
            foreach (var def in loadedFamily.ConnectorDefs) Template(familyDoc, Copy(def));
        }

        // A family document loaded back (Document.LoadFamily): the project family's connectors take the family
        // document's settings (the placed instances' connectors read them), and its stored data comes along. Journaled.
        internal static void LoadInto(Document familyDoc, Family target)
        {
            var drawn = familyDoc.Elements.Values.OfType<ConnectorElement>().Select(c => c.Def).ToList();
            var oldDefs = target.ConnectorDefs.ToList();
            var oldValues = oldDefs.Select(Copy).ToList();
            target.Document.Journal.Add(() =>
            {
                for (int i = 0; i < oldDefs.Count; i++) CopyInto(oldValues[i], oldDefs[i]);
                target.ConnectorDefs.Clear();
                target.ConnectorDefs.AddRange(oldDefs);
            });
            var kept = new List<ConnectorDef>();
            foreach (var def in drawn)
            {
                var had = oldDefs.FirstOrDefault(d => d.Id == def.Id);
                if (had != null) CopyInto(def, had);
                kept.Add(had ?? Copy(def));
            }
            target.ConnectorDefs.Clear();
            target.ConnectorDefs.AddRange(kept);
            if (familyDoc.OwnerFamily != null) target.SetEntitiesFrom(familyDoc.OwnerFamily);
        }

        static ConnectorDef Copy(ConnectorDef d)
        {
            var c = new ConnectorDef();
            CopyInto(d, c);
            return c;
        }

        static void CopyInto(ConnectorDef from, ConnectorDef to)
        {
            to.Id = from.Id; to.Domain = from.Domain; to.Shape = from.Shape; to.Origin = from.Origin; to.Direction = from.Direction;
            to.WidthAxis = from.WidthAxis; to.Radius = from.Radius; to.Width = from.Width; to.Height = from.Height;
            to.Classification = from.Classification; to.Flow = from.Flow; to.FlowValue = from.FlowValue; to.Description = from.Description;
        }
    }

    public partial class FamilyManager
    {
        // The family parameter a connector's or element's parameter is tied to. The stand-in's families tie none.
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter)
        {
            if (elementParameter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementParameter));
            return null;
        }
    }
}
