// Stand-in for Revit's electrical circuits as the element tools read them (ElectricalSystem,
// MEPModel.GetElectricalSystems): a circuit is an MEP system of its members, fed from its panel.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class MEPModel
    {
        // The circuits whose members include the instance.
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            Instance.Document.Elements.Values.OfType<ElectricalSystem>().Where(s => s.MemberIds.Contains(Instance.Id)).ToHashSet();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalSystem : MEPSystem
    {
        protected ElectricalSystem() { }
        public string CircuitNumber { get; internal set; } = "";
        public string PanelName => BaseEquipment?.Name ?? "";
        public int StartSlot { get; internal set; }
        public int PolesNumber { get; internal set; } = 1;
        public CircuitType CircuitType { get; internal set; } = CircuitType.Circuit;
    }
}
