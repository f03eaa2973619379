// Stand-in for Revit's building constructions (MEPBuildingConstruction, MEPBuildingConstructionSet,
// MEPSpaceConstruction, Construction, FamilyThermalProperties): the project's construction set and the space
// construction sets, each picking per construction type one of the constructions Revit's Constructions.xml offers,
// with the thermal properties of each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Analysis;

namespace Autodesk.Revit.DB
{
    public partial class Construction
    {
        internal Construction(string id, ConstructionType type, string name, double u, double shgc = 0, double vlt = 0)
        {
            Id = id; Type = type; Name = name; U = u; Shgc = shgc; Vlt = vlt;
        }
        public string Id { get; }
        public string Name { get; }
        internal ConstructionType Type { get; }
        internal double U, Shgc, Vlt;   // U in W/(m²·K), which is Revit's internal unit

        // A subset of the constructions of Revit's Constructions.xml, with their U-values.
        internal static readonly List<Construction> Catalog = new()
        {
            new("EW-LT", ConstructionType.ExteriorWall, "Lightweight Construction - Typical Mild Climate Insulation", 0.3495),
            new("EW-LH", ConstructionType.ExteriorWall, "Lightweight Construction - High Insulation", 0.2236),
            new("EW-LN", ConstructionType.ExteriorWall, "Lightweight Construction - No Insulation", 2.0443),
            new("EW-HT", ConstructionType.ExteriorWall, "High Mass Construction - Typical Mild Climate Insulation", 0.5525),
            new("IW-LN", ConstructionType.InteriorWall, "Lightweight Construction - No Insulation", 1.4733),
            new("IW-HN", ConstructionType.InteriorWall, "High Mass Construction - No Insulation", 2.3418),
            new("SL-HI", ConstructionType.Slab, "High Heat Capacity Slab - Typical Insulation", 0.5678),
            new("SL-UN", ConstructionType.Slab, "Slab on Grade - Uninsulated", 1.2265),
            new("RF-TD", ConstructionType.Roof, "Typical Insulation - Dark", 0.2556),
            new("RF-HC", ConstructionType.Roof, "High Insulation - Cool Roof", 0.1595),
            new("CL-LN", ConstructionType.Ceiling, "Lightweight Construction - No Insulation", 1.9035),
            new("FL-LN", ConstructionType.Floor, "Lightweight Construction - No Insulation", 1.8234),
            new("FL-HN", ConstructionType.Floor, "High Mass Construction - No Insulation", 2.8394),
            new("DR-MT", ConstructionType.Door, "Metal", 3.7021),
            new("DR-WD", ConstructionType.Door, "Wooden", 2.3361),
            new("EWN-DC", ConstructionType.ExteriorWindow, "Double Pane Clear - No Coating", 2.7302, 0.70, 0.78),
            new("EWN-SC", ConstructionType.ExteriorWindow, "Single Pane Clear - No Coating", 5.8911, 0.86, 0.90),
            new("EWN-TL", ConstructionType.ExteriorWindow, "Triple LoE (e2=e5=.1) Clear", 0.9989, 0.47, 0.64),
            new("IWN-SC", ConstructionType.InteriorWindow, "Single Pane Clear - No Coating", 5.8911, 0.86, 0.90),
            new("SK-DC", ConstructionType.Skylight, "Double Pane Clear - No Coating", 3.2369, 0.72, 0.78),
            new("UW-HN", ConstructionType.UndergroundWall, "High Mass Construction - No Insulation", 3.1255),
        };

        internal static IEnumerable<Construction> Of(ConstructionType type) => Catalog.Where(c => c.Type == type);
    }

    public partial class FamilyThermalProperties
    {
        readonly Construction _c;
        FamilyThermalProperties(Construction c) { _c = c; }

        /// <summary>
        /// document is ignored, and only the 21 ids in Catalog can be found. Any other construction
        /// id from Revit's Constructions.xml gives null in this stub, where Revit would return its
        /// properties.
        /// </summary>
        public static FamilyThermalProperties Find(Document document, string constructionId)
        {
            var c = Construction.Catalog.FirstOrDefault(x => x.Id == constructionId);
            return c == null ? null : new FamilyThermalProperties(c);
        }

        public bool IsValid() => _c != null;
        public string ConstructionName => _c.Name;
        public double HeatTransferCoefficient => _c.U;
        public double ThermalResistance => 1 / _c.U;
        public double SolarHeatGainCoefficient => _c.Shgc;
        public double VisualLightTransmittance => _c.Vlt;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class MEPBuildingConstruction : ElementType
    {
        // Per construction type: the construction picked, and whether the set overrides the building's.
        Dictionary<ConstructionType, string> _picked = new();
        Dictionary<ConstructionType, bool> _override = new();
        internal bool IsBuilding;
        internal MEPBuildingConstruction() { }

        internal static MEPBuildingConstruction Make(Document doc, string name, MEPBuildingConstruction from, bool building, bool template)
        {
            var c = new MEPBuildingConstruction { IsBuilding = building };
            c.InitName(name);
            foreach (ConstructionType t in Enum.GetValues(typeof(ConstructionType)))
            {
                c._picked[t] = from?._picked[t] ?? Construction.Of(t).First().Id;
                c._override[t] = from?._override[t] ?? false;
            }
            if (template) doc.AddTemplate(c); else doc.Add(c);
            return c;
        }

        /// <summary>
        /// Only the Catalog entries of the given type are offered, which is fewer than the
        /// constructions Revit lists for that type from Constructions.xml.
        /// </summary>
        public ICollection<Construction> GetConstructions(ConstructionType constructionType) => Construction.Of(constructionType).ToList();

        public Construction GetBuildingConstruction(ConstructionType constructionType) =>
            Construction.Catalog.First(c => c.Id == _picked[constructionType]);

        public void SetBuildingConstruction(ConstructionType constructionType, Construction construction)
        {
            if (construction == null || construction.Type != constructionType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The construction is not one of the " + constructionType + " constructions.");
            string old = _picked[constructionType];
            Document.Changed(this, () => _picked[constructionType] = old);
            _picked[constructionType] = construction.Id;
        }

        public bool GetBuildingConstructionOverride(ConstructionType constructionType) => _override[constructionType];

        public void SetBuildingConstructionOverride(ConstructionType constructionType, bool bOverride)
        {
            bool old = _override[constructionType];
            Document.Changed(this, () => _override[constructionType] = old);
            _override[constructionType] = bOverride;
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (MEPBuildingConstruction)base.MemberwiseCloneElement();
            copy._picked = new Dictionary<ConstructionType, string>(_picked);
            copy._override = new Dictionary<ConstructionType, bool>(_override);
            copy.IsBuilding = false;
            return copy;
        }
    }

    public partial class MEPBuildingConstructionSet : APIObject, IEnumerable
    {
        readonly List<MEPBuildingConstruction> _list;
        public MEPBuildingConstructionSet() { _list = new List<MEPBuildingConstruction>(); }
        internal MEPBuildingConstructionSet(IEnumerable<MEPBuildingConstruction> items) { _list = items.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public bool Contains(MEPBuildingConstruction item) => _list.Contains(item);
        public bool Insert(MEPBuildingConstruction item) { if (_list.Contains(item)) return false; _list.Add(item); return true; }
        public IEnumerator<MEPBuildingConstruction> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    // The construction sets as one space sees them: the one it uses, and every set of the project.
    public partial class MEPSpaceConstruction
    {
        readonly Space _space;
        internal MEPSpaceConstruction(Space space) { _space = space; }
        Document Doc => _space.Document;

        public MEPBuildingConstruction CurrentConstruction
        {
            get => Doc.GetElement(_space.ConstructionSetId) as MEPBuildingConstruction
                ?? Doc.GetElement(Autodesk.Revit.DB.Analysis.EnergyDataSettings.GetBuildingConstructionSetElementId(Doc)) as MEPBuildingConstruction;
            set => _space.SetConstructionSet(value?.Id ?? ElementId.InvalidElementId);
        }

        public MEPBuildingConstructionSet SpaceConstructions =>
            new MEPBuildingConstructionSet(Doc.Elements.Values.OfType<MEPBuildingConstruction>());

        public MEPBuildingConstruction NewConstruction(string name) => DuplicateConstruction(null, name);

        public MEPBuildingConstruction DuplicateConstruction(MEPBuildingConstruction construction, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            if (Doc.Elements.Values.OfType<MEPBuildingConstruction>().Any(c => c.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var building = Doc.GetElement(Autodesk.Revit.DB.Analysis.EnergyDataSettings.GetBuildingConstructionSetElementId(Doc)) as MEPBuildingConstruction;
            return MEPBuildingConstruction.Make(Doc, name, construction ?? building, false, false);
        }

        public void DeleteConstruction(MEPBuildingConstruction construction)
        {
            if (construction == null || construction.IsBuilding)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The building's construction cannot be deleted.");
            Doc.Delete(construction.Id);
        }
    }
}
