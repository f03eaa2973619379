// Stand-in for Revit's Systems Analysis model (ZoneEquipment, ZoneEquipmentData, MEPAnalyticalSystem, AirSystemData,
// WaterLoopData and their enumerations): zone equipment serving analytical spaces, air systems and water loops. The
// data objects read and write their element's own record, journaled.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Analysis;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum AnalyticalSystemDomain { WaterLoop = 0, AirSystem = 1, ElectricalSystem = 2 }
    public enum ZoneEquipmentHvacType
    {
        Undefined = 0, ChilledBeamActive = 1, FourPipeFanCoil = 2, PackagedTerminalAirConditioner = 3, PackagedTerminalHeatPump = 4,
        ParallelFanPoweredBox = 5, VAVBox = 6, CAVBox = 9, RadiantPanel = 10, SeriesFanPoweredBox = 11, UnitHeater = 12,
        UnitVentilator = 13, WaterSourceHeatPump = 14, ChilledBeamPassive = 15, Unconditioned = 16, VRFFanCoil = 17,
    }
    public enum ZoneEquipmentBehavior { OnePerSpace = 0, GroupSpaces = 1 }
    public enum AirFanType { ConstantVolume = 0, VariableVolume = 1 }
    public enum AirCoolingCoilType { None = 0, ChilledWater = 1, DirectExpansion = 2 }
    public enum AirHeatingCoilType { None = 0, ElectricResistance = 1, Furnace = 2, HotWater = 3 }
    public enum AirHeatExchangerType { None = 0, Enthalpy = 1, Sensible = 2 }
    public enum WaterLoopType { Undefined = 0, ChilledWater = 1, CondenserWater = 2, HotWater = 3, VRF = 4 }
    public enum WaterChillerType { AirCooled = 0, WaterCooled = 1 }

    // The record behind a data object: named values, each write journaled on the element.
    internal sealed class AnalysisRecord
    {
        readonly Dictionary<string, object> _v = new();
        internal T Get<T>(string key, T dflt) => _v.TryGetValue(key, out var v) ? (T)v : dflt;
        internal void Set<T>(Element owner, string key, T value)
        {
            bool had = _v.TryGetValue(key, out object old);
            owner.Document.Changed(owner, () => { if (had) _v[key] = old; else _v.Remove(key); });
            _v[key] = value;
        }
        internal static T Member<T>(T value) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) ? value : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(typeof(T).Name);
        internal static ElementId System(Element owner, ElementId id, AnalyticalSystemDomain domain)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
            if (id == ElementId.InvalidElementId) return id;
            return owner.Document.GetElement(id) is MEPAnalyticalSystem s && s.AnalyticalSystemDomain == domain ? id
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an analytical " + (domain == AnalyticalSystemDomain.AirSystem ? "air system." : "water loop."));
        }
        internal static void CheckName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("name is an empty string.");
            if (name.IndexOfAny("{}[]|;<>?`~".ToCharArray()) >= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("name cannot include prohibited characters, such as \"{, }, [, ], |, ;, less-than sign, greater-than sign, ?, `, ~\".");
        }
        internal static string Unique<T>(Document doc, string name) where T : Element
        {
            string n = name; int i = 1;
            while (doc.Elements.Values.OfType<T>().Any(e => e.Name == n)) n = name + " " + ++i;
            return n;
        }
    }

    public partial class ZoneEquipment : Element
    {
        internal readonly AnalysisRecord Record = new();
        // The MEP spaces the equipment serves, by UniqueId (an analytical space maps to its space through CADObjectUniqueId).
        internal HashSet<string> Served = new(StringComparer.Ordinal);
        protected ZoneEquipment() { }

        /// <summary>
        /// A null document isn't checked here: it fails with a NullReferenceException once the name
        /// check passes and Unique reads the document's elements. Revit throws
        /// ArgumentNullException instead.
        /// </summary>
        public static ZoneEquipment Create(Document document, string name)
        {
            AnalysisRecord.CheckName(name);
            var z = new ZoneEquipment();
            z.InitName(AnalysisRecord.Unique<ZoneEquipment>(document, name));
            document.Add(z);
            return z;
        }

        public ZoneEquipmentData GetZoneEquipmentData() => new ZoneEquipmentData(this);

        // The space an analytical space was made from; null for any other id.
        static Space SpaceOf(Document document, ElementId analyticalSpaceId) =>
            document.GetElement(analyticalSpaceId) is EnergyAnalysisSpace a ? document.GetElement(a.CADObjectUniqueId) as Space : null;

        public static ISet<ElementId> GetAssociatedZoneEquipment(Document document, ElementId spaceElementId)
        {
            if (document == null || spaceElementId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? "document" : "spaceElementId");
            var space = SpaceOf(document, spaceElementId);
            var set = new HashSet<ElementId>();
            if (space == null) return set;
            foreach (var z in document.Elements.Values.OfType<ZoneEquipment>())
                if (z.Served.Contains(space.UniqueId)) set.Add(z.Id);
            return set;
        }

        public static ISet<ElementId> GetAssociatedZoneEquipment(Document document, ISet<ElementId> spaces)
        {
            var set = new HashSet<ElementId>();
            foreach (var id in spaces ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("spaces"))
                set.UnionWith(GetAssociatedZoneEquipment(document, id));
            return set;
        }

        public static void MoveSpaceToEquipment(Document document, ISet<ElementId> analyticalSpaceSet, ElementId originalZoneEquipmentId, ElementId targetZoneEquipmentId)
        {
            if (document == null || analyticalSpaceSet == null || originalZoneEquipmentId == null || targetZoneEquipmentId == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null");
            var from = document.GetElement(originalZoneEquipmentId) as ZoneEquipment;
            var to = document.GetElement(targetZoneEquipmentId) as ZoneEquipment;
            foreach (var id in analyticalSpaceSet)
            {
                var space = SpaceOf(document, id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException(id + " is not an analytical space.");
                from?.Serve(space.UniqueId, false);
                to?.Serve(space.UniqueId, true);
            }
        }

        void Serve(string uniqueId, bool serve)
        {
            if (Served.Contains(uniqueId) == serve) return;
            Document.Changed(this, () => { if (serve) Served.Remove(uniqueId); else Served.Add(uniqueId); });
            if (serve) Served.Add(uniqueId); else Served.Remove(uniqueId);
        }
    }

    public partial class ZoneEquipmentData : IDisposable
    {
        readonly ZoneEquipment _z;
        internal ZoneEquipmentData(ZoneEquipment z) { _z = z; }
        T Get<T>(string key, T dflt) => _z.Record.Get(key, dflt);
        void Set<T>(string key, T value) => _z.Record.Set(_z, key, value);

        // Setting the equipment type resets the other fields, as in Revit.
        public ZoneEquipmentHvacType EquipmentType
        {
            get => Get(nameof(EquipmentType), ZoneEquipmentHvacType.Undefined);
            set
            {
                Set(nameof(EquipmentType), AnalysisRecord.Member(value));
                Set(nameof(HeatingCoilType), AirHeatingCoilType.None);
                Set(nameof(CoolingCoilType), AirCoolingCoilType.None);
                Set(nameof(AirSystemId), ElementId.InvalidElementId);
                Set(nameof(HotWaterLoopId), ElementId.InvalidElementId);
                Set(nameof(ChilledWaterLoopId), ElementId.InvalidElementId);
                Set(nameof(CondenserWaterLoopId), ElementId.InvalidElementId);
                Set(nameof(VRFLoopId), ElementId.InvalidElementId);
            }
        }
        public ZoneEquipmentBehavior EquipmentBehavior { get => Get(nameof(EquipmentBehavior), ZoneEquipmentBehavior.OnePerSpace); set => Set(nameof(EquipmentBehavior), AnalysisRecord.Member(value)); }
        public AirHeatingCoilType HeatingCoilType { get => Get(nameof(HeatingCoilType), AirHeatingCoilType.None); set => Set(nameof(HeatingCoilType), AnalysisRecord.Member(value)); }
        public AirCoolingCoilType CoolingCoilType { get => Get(nameof(CoolingCoilType), AirCoolingCoilType.None); set => Set(nameof(CoolingCoilType), AnalysisRecord.Member(value)); }
        public ElementId AirSystemId { get => Get(nameof(AirSystemId), ElementId.InvalidElementId); set => Set(nameof(AirSystemId), AnalysisRecord.System(_z, value, AnalyticalSystemDomain.AirSystem)); }
        public ElementId HotWaterLoopId { get => Get(nameof(HotWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(HotWaterLoopId), AnalysisRecord.System(_z, value, AnalyticalSystemDomain.WaterLoop)); }
        public ElementId ChilledWaterLoopId { get => Get(nameof(ChilledWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(ChilledWaterLoopId), AnalysisRecord.System(_z, value, AnalyticalSystemDomain.WaterLoop)); }
        public ElementId CondenserWaterLoopId { get => Get(nameof(CondenserWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(CondenserWaterLoopId), AnalysisRecord.System(_z, value, AnalyticalSystemDomain.WaterLoop)); }
        public ElementId VRFLoopId { get => Get(nameof(VRFLoopId), ElementId.InvalidElementId); set => Set(nameof(VRFLoopId), AnalysisRecord.System(_z, value, AnalyticalSystemDomain.WaterLoop)); }

        // Complete when the equipment has a type and the systems that type draws on.
        public bool IsDataCompleted()
        {
            var t = EquipmentType;
            if (t == ZoneEquipmentHvacType.Undefined) return false;
            if (t == ZoneEquipmentHvacType.Unconditioned || t == ZoneEquipmentHvacType.UnitHeater || t == ZoneEquipmentHvacType.PackagedTerminalAirConditioner
                || t == ZoneEquipmentHvacType.PackagedTerminalHeatPump) return true;
            if (t == ZoneEquipmentHvacType.VRFFanCoil) return VRFLoopId != ElementId.InvalidElementId;
            if (t == ZoneEquipmentHvacType.VAVBox || t == ZoneEquipmentHvacType.CAVBox || t == ZoneEquipmentHvacType.ParallelFanPoweredBox
                || t == ZoneEquipmentHvacType.SeriesFanPoweredBox || t == ZoneEquipmentHvacType.ChilledBeamActive)
                return AirSystemId != ElementId.InvalidElementId;
            return HotWaterLoopId != ElementId.InvalidElementId || ChilledWaterLoopId != ElementId.InvalidElementId || CondenserWaterLoopId != ElementId.InvalidElementId;
        }

        /// <summary>
        /// Dispose does nothing here, so the data object stays usable afterward, whereas in Revit a
        /// disposed API object is no longer valid.
        /// </summary>
        public void Dispose() { }
    }

    public partial class MEPAnalyticalSystem : Element
    {
        internal readonly AnalysisRecord Record = new();
        AnalyticalSystemDomain _domain;
        protected MEPAnalyticalSystem() { }

        public static MEPAnalyticalSystem Create(Document document, AnalyticalSystemDomain domain, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            AnalysisRecord.CheckName(name);
            var s = new MEPAnalyticalSystem { _domain = AnalysisRecord.Member(domain) };
            s.InitName(AnalysisRecord.Unique<MEPAnalyticalSystem>(document, name));
            document.Add(s);
            return s;
        }

        public AnalyticalSystemDomain AnalyticalSystemDomain => _domain;

        public AirSystemData GetAirSystemData() =>
            _domain == AnalyticalSystemDomain.AirSystem ? new AirSystemData(this) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The system is not an air system.");
        public WaterLoopData GetWaterLoopData() =>
            _domain == AnalyticalSystemDomain.WaterLoop ? new WaterLoopData(this) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The system is not a water loop.");
    }

    public partial class AirSystemData : IDisposable
    {
        readonly MEPAnalyticalSystem _s;
        internal AirSystemData(MEPAnalyticalSystem s) { _s = s; }
        T Get<T>(string key, T dflt) => _s.Record.Get(key, dflt);
        void Set<T>(string key, T value) => _s.Record.Set(_s, key, value);

        public AirFanType AirFanType { get => Get(nameof(AirFanType), AirFanType.VariableVolume); set => Set(nameof(AirFanType), AnalysisRecord.Member(value)); }
        public AirCoolingCoilType CoolingCoilType { get => Get(nameof(CoolingCoilType), AirCoolingCoilType.None); set => Set(nameof(CoolingCoilType), AnalysisRecord.Member(value)); }
        public AirHeatingCoilType HeatingCoilType { get => Get(nameof(HeatingCoilType), AirHeatingCoilType.None); set => Set(nameof(HeatingCoilType), AnalysisRecord.Member(value)); }
        public AirHeatingCoilType PreheatCoilType { get => Get(nameof(PreheatCoilType), AirHeatingCoilType.None); set => Set(nameof(PreheatCoilType), AnalysisRecord.Member(value)); }
        public AirHeatExchangerType HeatExchangerType { get => Get(nameof(HeatExchangerType), AirHeatExchangerType.None); set => Set(nameof(HeatExchangerType), AnalysisRecord.Member(value)); }
        public ElementId ChilledWaterLoopId { get => Get(nameof(ChilledWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(ChilledWaterLoopId), AnalysisRecord.System(_s, value, AnalyticalSystemDomain.WaterLoop)); }
        public ElementId HeatingHotWaterLoopId { get => Get(nameof(HeatingHotWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(HeatingHotWaterLoopId), AnalysisRecord.System(_s, value, AnalyticalSystemDomain.WaterLoop)); }
        public ElementId PreheatHotWaterLoopId { get => Get(nameof(PreheatHotWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(PreheatHotWaterLoopId), AnalysisRecord.System(_s, value, AnalyticalSystemDomain.WaterLoop)); }
        public void Dispose() { }
    }

    public partial class WaterLoopData : IDisposable
    {
        readonly MEPAnalyticalSystem _s;
        internal WaterLoopData(MEPAnalyticalSystem s) { _s = s; }
        T Get<T>(string key, T dflt) => _s.Record.Get(key, dflt);
        void Set<T>(string key, T value) => _s.Record.Set(_s, key, value);

        public WaterLoopType WaterLoopType { get => Get(nameof(WaterLoopType), WaterLoopType.Undefined); set => Set(nameof(WaterLoopType), AnalysisRecord.Member(value)); }
        // Changing the chiller type resets the condenser water loop, as in Revit.
        public WaterChillerType ChillerType
        {
            get => Get(nameof(ChillerType), WaterChillerType.AirCooled);
            set { Set(nameof(ChillerType), AnalysisRecord.Member(value)); Set(nameof(CondenserWaterLoopId), ElementId.InvalidElementId); }
        }
        public ElementId CondenserWaterLoopId { get => Get(nameof(CondenserWaterLoopId), ElementId.InvalidElementId); set => Set(nameof(CondenserWaterLoopId), AnalysisRecord.System(_s, value, AnalyticalSystemDomain.WaterLoop)); }
        public void Dispose() { }
    }
}
