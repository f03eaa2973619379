// Stand-in for the MEP system members the system tools call (Revit API): MEPSystem.Remove by element, physical
// networks and DivideSystem, the section analysis (MEPSection, critical path), and PipingSystem / MechanicalSystem
// base equipment and flow. All are computed from the system's members and the connectors that join them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class MEPSystem
    {
        // The base equipment set through PipingSystem / MechanicalSystem.BaseEquipmentConnector: its owner and connector.
        internal ElementId BaseOwnerIdInternal = ElementId.InvalidElementId;
        internal int BaseConnectorIdInternal = -1;

        internal Connector StoredBaseConnector() =>
            Document?.GetElement(BaseOwnerIdInternal) is Element owner && MemberIds.Contains(owner.Id)
                ? MepConnectors.Of(owner).FirstOrDefault(c => c.Id == BaseConnectorIdInternal) : null;

        internal void SetBaseConnector(Connector c)
        {
            if (c == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
            if (c.Domain != DomainInternal) throw new Autodesk.Revit.Exceptions.ArgumentException("The connector is not of the system's domain.");
            var (oldOwner, oldId) = (BaseOwnerIdInternal, BaseConnectorIdInternal);
            Document.Changed(this, () => { BaseOwnerIdInternal = oldOwner; BaseConnectorIdInternal = oldId; });
            BaseOwnerIdInternal = c.Owner.Id;
            BaseConnectorIdInternal = c.Id;
            AddMember(c.Owner);
        }

        internal IEnumerable<Element> AllMembers() => MemberIds.Select(id => Document.GetElement(id)).Where(e => e != null);

        // A run or a fitting: the system's physical network, as against the fixtures and equipment it serves.
        internal static bool IsNetworkPart(Element e) => e is MEPCurve || e is FamilyInstance fi && fi.MEPModel is MechanicalFitting;

        // An element joins the system. A run or fitting belongs to one system of its domain, so it leaves the one it
        // was in (a system left with nothing is deleted, as Revit deletes it), and a run takes the system's type.
        internal bool Join(Element e)
        {
            if (IsNetworkPart(e))
            {
                foreach (var other in Document.Elements.Values.OfType<MEPSystem>()
                             .Where(s => s.Id != Id && s.DomainInternal == DomainInternal && s.MemberIds.Contains(e.Id)).ToList())
                {
                    other.RemoveMember(e);
                    if (other.MemberIds.Count == 0) Document.Delete(other.Id);
                }
                if (e is MEPCurve run && run.SystemTypeIdInternal != GetTypeId())
                {
                    var old = run.SystemTypeIdInternal;
                    Document.Changed(run, () => run.SystemTypeIdInternal = old);
                    run.SystemTypeIdInternal = GetTypeId();
                }
            }
            return AddMember(e);
        }

        // Revit keeps an element joined to the system's network in it, and refuses to leave a system empty.
        public virtual void Remove(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Any(id => id == null)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            var leaving = elementIds.Select(id => Document.GetElement(id)).ToList();
            if (leaving.Any(e => e == null || !MemberIds.Contains(e.Id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Some of the elements are not in the system.");
            var ids = new HashSet<ElementId>(leaving.Select(e => e.Id));
            if (MemberIds.All(ids.Contains))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Removing the elements would remove all elements from the system.");
            foreach (var e in leaving)
                if (MepConnectors.Of(e).Where(c => c.Domain == DomainInternal).SelectMany(c => c.Links)
                        .Any(l => l.Owner.Id != e.Id && MemberIds.Contains(l.Owner.Id) && !ids.Contains(l.Owner.Id)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element is connected to the system and can't be removed.");
            foreach (var e in leaving)
            {
                RemoveMember(e);
                if (e.Id == BaseOwnerIdInternal)
                {
                    var (oldOwner, oldId) = (BaseOwnerIdInternal, BaseConnectorIdInternal);
                    Document.Changed(this, () => { BaseOwnerIdInternal = oldOwner; BaseConnectorIdInternal = oldId; });
                    BaseOwnerIdInternal = ElementId.InvalidElementId;
                    BaseConnectorIdInternal = -1;
                }
            }
        }

        // The members, grouped by the connectors of the domain that join them.
        internal List<List<Element>> PhysicalNetworks()
        {
            var members = AllMembers().ToList();
            var ids = new HashSet<ElementId>(members.Select(e => e.Id));
            var seen = new HashSet<ElementId>();
            var networks = new List<List<Element>>();
            foreach (var start in members)
            {
                if (!seen.Add(start.Id)) continue;
                var net = new List<Element>();
                var queue = new Queue<Element>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var e = queue.Dequeue();
                    net.Add(e);
                    foreach (var l in MepConnectors.Of(e).Where(c => c.Domain == DomainInternal).SelectMany(c => c.Links))
                        if (ids.Contains(l.Owner.Id) && seen.Add(l.Owner.Id)) queue.Enqueue(l.Owner);
                }
                networks.Add(net);
            }
            return networks;
        }

        public int GetPhysicalNetworksNumber() => PhysicalNetworks().Count;

        public bool IsSystemDividable() => PhysicalNetworks().Count > 1;

        // The network with the base equipment (else the largest) keeps this system; each other becomes a new system
        // of the same type.
        public ICollection<ElementId> DivideSystem(Document ADoc)
        {
            if (ADoc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(ADoc));
            var networks = PhysicalNetworks();
            if (networks.Count < 2) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The system is not dividable.");
            var keep = networks.FirstOrDefault(n => n.Any(e => e.Id == BaseOwnerIdInternal)) ?? networks.OrderByDescending(n => n.Count).First();
            var typeName = ADoc.GetElement(GetTypeId())?.Name ?? Name;
            var created = new List<ElementId>();
            foreach (var net in networks.Where(n => n != keep))
            {
                MEPSystem s = AddNew(ADoc, DomainInternal == Domain.DomainHvac ? new MechanicalSystem() : (MEPSystem)new PipingSystem(), GetTypeId(), typeName, null);
                foreach (var e in net) { RemoveMember(e); s.AddMember(e); }
                created.Add(s.Id);
            }
            return created;
        }

        // ---- the section analysis ----

        // The network from the base equipment, split at every junction and ending at each member it serves. A section
        // carries the flow of the members beyond it; its runs' velocity, friction and pressure loss follow from
        // Darcy-Weisbach with the system type's fluid (air for a duct system).
        internal List<MEPSection> Sections()
        {
            var baseConn = ((this as PipingSystem)?.BaseEquipmentConnector ?? (this as MechanicalSystem)?.BaseEquipmentConnector)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The system has no base equipment.");
            if (GetPhysicalNetworksNumber() > 1) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The system is more than one network.");
            var ids = new HashSet<ElementId>(MemberIds);
            var visited = new HashSet<ElementId> { baseConn.Owner.Id };
            var sections = new List<MEPSection>();
            var (density, viscosity) = FluidProperties();

            void Walk(Connector from, MEPSection parent)
            {
                foreach (var next in from.Links.Where(l => ids.Contains(l.Owner.Id) && !visited.Contains(l.Owner.Id)).ToList())
                {
                    var section = new MEPSection(sections.Count + 1, parent);
                    sections.Add(section);
                    Connector entry = next;
                    while (entry != null && visited.Add(entry.Owner.Id))
                    {
                        var e = entry.Owner;
                        section.Ids.Add(e.Id);
                        if (!IsNetworkPart(e))
                        {
                            section.TerminalFlow += MepConnectors.Of(e).Where(c => c.Domain == DomainInternal).Sum(c => Math.Abs(c.Flow));
                            break;
                        }
                        if (e is MEPCurve run) section.Runs.Add(run);
                        var outs = MepConnectors.Of(e).Where(c => c.Domain == DomainInternal && c.Id != entry.Id
                            && c.Links.Any(l => ids.Contains(l.Owner.Id) && !visited.Contains(l.Owner.Id))).ToList();
                        if (outs.Count != 1)
                        {
                            foreach (var o in outs) Walk(o, section);
                            break;
                        }
                        entry = outs[0].Links.First(l => ids.Contains(l.Owner.Id) && !visited.Contains(l.Owner.Id));
                    }
                }
            }
            Walk(baseConn, null);

            for (int i = sections.Count - 1; i >= 0; i--)
            {
                var s = sections[i];
                s.Flow = s.TerminalFlow + sections.Where(c => c.Parent == s).Sum(c => c.Flow);
                s.Compute(density, viscosity);
            }
            return sections;
        }

        // Density (kg/ft³) and viscosity (kg/(ft·s)) of what flows: the piping system type's fluid at its temperature,
        // else water; air in a duct system.
        (double Density, double Viscosity) FluidProperties()
        {
            if (DomainInternal == Domain.DomainHvac) return (1.2 * 0.0283168466, 1.81e-5 * 0.3048);
            if (Document.GetElement(GetTypeId()) is PipingSystemType t && Document.GetElement(t.FluidType) is FluidType f)
            {
                var row = f.OrderBy(r => Math.Abs(r.Temperature - t.FluidTemperature)).FirstOrDefault();
                if (row != null) return (row.Density, row.Viscosity);
            }
            return (999.0 * 0.0283168466, 0.001124 * 0.3048);
        }

        public int SectionsCount => Sections().Count;

        public MEPSection GetSectionByIndex(int index)
        {
            var sections = Sections();
            if (index < 0 || index >= sections.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            return sections[index];
        }

        // The sections from the base equipment to the member with the largest total pressure loss.
        public IList<int> GetCriticalPathSectionNumbers() => CriticalPath(Sections()).Select(s => s.Number).ToList();

        public double PressureLossOfCriticalPath => CriticalPath(Sections()).Sum(s => s.TotalPressureLoss);

        static List<MEPSection> CriticalPath(List<MEPSection> sections)
        {
            List<MEPSection> PathTo(MEPSection s) { var p = new List<MEPSection>(); for (var x = s; x != null; x = x.Parent) p.Insert(0, x); return p; }
            return sections.Where(s => !sections.Any(c => c.Parent == s))
                .Select(PathTo).OrderByDescending(p => p.Sum(s => s.TotalPressureLoss)).FirstOrDefault() ?? new List<MEPSection>();
        }

        // The flow the system carries: the flows of the members it serves at their connectors of its classification.
        internal double FlowOfMembers()
        {
            var type = Document.GetElement(GetTypeId()) as MEPSystemType;
            return AllMembers().Where(e => !IsNetworkPart(e) && e.Id != BaseOwnerIdInternal)
                .SelectMany(MepConnectors.Of)
                .Where(c => c.Domain == DomainInternal && (type == null || c.Classification == type.SystemClassification))
                .Sum(c => Math.Abs(c.Flow));
        }
    }

    // A section of a system's network, as Revit's section analysis gives it.
    public partial class MEPSection : IDisposable
    {
        internal readonly List<ElementId> Ids = new List<ElementId>();
        internal readonly List<MEPCurve> Runs = new List<MEPCurve>();
        internal readonly MEPSection Parent;
        internal double TerminalFlow;

        internal MEPSection(int number, MEPSection parent) { Number = number; Parent = parent; }

        public int Number { get; }
        public double Flow { get; internal set; }
        public double Velocity { get; private set; }
        public double Friction { get; private set; }
        public double TotalPressureLoss { get; private set; }
        public double TotalCurveLength => Runs.Sum(r => r.CurveInternal.Length);
        /// <summary>
        /// Fixed at 0 in this stub, whereas Revit reports the fixture units the section carries.
        /// </summary>
        public double FixtureUnit => 0;
        public double ReynoldsNumber { get; private set; }
        public double FrictionFactor { get; private set; }
        public IList<ElementId> GetElementIds() => Ids.ToList();
        /// <summary>
        /// Empty in this stub, whereas Revit's Dispose releases the section's native object. A
        /// section here stays usable after it.
        /// </summary>
        public void Dispose() { }

        internal void Compute(double density, double viscosity)
        {
            foreach (var run in Runs)
            {
                double d = HydraulicDiameter(run);
                if (d <= 0) continue;
                double area = run.ShapeInternal == ConnectorProfileType.Rectangular ? run.WidthInternal * run.HeightInternal : Math.PI * d * d / 4;
                double v = Flow / area, re = density * v * d / viscosity;
                // A duct gets a fixed roughness of 0.0003 in this stub, whereas Revit uses the
                // roughness set on the duct.
                double roughness = (run as Pipe)?.PipeSegment?.Roughness ?? 0.0003;
                double f = re <= 0 ? 0 : re < 2300 ? 64 / re
                    : 0.25 / Math.Pow(Math.Log10(roughness / d / 3.7 + 5.74 / Math.Pow(re, 0.9)), 2);
                double friction = f * density * v * v / (2 * d);
                if (v >= Velocity) { Velocity = v; ReynoldsNumber = re; FrictionFactor = f; }
                Friction = Math.Max(Friction, friction);
                // Only the runs' friction loss adds to the total in this stub. Fittings and
                // accessories add nothing, whereas Revit's section pressure loss includes their
                // losses too.
                TotalPressureLoss += friction * run.CurveInternal.Length;
            }
        }

        static double HydraulicDiameter(MEPCurve run)
        {
            if (run.ShapeInternal == ConnectorProfileType.Rectangular)
                return run.WidthInternal + run.HeightInternal > 0 ? 2 * run.WidthInternal * run.HeightInternal / (run.WidthInternal + run.HeightInternal) : 0;
            var size = (run as Pipe)?.PipeSegment?.SizesInternal.FirstOrDefault(s => Math.Abs(s.NominalDiameter - run.DiameterInternal) < 1e-6);
            return size?.InnerDiameter ?? run.DiameterInternal;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipingSystem
    {
        public new Connector BaseEquipmentConnector
        {
            get => base.BaseEquipmentConnector;
            set => SetBaseConnector(value);
        }

        public double GetFlow() => FlowOfMembers();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class MechanicalSystem
    {
        public new Connector BaseEquipmentConnector
        {
            get => base.BaseEquipmentConnector;
            set => SetBaseConnector(value);
        }

        public double GetFlow() => FlowOfMembers();
    }
}
