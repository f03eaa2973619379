// Stand-in for the connector members pipe sizing and connector reports read (Revit API): Connector.AssignedFlowDirection,
// Connector.ElectricalSystemType with its enumeration, an electrical circuit's voltage and loads, and
// InsulationLiningBase.GetInsulationIds.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        // The flow direction a family instance's connector was given in its family.
        public FlowDirectionType AssignedFlowDirection
        {
            get
            {
                if (!(Owner is FamilyInstance) || (Domain != Domain.DomainPiping && Domain != Domain.DomainHvac))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not in a family instance, or its domain is not DomainHvac or DomainPiping.");
                return FlowDirection;
            }
        }

        public Autodesk.Revit.DB.Electrical.ElectricalSystemType ElectricalSystemType
        {
            get
            {
                if (Domain != Domain.DomainElectrical) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not an electrical connector.");
                return (Autodesk.Revit.DB.Electrical.ElectricalSystemType)(int)Classification;
            }
        }
    }

    public partial class InsulationLiningBase
    {
        // The insulation and lining elements on a host element.
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            return document.Elements.Values.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostElementId).Select(i => i.Id).ToList();
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0, Data = 5, PowerCircuit = 6, Telephone = 9, Security = 10, FireAlarm = 11, NurseCall = 12,
        Controls = 13, Communication = 14, PowerBalanced = 30, PowerUnBalanced = 31,
    }

    public partial class ElectricalSystem
    {
        // Internal units: volts and volt-amperes carry Revit's ft², amperes are amperes.
        public double Voltage { get; internal set; }
        public double ApparentLoad { get; internal set; }
        public double ApparentCurrent => Voltage > 0 ? ApparentLoad / Voltage : 0;
    }
}
