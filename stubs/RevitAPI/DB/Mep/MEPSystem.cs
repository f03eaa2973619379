// Stand-in for Revit's MEP systems (MEPSystem, MEPSystemType, ElementSet): a system keeps its members; a run
// drawn in a system type joins, on regeneration, the system of that type its connected network already belongs
// to, or a new one, as Revit makes them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : APIObject, System.Collections.IEnumerable
    {
        internal readonly List<Element> List;
        public ElementSet() { List = new List<Element>(); }
        internal ElementSet(IEnumerable<Element> elements) { List = elements.ToList(); }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public bool Contains(Element item) => item != null && List.Any(e => e.Id == item.Id);
        public bool Insert(Element item) { if (Contains(item)) return false; List.Add(item); return true; }
        public int Erase(Element item) => List.RemoveAll(e => e.Id == item.Id);
        public void Clear() => List.Clear();
        public System.Collections.IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public partial class MEPSystemType : ElementType
    {
        internal MEPSystemClassification ClassificationInternal;
        string _abbreviation = "";
        protected MEPSystemType() { }

        public MEPSystemClassification SystemClassification => ClassificationInternal;
        internal void InitAbbreviation(string abbreviation) => _abbreviation = abbreviation ?? "";

        // A system type of the default template.
        internal static T AddTemplate<T>(Document doc, T t, string name, MEPSystemClassification classification, string abbreviation) where T : MEPSystemType
        {
            t.ClassificationInternal = classification;
            t.InitName(name);
            doc.AddTemplate(t);
            t.InitAbbreviation(abbreviation);
            return t;
        }

        // A system type made by Create: no other of its kind has its name.
        internal static T AddCreated<T>(Document doc, T t, MEPSystemClassification classification, string name) where T : MEPSystemType
        {
            if (doc.Elements.Values.OfType<T>().Any(x => x.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            t.ClassificationInternal = classification;
            t.InitName(name);
            doc.Add(t);
            return t;
        }

        public string Abbreviation
        {
            get => _abbreviation;
            set { var old = _abbreviation; Document?.Changed(this, () => _abbreviation = old); _abbreviation = value ?? ""; }
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, "Abbreviation", StorageType.String,
                () => _abbreviation, v => _abbreviation = (string)v ?? ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String,
                () => ClassificationInternal.ToString(), null));
        }
    }

    public partial class MEPSystem : Element
    {
        internal List<ElementId> MemberIds = new List<ElementId>();
        internal Domain DomainInternal;
        protected MEPSystem() { }

        public ElementSet Elements => new ElementSet(MemberIds.Select(id => Document.GetElement(id)).Where(e => e != null));

        // A new system of the type: named as given, else the type's name and the first number no system has.
        internal static T AddNew<T>(Document doc, T s, ElementId typeId, string typeName, string name) where T : MEPSystem
        {
            s.InitTypeId(typeId);
            int n = 1;
            while (doc.Elements.Values.OfType<MEPSystem>().Any(x => x.Name == typeName + " " + n)) n++;
            s.InitName(string.IsNullOrEmpty(name) ? typeName + " " + n : name);
            doc.Add(s);
            return s;
        }
        public bool IsValid => MemberIds.Any(id => Document.GetElement(id) != null);
        public bool IsEmpty => !IsValid;

        // The equipment the system starts from: a member that is not a run or a fitting and has a connector of the system's
        // classification that sends flow out.
        public Element BaseEquipment => BaseEquipmentConnector?.Owner;

        public Connector BaseEquipmentConnector => StoredBaseConnector() ??
            Elements.List.OfType<FamilyInstance>().Where(fi => !(fi.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting))
                .SelectMany(MepConnectors.Of).FirstOrDefault(c => c.Domain == DomainInternal && c.Direction == FlowDirectionType.Out
                    && c.Classification == ((Document.GetElement(GetTypeId()) as MEPSystemType)?.SystemClassification ?? c.Classification));

        public ConnectorManager ConnectorManager => new ConnectorManager(this, () => Enumerable.Empty<Connector>());

        // Adds the owners of the connectors to the system.
        public bool Add(ConnectorSet connectors)
        {
            bool any = false;
            foreach (Connector c in connectors) any |= Join(c.Owner);
            return any;
        }

        public bool Remove(ConnectorSet connectors)
        {
            bool any = false;
            foreach (Connector c in connectors) any |= RemoveMember(c.Owner);
            return any;
        }

        internal bool AddMember(Element e)
        {
            if (MemberIds.Contains(e.Id)) return false;
            var id = e.Id;
            MemberIds.Add(id);
            Document.Changed(this, () => MemberIds.Remove(id));
            return true;
        }

        internal bool RemoveMember(Element e)
        {
            int at = MemberIds.IndexOf(e.Id);
            if (at < 0) return false;
            var id = e.Id;
            MemberIds.RemoveAt(at);
            Document.Changed(this, () => MemberIds.Insert(Math.Min(at, MemberIds.Count), id));
            return true;
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (MEPSystem)base.MemberwiseCloneElement();
            copy.MemberIds = new List<ElementId>();
            return copy;
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String, () => Name, v => InitName((string)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String,
                () => (Document?.GetElement(GetTypeId()) as MEPSystemType)?.SystemClassification.ToString() ?? "", null));
        }

        // The system of the domain the element belongs to, or null; given a connector's classification, the system of
        // that classification (a fixture's connectors each join their own), unless the connector takes any (a fitting's).
        internal static MEPSystem Of(Element e, Domain domain, MEPSystemClassification classification = MEPSystemClassification.Global)
        {
            var doc = e?.Document;
            if (doc == null) return null;
            bool any = classification is MEPSystemClassification.Global or MEPSystemClassification.Fitting or MEPSystemClassification.UndefinedSystemClassification;
            return doc.Elements.Values.OfType<MEPSystem>().FirstOrDefault(s => s.DomainInternal == domain && s.MemberIds.Contains(e.Id)
                && (any || !(doc.GetElement(s.GetTypeId()) is MEPSystemType t) || t.SystemClassification == classification));
        }

        // A run drawn in a system type joins the system of that type its network belongs to, or a new one; the
        // elements joined to it come along.
        internal static void Place(MEPCurve curve)
        {
            var doc = curve.Document;
            if (doc == null || !doc.IsModifiable || !curve.IsValidObject) return;
            if (!(doc.GetElement(curve.SystemTypeIdInternal) is MEPSystemType type)) return;
            Domain domain = curve.DomainInternal;
            if (domain != Domain.DomainPiping && domain != Domain.DomainHvac) return;

            var network = Network(curve, domain);
            var systems = doc.Elements.Values.OfType<MEPSystem>().Where(s => s.DomainInternal == domain && s.GetTypeId() == type.Id).ToList();
            var touched = systems.Where(s => network.Any(e => s.MemberIds.Contains(e.Id))).ToList();
            var system = touched.FirstOrDefault();
            // Systems of the type the network now joins become one: the first takes the others' members.
            foreach (var other in touched.Skip(1))
            {
                foreach (var id in other.MemberIds.ToList())
                    if (doc.GetElement(id) is Element member) { other.RemoveMember(member); system.AddMember(member); }
                doc.Delete(other.Id);
            }
            if (system == null)
            {
                system = domain == Domain.DomainPiping ? new Autodesk.Revit.DB.Plumbing.PipingSystem() : new Autodesk.Revit.DB.Mechanical.MechanicalSystem();
                system.DomainInternal = domain;
                system.InitTypeId(type.Id);
                int n = 1;
                while (doc.Elements.Values.OfType<MEPSystem>().Any(s => s.Name == type.Name + " " + n)) n++;
                system.InitName(type.Name + " " + n);
                doc.Add(system);
            }
            foreach (var e in network)
            {
                // A run of another system type keeps its own system.
                if (e is MEPCurve other && other.SystemTypeIdInternal != type.Id && doc.GetElement(other.SystemTypeIdInternal) is MEPSystemType) continue;
                if (Of(e, domain) is MEPSystem had && had.GetTypeId() == type.Id) continue;
                system.Join(e);
            }
        }

        // The elements joined to the run through connectors of its domain, the run first.
        internal static List<Element> Network(Element start, Domain domain)
        {
            var seen = new HashSet<ElementId> { start.Id };
            var result = new List<Element> { start };
            var queue = new Queue<Element>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                foreach (var c in MepConnectors.Of(e).Where(c => c.Domain == domain))
                    foreach (var other in c.Links)
                    {
                        var o = other.Owner;
                        if (o is MEPSystem || !seen.Add(o.Id)) continue;
                        result.Add(o);
                        // A run of another system type ends the walk there.
                        if (o is MEPCurve m && start is MEPCurve s && m.SystemTypeIdInternal != s.SystemTypeIdInternal) continue;
                        queue.Enqueue(o);
                    }
            }
            return result;
        }
    }

    // The MEP connectors of any element: a run's, or a family instance's through its MEP model.
    internal static class MepConnectors
    {
        internal static IEnumerable<Connector> Of(Element e) => e switch
        {
            MEPCurve m => m.ConnectorManager.Connectors.List,
            FamilyInstance fi => fi.MepConnectorList(),
            _ => Enumerable.Empty<Connector>(),
        };
    }
}
