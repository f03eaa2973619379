// Stand-in for Revit's MEP spaces and HVAC zones (Space, Zone, SpaceSet, Document.NewZone) and for phases (Phase):
// a space keeps its level, phase, space type, construction set and the zone it is in; each level has a default zone
// holding the spaces that are in no other zone; a zone's area and volume are its spaces' own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Analysis;

namespace Autodesk.Revit.DB
{
    public partial class Phase : Element
    {
        protected Phase() { }
        // A phase of the new project; the template's parts share one phase of a name.
        internal static Phase Template(Document doc, string name)
        {
            if (doc.Elements.Values.OfType<Phase>().FirstOrDefault(x => x.Name == name) is Phase had) return had;
            var p = new Phase();
            p.InitName(name);
            doc.AddTemplate(p);
            return p;
        }

        // The project's phases in their order (the order they were made); the last is the newest.
        internal static List<Phase> InOrder(Document doc) => doc.Elements.Values.OfType<Phase>().OrderBy(p => p.Id.Value).ToList();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space
    {
        internal Zone ZoneInternal;
        internal Phase PhaseInternal;
        ElementId _spaceType = ElementId.InvalidElementId;
        ElementId _constructionSet = ElementId.InvalidElementId;

        // A placed space of the new project: a rectangle width x depth (ft) around its point, height ft tall.
        internal static Space Template(Document doc, Level level, Phase phase, string number, string name, XYZ center, double width, double depth, double height)
        {
            var s = new Space { LevelInternal = level, PhaseInternal = phase, PointInternal = center };
            s.AreaInternal = width * depth;
            s.PerimeterInternal = 2 * (width + depth);
            s.VolumeInternal = width * depth * height;
            s.InitName(name);
            s.InitNumber(number);
            doc.AddTemplate(s);
            s.ZoneInternal = Zone.DefaultOf(doc, level, phase);
            return s;
        }

        public Zone Zone => ZoneInternal;

        public ElementId SpaceTypeId
        {
            get => _spaceType;
            set
            {
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is HVACLoadSpaceType))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a space type.");
                var old = _spaceType;
                Document.Changed(this, () => _spaceType = old);
                _spaceType = value ?? ElementId.InvalidElementId;
            }
        }

        public MEPSpaceConstruction SpaceConstruction => new MEPSpaceConstruction(this);
        internal ElementId ConstructionSetId => _constructionSet;
        internal void SetConstructionSet(ElementId id)
        {
            var old = _constructionSet;
            Document.Changed(this, () => _constructionSet = old);
            _constructionSet = id;
        }

        internal void MoveToZone(Zone zone)
        {
            var old = ZoneInternal;
            Document.Changed(this, () => ZoneInternal = old);
            ZoneInternal = zone;
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_NAME, "Name", StorageType.String, () => Name, v => InitName((string)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_NUMBER, "Number", StorageType.String, () => Number, v => InitNumber((string)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_AREA, "Area", StorageType.Double, () => Area, null, SpecTypeId.Area));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_VOLUME, "Volume", StorageType.Double, () => Volume, null, SpecTypeId.Volume));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_LEVEL_ID, "Level", StorageType.ElementId, () => LevelId, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_PHASE, "Phase", StorageType.ElementId, () => PhaseInternal?.Id ?? ElementId.InvalidElementId, null));
            // Revit fills these from its Heating and Cooling Loads analysis; nothing here has run one.
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_CALCULATED_COOLING_LOAD_PARAM, "Calculated Cooling Load", StorageType.Double, (object)null, SpecTypeId.CoolingLoad, true));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_CALCULATED_HEATING_LOAD_PARAM, "Calculated Heating Load", StorageType.Double, (object)null, SpecTypeId.HvacPower, true));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ROOM_CALCULATED_SUPPLY_AIRFLOW_PARAM, "Calculated Supply Airflow", StorageType.Double, (object)null, SpecTypeId.AirFlow, true));
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == PhaseInternal;
    }

    public partial class SpaceSet : APIObject, IEnumerable
    {
        readonly List<Space> _list = new();
        public SpaceSet() { }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public bool Contains(Space item) => _list.Contains(item);
        public bool Insert(Space item) { if (item == null || _list.Contains(item)) return false; _list.Add(item); return true; }
        public int Erase(Space item) => _list.Remove(item) ? 1 : 0;
        public void Clear() => _list.Clear();
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
        internal IEnumerable<Space> Items => _list;
    }

    public partial class Zone : Element
    {
        internal Level LevelInternal;
        internal Phase PhaseInternal;
        bool _default;
        string _serviceType = "Heating and Cooling";
        double _heating = (70 + 459.67) / 1.8, _cooling = (74 + 459.67) / 1.8;
        double _heatingAir = (90 + 459.67) / 1.8, _coolingAir = (55 + 459.67) / 1.8;
        protected Zone() { }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_HVAC_Zones;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == LevelInternal || other == PhaseInternal;

        public bool IsDefaultZone => _default;
        public Phase Phase => PhaseInternal;

        internal List<Space> Members => Document.Elements.Values.OfType<Space>().Where(s => s.ZoneInternal == this).ToList();

        public SpaceSet Spaces
        {
            get
            {
                var set = new SpaceSet();
                foreach (var s in Members) set.Insert(s);
                return set;
            }
        }

        // The level's default zone in the phase: the zone of every space in no other zone.
        internal static Zone DefaultOf(Document doc, Level level, Phase phase)
        {
            var z = doc.Elements.Values.OfType<Zone>().FirstOrDefault(x => x._default && x.LevelInternal == level && x.PhaseInternal == phase);
            if (z != null) return z;
            z = new Zone { LevelInternal = level, PhaseInternal = phase, _default = true };
            z.InitName("Default");
            if (doc.IsModifiable) doc.Add(z); else doc.AddTemplate(z);
            return z;
        }

        internal static Zone Create(Document doc, Level level, Phase phase)
        {
            var z = new Zone { LevelInternal = level, PhaseInternal = phase };
            doc.Add(z);
            int n = 1;
            while (doc.Elements.Values.OfType<Zone>().Any(x => x != z && x.Name == "Zone " + n)) n++;
            z.InitName("Zone " + n);
            return z;
        }

        public bool AddSpaces(SpaceSet spaces)
        {
            if (spaces == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("spaces");
            bool changed = false;
            foreach (Space s in spaces.Items)
            {
                if (s.PhaseInternal != PhaseInternal)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Space " + s.Number + " is not in the zone's phase.");
                if (s.ZoneInternal == this) continue;
                s.MoveToZone(this);
                changed = true;
            }
            return changed;
        }

        public bool RemoveSpaces(SpaceSet spaces)
        {
            if (spaces == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("spaces");
            bool changed = false;
            foreach (Space s in spaces.Items)
            {
                if (s.ZoneInternal != this || _default) continue;
                s.MoveToZone(DefaultOf(Document, s.Level, s.PhaseInternal));
                changed = true;
            }
            return changed;
        }

        // A deleted zone's spaces go back to their level's default zone.
        internal override void OnDeleted()
        {
            foreach (var s in Document.Elements.Values.OfType<Space>().Where(x => x.ZoneInternal == this).ToList())
                s.MoveToZone(DefaultOf(Document, s.Level, s.PhaseInternal));
        }

        double Sum(Func<Space, double> f) => Members.Sum(f);

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_LEVEL_PARAM, "Level", StorageType.ElementId, () => LevelInternal?.Id ?? ElementId.InvalidElementId, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_AREA, "Occupiable Area", StorageType.Double, () => Sum(s => s.Area), null, SpecTypeId.Area));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_VOLUME, "Occupiable Volume", StorageType.Double, () => Sum(s => s.Volume), null, SpecTypeId.Volume));
            // Gross figures run to the outside of bounding walls; the spaces here are bounded by nothing thicker.
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_AREA_GROSS, "Gross Area", StorageType.Double, () => Sum(s => s.Area), null, SpecTypeId.Area));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_VOLUME_GROSS, "Gross Volume", StorageType.Double, () => Sum(s => s.Volume), null, SpecTypeId.Volume));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_SERVICE_TYPE_PARAM, "Service Type", StorageType.String, () => _serviceType, v => _serviceType = (string)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_HEATING_SET_POINT_PARAM, "Heating Set Point", StorageType.Double, () => _heating, v => _heating = (double)v, SpecTypeId.HvacTemperature));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_COOLING_SET_POINT_PARAM, "Cooling Set Point", StorageType.Double, () => _cooling, v => _cooling = (double)v, SpecTypeId.HvacTemperature));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_HEATING_AIR_TEMPERATURE_PARAM, "Heating Air Temperature", StorageType.Double, () => _heatingAir, v => _heatingAir = (double)v, SpecTypeId.HvacTemperature));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_COOLING_AIR_TEMPERATURE_PARAM, "Cooling Air Temperature", StorageType.Double, () => _coolingAir, v => _coolingAir = (double)v, SpecTypeId.HvacTemperature));
            // Revit fills these from its Heating and Cooling Loads analysis; nothing here has run one.
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_CALCULATED_COOLING_LOAD_PARAM, "Calculated Cooling Load", StorageType.Double, (object)null, SpecTypeId.CoolingLoad, true));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_CALCULATED_HEATING_LOAD_PARAM, "Calculated Heating Load", StorageType.Double, (object)null, SpecTypeId.HvacPower, true));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ZONE_CALCULATED_SUPPLY_AIRFLOW_PARAM, "Calculated Supply Airflow", StorageType.Double, (object)null, SpecTypeId.AirFlow, true));
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;

    public partial class Document
    {
        public Zone NewZone(Level level, Phase phase)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            if (phase == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("phase");
            return Zone.Create(Doc, level, phase);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class PhaseArray : APIObject, System.Collections.IEnumerable
    {
        readonly List<Phase> _list;
        internal PhaseArray(IEnumerable<Phase> phases) { _list = phases.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public Phase get_Item(int index) => _list[index];
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public partial class Document
    {
        // The project's phases, oldest first.
        public PhaseArray Phases => new PhaseArray(Phase.InOrder(this));
    }
}
