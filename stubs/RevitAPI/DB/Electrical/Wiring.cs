// Stand-in for Revit's wires and circuits (Wire, WireType, WiringType, ElectricalCircuitPathMode, ElectricalSystem's panel,
// members and circuit path, MEPModel.GetAssignedElectricalSystems): a wire is a run of vertices in a plan view whose two
// ends join electrical connectors; a circuit is fed from slots of its panel and runs its path from the panel to its devices.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB.Electrical
{
    public enum WiringType { Arc = 0, Chamfer = 1 }

    public enum ElectricalCircuitPathMode { AllDevices = 0, FarthestDevice = 1, Custom = 2 }

    public partial class WireType : ElementType
    {
        protected WireType() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Wire;
    }

    public partial class Wire : MEPCurve
    {
        List<XYZ> _vertices = new List<XYZ>();
        WiringType _wiringType;
        protected Wire() { }

        // The connector ends take the connectors' origins; the vertices between keep the shape asked for.
        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType,
            IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            if (!(document.GetElement(wireTypeId) is WireType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("wireTypeId is not a wire type.");
            if (!(document.GetElement(viewId) is ViewPlan view) || view.IsTemplate || view.GenLevel == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a floor plan or reflected ceiling plan view.");
            foreach (var c in new[] { startConnectorTo, endConnectorTo })
                if (c != null && c.Domain != Domain.DomainElectrical)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The connector is not an electrical connector.");
            var pts = (vertexPoints ?? new List<XYZ>()).ToList();
            if (startConnectorTo != null) { if (pts.Count > 0) pts[0] = startConnectorTo.Origin; else pts.Add(startConnectorTo.Origin); }
            if (endConnectorTo != null) { if (pts.Count > 1) pts[pts.Count - 1] = endConnectorTo.Origin; else pts.Add(endConnectorTo.Origin); }
            if (pts.Count < 2 || pts[0].DistanceTo(pts[pts.Count - 1]) < 0.00256)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wire needs two ends apart.");
            var wire = new Wire { _vertices = pts, _wiringType = wiringType, OwnerViewId = view.Id };
            wire.InitRun(document, wireTypeId, view.GenLevel.Id, ElementId.InvalidElementId, pts[0], pts[pts.Count - 1]);
            document.Add(wire);
            if (startConnectorTo != null) wire.Ends()[0].ConnectTo(startConnectorTo);
            if (endConnectorTo != null) wire.Ends()[1].ConnectTo(endConnectorTo);
            return wire;
        }

        public WiringType WiringType => _wiringType;
        public int NumberOfVertices => _vertices.Count;
        public XYZ GetVertex(int index) => index >= 0 && index < _vertices.Count ? _vertices[index]
            : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index is not a vertex of the wire.");

        internal override Domain DomainInternal => Domain.DomainElectrical;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Wire;

        // Moving an end moves the end vertex with it.
        internal override void MoveEndPoint(int index, XYZ to)
        {
            var old = _vertices.ToList();
            Document?.Changed(this, () => _vertices = old);
            _vertices = _vertices.ToList();
            _vertices[index == 0 ? 0 : _vertices.Count - 1] = to;
            base.MoveEndPoint(index, to);
        }

        // A wire goes with the element one of its ends is joined to.
        internal override bool DependsOn(Element other) =>
            base.DependsOn(other) || Ends().Any(c => c.Links.Any(l => l.Owner.Id == other.Id));

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_ELEC_WIRE_HOT_ADJUSTMENT, "Hot Conductors", StorageType.Integer, 1));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_ELEC_WIRE_NEUTRAL_ADJUSTMENT, "Neutral Conductors", StorageType.Integer, 1));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_ELEC_WIRE_GROUND_ADJUSTMENT, "Ground Conductors", StorageType.Integer, 1));
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (Wire)base.MemberwiseCloneElement();
            copy._vertices = _vertices.ToList();
            return copy;
        }
    }

    public partial class ElectricalSystem
    {
        ElectricalCircuitPathMode _pathMode = ElectricalCircuitPathMode.AllDevices;
        double _pathOffset;
        List<XYZ> _customPath;

        // A circuit, spare or space fed from a panel's slot.
        internal static ElectricalSystem New(Document doc, FamilyInstance panel, CircuitType type, int slot)
        {
            var s = new ElectricalSystem { DomainInternal = Domain.DomainElectrical, CircuitType = type };
            doc.Add(s);
            s.SetBaseConnector(PanelConnector(panel));
            s.SetSlot(slot);
            return s;
        }

        internal static Connector PanelConnector(FamilyInstance panel) =>
            MepConnectors.Of(panel).FirstOrDefault(c => c.Domain == Domain.DomainElectrical)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The panel has no electrical connector.");

        // The slots the circuit takes on its panel.
        internal IEnumerable<int> Slots => StartSlot > 0 ? Enumerable.Range(StartSlot, Math.Max(1, PolesNumber)) : Enumerable.Empty<int>();

        internal void SetSlot(int slot)
        {
            var (oldSlot, oldNumber) = (StartSlot, CircuitNumber);
            Document.Changed(this, () => { StartSlot = oldSlot; CircuitNumber = oldNumber; });
            StartSlot = slot;
            CircuitNumber = slot > 0 ? slot.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // The first slot of the panel from which the circuit's poles are all free.
        internal int FirstFreeSlot(FamilyInstance panel)
        {
            var taken = panel.Document.Elements.Values.OfType<ElectricalSystem>()
                .Where(s => s.Id != Id && s.BaseEquipment?.Id == panel.Id).SelectMany(s => s.Slots).ToHashSet();
            int slot = 1;
            while (Enumerable.Range(slot, Math.Max(1, PolesNumber)).Any(taken.Contains)) slot++;
            return slot;
        }

        // The circuit's devices: its members other than the panel feeding it.
        IEnumerable<Element> Devices() => Elements.List.Where(e => e.Id != BaseEquipment?.Id);

        public void SelectPanel(FamilyInstance panel)
        {
            if (panel == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("panel");
            var connector = PanelConnector(panel);
            if (BaseEquipment is Element previous && previous.Id != panel.Id) RemoveMember(previous);
            SetBaseConnector(connector);
            SetSlot(FirstFreeSlot(panel));
        }

        public bool AddToCircuit(ElementSet components)
        {
            foreach (Element e in components)
                if (!MepConnectors.Of(e).Any(c => c.Domain == Domain.DomainElectrical))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + e.Id + " has no electrical connector.");
            bool any = false;
            foreach (Element e in components) any |= AddMember(e);
            return any;
        }

        public ElectricalCircuitPathMode CircuitPathMode
        {
            get => _pathMode;
            set
            {
                if (value == ElectricalCircuitPathMode.Custom && _customPath == null)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A custom path is set with SetCircuitPath.");
                var old = _pathMode;
                Document.Changed(this, () => _pathMode = old);
                _pathMode = value;
            }
        }

        public double PathOffset
        {
            get => _pathOffset;
            set { var old = _pathOffset; Document.Changed(this, () => _pathOffset = old); _pathOffset = value; }
        }

        // From the panel's connector to the devices' connectors: each next nearest, or straight to the farthest.
        public IList<XYZ> GetCircuitPath()
        {
            if (_pathMode == ElectricalCircuitPathMode.Custom && _customPath != null) return _customPath.ToList();
            var path = new List<XYZ>();
            if (BaseEquipmentConnector?.Origin is XYZ start) path.Add(start);
            var stops = Devices().Select(e => MepConnectors.Of(e).FirstOrDefault(c => c.Domain == Domain.DomainElectrical)?.Origin)
                .Where(o => o != null).ToList();
            if (_pathMode == ElectricalCircuitPathMode.FarthestDevice && path.Count > 0 && stops.Count > 0)
            {
                path.Add(stops.OrderByDescending(o => o.DistanceTo(path[0])).First());
                return path;
            }
            while (stops.Count > 0)
            {
                var next = path.Count == 0 ? stops[0] : stops.OrderBy(o => o.DistanceTo(path[path.Count - 1])).First();
                path.Add(next);
                stops.Remove(next);
            }
            return path;
        }

        // A path starts at the panel's connector and has no zero-length leg.
        public bool IsCircuitPathValid(IList<XYZ> pathPoints)
        {
            if (pathPoints == null || pathPoints.Count < 2) return false;
            for (int i = 1; i < pathPoints.Count; i++)
                if (pathPoints[i].DistanceTo(pathPoints[i - 1]) < 0.00256) return false;
            var start = BaseEquipmentConnector?.Origin;
            return start == null || pathPoints[0].DistanceTo(start) < 1e-6;
        }

        public void SetCircuitPath(IList<XYZ> pathPoints)
        {
            if (!IsCircuitPathValid(pathPoints))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The path is not a valid circuit path.");
            var (oldPath, oldMode) = (_customPath, _pathMode);
            Document.Changed(this, () => { _customPath = oldPath; _pathMode = oldMode; });
            _customPath = pathPoints.ToList();
            _pathMode = ElectricalCircuitPathMode.Custom;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPModel
    {
        // The circuits the instance feeds as their panel.
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            Instance.Document.Elements.Values.OfType<ElectricalSystem>().Where(s => s.BaseEquipment?.Id == Instance.Id).ToHashSet();
    }
}
