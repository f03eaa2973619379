// Stand-in for Revit's MEP connectors (Connector, ConnectorManager, ConnectorSet, MEPConnectorInfo and the MEP
// enumerations): each connector has its place and direction, its shape and size, and the connectors it is
// joined to; a join is kept on both connectors and journaled on the document.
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

    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

    public enum FlowDirectionType { Bidirectional = 0, In = 1, Out = 2 }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4, DataCircuit = 5,
        PowerCircuit = 6, SupplyHydronic = 7, ReturnHydronic = 8, Telephone = 9, Security = 10, FireAlarm = 11,
        NurseCall = 12, Controls = 13, Communication = 14, CondensateDrain = 15, Sanitary = 16, Vent = 17, Storm = 18,
        DomesticHotWater = 19, DomesticColdWater = 20, Recirculation = 21, OtherPipe = 22, FireProtectWet = 23,
        FireProtectDry = 24, FireProtectPreaction = 25, FireProtectOther = 26, SwitchTopology = 27, Fitting = 28,
        Global = 29, PowerBalanced = 30, PowerUnBalanced = 31, CableTrayConduit = 32,
    }

    public enum PartType
    {
        Undefined = -1, Normal = 0, DuctMounted = 1, JunctionBox = 2, AttachesTo = 3, BreaksInto = 4, Elbow = 5, Tee = 6,
        Transition = 7, Cross = 8, Cap = 9, TapPerpendicular = 10, TapAdjustable = 11, Offset = 12, Union = 13,
        PanelBoard = 14, Transformer = 15, SwitchBoard = 16, OtherPanel = 17, EquipmentSwitch = 18, Switch = 19,
        ValveBreaksInto = 20, SpudPerpendicular = 21, SpudAdjustable = 22, Damper = 23, Wye = 24, LateralTee = 25,
        LateralCross = 26, Pants = 27, MultiPort = 28, ValveNormal = 29, JunctionBoxTee = 30, JunctionBoxCross = 31,
        PipeFlange = 32, JunctionBoxElbow = 34, ChannelCableTrayElbow = 35, ChannelCableTrayVerticalElbow = 36,
        ChannelCableTrayCross = 37, ChannelCableTrayTee = 38, ChannelCableTrayTransition = 39, ChannelCableTrayUnion = 40,
        ChannelCableTrayOffset = 41, ChannelCableTrayMultiPort = 42, LadderCableTrayElbow = 43,
        LadderCableTrayVerticalElbow = 44, LadderCableTrayCross = 45, LadderCableTrayTee = 46,
        LadderCableTrayTransition = 47, LadderCableTrayUnion = 48, InlineSensor = 51, EndCap = 53,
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
        public bool IsValidObject => Owner.IsValidObject;

        // Where the connector is and which way it faces: BasisZ points out of its owner, BasisX along its width.
        internal virtual Transform Frame => Transform.Identity;
        internal virtual void MoveTo(XYZ point) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The origin of this connector cannot be set: it follows its family instance.");
        internal virtual ConnectorProfileType ShapeInternal => ConnectorProfileType.Round;
        internal virtual double RadiusInternal { get => 0; set { } }
        internal virtual double WidthInternal { get => 0; set { } }
        internal virtual double HeightInternal { get => 0; set { } }
        internal virtual MEPSystemClassification Classification => MEPSystemClassification.UndefinedSystemClassification;
        internal virtual FlowDirectionType FlowDirection => FlowDirectionType.Bidirectional;
        internal virtual double FlowInternal => 0;
        internal virtual string DescriptionInternal => "";

        public XYZ Origin
        {
            get => Frame.Origin;
            set => MoveTo(value);
        }

        public Transform CoordinateSystem => new Transform(Frame);

        public ConnectorProfileType Shape => ShapeInternal;

        public double Radius
        {
            get { RequireShape(true); return RadiusInternal; }
            set { RequireShape(true); RequireSize(value); RadiusInternal = value; }
        }

        public double Width
        {
            get { RequireShape(false); return WidthInternal; }
            set { RequireShape(false); RequireSize(value); WidthInternal = value; }
        }

        public double Height
        {
            get { RequireShape(false); return HeightInternal; }
            set { RequireShape(false); RequireSize(value); HeightInternal = value; }
        }

        void RequireShape(bool round)
        {
            if (Domain == Domain.DomainElectrical || Domain == Domain.DomainUndefined)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector has no size.");
            if (round != (ShapeInternal == ConnectorProfileType.Round))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(round
                    ? "The connector's shape is not round." : "The connector's shape is round: it has no width or height.");
        }

        static void RequireSize(double v)
        {
            if (!(v > 0) || double.IsInfinity(v))
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The size must be positive.");
        }

        public string Description => DescriptionInternal;
        public FlowDirectionType Direction => FlowDirection;
        public double Flow => FlowInternal;

        public Autodesk.Revit.DB.Plumbing.PipeSystemType PipeSystemType
        {
            get
            {
                if (Domain != Domain.DomainPiping) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not a piping connector.");
                return (Autodesk.Revit.DB.Plumbing.PipeSystemType)(int)Classification;
            }
        }

        public Autodesk.Revit.DB.Mechanical.DuctSystemType DuctSystemType
        {
            get
            {
                if (Domain != Domain.DomainHvac) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not a duct connector.");
                return (Autodesk.Revit.DB.Mechanical.DuctSystemType)(int)Classification;
            }
        }

        // The MEP system the connector belongs to: its owner's in the connector's domain and of its classification.
        public MEPSystem MEPSystem => MEPSystem.Of(Owner, Domain, Classification);

        // Connectors joined to this one.
        public ConnectorSet AllRefs => new ConnectorSet(_links.Where(c => c.Owner.IsValidObject));
        public bool IsConnected => _links.Any(c => c.Owner.IsValidObject);
        public bool IsConnectedTo(Connector other) => other != null && _links.Any(c => Same(c, other));

        internal IEnumerable<Connector> Links => _links.Where(c => c.Owner.IsValidObject);

        internal static bool Same(Connector a, Connector b) => a.Owner.Id == b.Owner.Id && a.Id == b.Id;

        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (Owner.Id == connector.Owner.Id && Id == connector.Id)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connector cannot be connected to itself.");
            if (IsConnectedTo(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            if (Domain != connector.Domain)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are of different domains and cannot be connected.");
            if (!AllowsMany && IsConnected || !connector.AllowsMany && connector.IsConnected)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connector is already connected to another element.");
            Link(this, connector);
        }

        public void DisconnectFrom(Connector connector)
        {
            if (connector == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (!IsConnectedTo(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            Unlink(this, connector);
        }

        // A placeholder end, a curve connector or an electrical connector (its wires) can take several joins; an end takes one.
        internal virtual bool AllowsMany => ConnectorType != ConnectorType.End || Domain == Domain.DomainElectrical;

        internal static void Link(Connector a, Connector b)
        {
            var doc = a.Owner.Document;
            a._links.Add(b); b._links.Add(a);
            doc?.Changed(a.Owner, () => { a._links.Remove(b); b._links.Remove(a); });
            if (b.Owner.Document != null && b.Owner.IsValidObject) b.Owner.Document.Modified.Add(b.Owner.Id);
        }

        internal static void Unlink(Connector a, Connector b)
        {
            var doc = a.Owner.Document;
            Connector ab = a._links.First(c => Same(c, b)), ba = b._links.FirstOrDefault(c => Same(c, a));
            a._links.Remove(ab);
            if (ba != null) b._links.Remove(ba);
            doc?.Changed(a.Owner, () => { a._links.Add(ab); if (ba != null) b._links.Add(ba); });
            if (b.Owner.Document != null && b.Owner.IsValidObject) b.Owner.Document.Modified.Add(b.Owner.Id);
        }

        // Cuts every join of the connector (its owner is going away); journaled.
        internal void UnlinkAll()
        {
            foreach (var other in _links.ToList()) Unlink(this, other);
        }

        public MEPConnectorInfo GetMEPConnectorInfo() => MepInfo();
        internal virtual MEPConnectorInfo MepInfo() => null;

        /// <summary>
        /// Dispose does nothing in this stub, so the connector stays usable afterwards and
        /// IsValidObject still follows its owner; in Revit, disposing an API object releases it and
        /// it is no longer valid.
        /// </summary>
        public void Dispose() { }
    }

    public partial class ConnectorSet : APIObject, System.Collections.IEnumerable
    {
        internal readonly List<Connector> List;
        public ConnectorSet() { List = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> connectors) { List = connectors.ToList(); }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public bool Contains(Connector item) => item != null && List.Any(c => Connector.Same(c, item));
        public bool Insert(Connector item) { if (Contains(item)) return false; List.Add(item); return true; }
        public int Erase(Connector item) => List.RemoveAll(c => Connector.Same(c, item));
        public void Clear() => List.Clear();
        public System.Collections.IEnumerator GetEnumerator() => List.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(List);
    }

    public partial class ConnectorSetIterator : APIObject, System.Collections.IEnumerator
    {
        readonly List<Connector> _list; int _i = -1;
        internal ConnectorSetIterator(List<Connector> list) { _list = list; }
        public object Current => _list[_i];
        public bool MoveNext() => ++_i < _list.Count;
        public void Reset() => _i = -1;
    }

    public partial class ConnectorManager : APIObject
    {
        readonly Func<IEnumerable<Connector>> _connectors;
        internal ConnectorManager(Element owner, Func<IEnumerable<Connector>> connectors) { Owner = owner; _connectors = connectors; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors());
        public ConnectorSet UnusedConnectors => new ConnectorSet(_connectors().Where(c => !c.IsConnected));
        public Connector Lookup(int index) => _connectors().FirstOrDefault(c => c.Id == index)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The connector does not exist.");
    }

    public abstract partial class MEPConnectorInfo
    {
        public abstract bool IsPrimary { get; }
        public abstract bool IsSecondary { get; }
    }

    // The connector as its family defines it: its parameters, read by id.
    public partial class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        readonly Dictionary<long, ParameterValue> _values;
        internal MEPFamilyConnectorInfo(bool primary, Dictionary<long, ParameterValue> values) { _primary = primary; _values = values; }
        readonly bool _primary;
        public override bool IsPrimary => _primary;
        /// <summary>
        /// IsSecondary is always false in this stub. In Revit it is true for a family connector
        /// that the family sets as secondary.
        /// </summary>
        public override bool IsSecondary => false;
        public ParameterValue GetConnectorParameterValue(ElementId parameterId) =>
            parameterId != null && _values.TryGetValue(parameterId.Value, out var v) ? v : null;
        public bool ExistsConnectorParameter(ElementId parameterId) => parameterId != null && _values.ContainsKey(parameterId.Value);
    }

    public abstract partial class ParameterValue : IDisposable
    {
        public void Dispose() { }
    }

    public partial class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue() { }
        public IntegerParameterValue(int value) { Value = value; }
        public int Value { get; set; }
    }

    public partial class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue() { }
        public DoubleParameterValue(double value) { Value = value; }
        public double Value { get; set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType = 0, SupplyHydronic = 7, ReturnHydronic = 8, Sanitary = 16, Vent = 17, DomesticHotWater = 19,
        DomesticColdWater = 20, OtherPipe = 22, FireProtectWet = 23, FireProtectDry = 24, FireProtectPreaction = 25,
        FireProtectOther = 26, Fitting = 28, Global = 29,
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4, Fitting = 28, Global = 29 }
}
