// Stand-in for the MEP connector and system API as far as the element tools reach it (Connector, ConnectorSet,
// ConnectorManager, MEPModel, MEPCurve, MEPSystem, ElectricalSystem, FlexDuct): a family instance has an
// MEP model only when its family has connectors, and the element tools' families have none.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, MasterSurface = 4, Physical = 19, Reference = 64, Logical = 128 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    public partial class Connector : APIObject
    {
        internal Connector(Element owner, int id, Domain domain, XYZ origin) { Owner = owner; Id = id; Domain = domain; Origin = origin; }
        internal readonly List<Connector> Joined = new();
        public Element Owner { get; }
        public int Id { get; }
        public Domain Domain { get; }
        public XYZ Origin { get; }
        public ConnectorType ConnectorType => ConnectorType.End;
        public bool IsConnected => Joined.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(Joined);
        public bool IsConnectedTo(Connector connector) => Joined.Contains(connector);
        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector == this || Joined.Contains(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors cannot be connected.");
            var doc = Owner.Document;
            doc.RequireModifiable();
            Joined.Add(connector); connector.Joined.Add(this);
            doc.Journal.Add(() => { Joined.Remove(connector); connector.Joined.Remove(this); });
        }
    }

    public partial class ConnectorSet : APIObject, System.Collections.IEnumerable
    {
        readonly List<Connector> _list;
        public ConnectorSet() { _list = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> list) { _list = list.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public void Insert(Connector item) { if (!_list.Contains(item)) _list.Add(item); }
        public bool Contains(Connector item) => _list.Contains(item);
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public partial class ConnectorManager : APIObject
    {
        internal readonly List<Connector> List = new();
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(List);
        public ConnectorSet UnusedConnectors => new ConnectorSet(List.Where(c => !c.IsConnected));
    }

    public partial class MEPModel : APIObject
    {
        internal MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }

        // The circuits the element is on: the electrical systems whose elements hold it.
        public ISet<ElectricalSystem> GetElectricalSystems()
        {
            var owner = ConnectorManager.Owner;
            return owner.Document.Elements.Values.OfType<ElectricalSystem>().Where(s => s.Members.Contains(owner.Id)).ToHashSet();
        }
    }

    public partial class FamilyInstance
    {
        MEPModel _mep;
        internal readonly List<Connector> FamilyConnectors = new();

        // The MEP side of the instance: present when its family has connectors.
        public MEPModel MEPModel
        {
            get
            {
                if (FamilyConnectors.Count == 0) return null;
                if (_mep == null)
                {
                    _mep = new MEPModel(this);
                    _mep.ConnectorManager.List.AddRange(FamilyConnectors);
                }
                return _mep;
            }
        }
    }

    public partial class MEPCurve : Element
    {
        ConnectorManager _connectors;
        protected MEPCurve() { }
        public ConnectorManager ConnectorManager => _connectors ??= new ConnectorManager(this);
    }

    public partial class MEPSystem : Element
    {
        internal readonly List<ElementId> Members = new();
        protected MEPSystem() { }
        public Element BaseEquipment { get; internal set; }
        public ElementSet Elements => new ElementSet(Members.Select(id => Document.GetElement(id)).Where(e => e != null));
    }

    public partial class ElementSet : APIObject, System.Collections.IEnumerable
    {
        readonly List<Element> _list;
        public ElementSet() { _list = new List<Element>(); }
        internal ElementSet(IEnumerable<Element> list) { _list = list.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public bool Contains(Element item) => _list.Contains(item);
        public void Insert(Element item) { if (!_list.Contains(item)) _list.Add(item); }
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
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

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class FlexDuct : MEPCurve
    {
        protected FlexDuct() { }
    }
}
