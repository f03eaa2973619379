// Stand-in for the MEP connector and system API as far as the element tools reach it (Connector, ConnectorSet,
// ConnectorManager, MEPModel, MEPCurve, MEPSystem, ElementSet, FlexDuct): the same members, with the same
// signatures, as the MEP part of the stand-in gives them; the element tools' families have no connectors, so a
// family instance has no MEP model here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    public enum ConnectorType
    {
        Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8, BlankEnd = 16, MasterSurface = 32,
        EndSurface = 64, NodeReference = 128, AnyEnd = 129, Family = 256,
    }

    public partial class Connector : IDisposable
    {
        readonly List<Connector> _links = new List<Connector>();

        internal Connector(Element owner, int id, Domain domain, ConnectorType type)
        {
            Owner = owner; Id = id; Domain = domain; ConnectorType = type;
        }

        public Element Owner { get; }
        public int Id { get; }
        public Domain Domain { get; }
        public ConnectorType ConnectorType { get; }
        internal virtual Transform Frame => Transform.Identity;
        public XYZ Origin => Frame.Origin;
        public ConnectorSet AllRefs => new ConnectorSet(_links.Where(c => c.Owner.IsValidObject));
        public bool IsConnected => _links.Any(c => c.Owner.IsValidObject);
        public bool IsConnectedTo(Connector other) => other != null && _links.Any(c => c.Owner.Id == other.Owner.Id && c.Id == other.Id);

        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (IsConnectedTo(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            var doc = Owner.Document;
            _links.Add(connector); connector._links.Add(this);
            doc?.Changed(Owner, () => { _links.Remove(connector); connector._links.Remove(this); });
        }

        public void Dispose() { }
    }

    public partial class ConnectorSet : APIObject, System.Collections.IEnumerable
    {
        internal readonly List<Connector> List;
        public ConnectorSet() { List = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> connectors) { List = connectors.ToList(); }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public partial class ConnectorManager : APIObject
    {
        readonly Func<IEnumerable<Connector>> _connectors;
        internal ConnectorManager(Element owner, Func<IEnumerable<Connector>> connectors) { Owner = owner; _connectors = connectors; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors());
    }

    public abstract partial class MEPModel : APIObject
    {
        internal readonly FamilyInstance Instance;
        internal MEPModel(FamilyInstance instance) { Instance = instance; }
        public ConnectorManager ConnectorManager => new ConnectorManager(Instance, () => Enumerable.Empty<Connector>());
    }

    public partial class FamilyInstance
    {
        // The MEP side of the instance: none, for a family without connectors.
        public MEPModel MEPModel => null;
    }

    public partial class HostObject : Element { }

    public partial class MEPCurve : HostObject
    {
        public ConnectorManager ConnectorManager => new ConnectorManager(this, () => Enumerable.Empty<Connector>());
    }

    public partial class ElementSet : APIObject, System.Collections.IEnumerable
    {
        internal readonly List<Element> List;
        public ElementSet() { List = new List<Element>(); }
        internal ElementSet(IEnumerable<Element> elements) { List = elements.ToList(); }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public partial class MEPSystem : Element
    {
        internal List<ElementId> MemberIds = new List<ElementId>();
        protected MEPSystem() { }
        public ElementSet Elements => new ElementSet(MemberIds.Select(id => Document.GetElement(id)).Where(e => e != null));
        public Element BaseEquipment => Elements.List.OfType<FamilyInstance>().FirstOrDefault(fi => fi.MEPModel != null);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class FlexDuct : MEPCurve { }
}
