// Stand-in for the model content of Revit's default project template (the FillModel part of ProjectTemplate):
// materials, wall, floor and ceiling types, a few generic model, furniture and door families with their types,
// project information, the site location and the area and volume settings.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static partial class ProjectTemplate
    {
        static partial void FillModel(Document doc, bool metric)
        {
            double In(double inches) => inches / 12;
            double Mm(double mm) => mm / 304.8;

            var concrete = Material.Template(doc, "Concrete");
            var gypsum = Material.Template(doc, "Gypsum Wall Board");
            var masonry = Material.Template(doc, "Masonry - Brick");
            var tile = Material.Template(doc, "Acoustic Ceiling Tile");
            Material.Template(doc, "Default Wall");
            Material.Template(doc, "Default Floor");

            var generic = HostObjAttributes.Template(doc, new WallType(), metric ? "Generic - 200mm" : "Generic - 8\"", "Basic Wall", metric ? Mm(200) : In(8), concrete.Id);
            HostObjAttributes.Template(doc, new WallType(), metric ? "Interior - 138mm Partition" : "Interior - 4 7/8\" Partition", "Basic Wall", metric ? Mm(138) : In(4.875), gypsum.Id);
            HostObjAttributes.Template(doc, new WallType(), metric ? "Exterior - Brick on Block" : "Exterior - Brick on CMU", "Basic Wall", metric ? Mm(350) : In(14), masonry.Id);
            var curtain = HostObjAttributes.Template(doc, new WallType(), "Curtain Wall", "Curtain Wall", 0, ElementId.InvalidElementId);
            curtain.Kind = WallKind.Curtain;

            var floor = HostObjAttributes.Template(doc, new FloorType(), metric ? "Generic 300mm" : "Generic 12\"", "Floor", metric ? Mm(300) : In(12), concrete.Id);
            HostObjAttributes.Template(doc, new FloorType(), metric ? "Concrete 150mm" : "Concrete 6\"", "Floor", metric ? Mm(150) : In(6), concrete.Id);
            var slab = HostObjAttributes.Template(doc, new FloorType(), metric ? "150mm Foundation Slab" : "6\" Foundation Slab", "Foundation Slab", metric ? Mm(150) : In(6), concrete.Id);
            slab.IsFoundationSlab = true;

            var ceiling = HostObjAttributes.Template(doc, new CeilingType(), "Generic", "Compound Ceiling", metric ? Mm(50) : In(2), gypsum.Id);
            HostObjAttributes.Template(doc, new CeilingType(), metric ? "600 x 600mm Grid" : "2' x 2' ACT System", "Compound Ceiling", metric ? Mm(20) : In(0.75), tile.Id);

            doc.InitDefaultElementTypeId(ElementTypeGroup.WallType, generic.Id);
            doc.InitDefaultElementTypeId(ElementTypeGroup.FloorType, floor.Id);
            doc.InitDefaultElementTypeId(ElementTypeGroup.CeilingType, ceiling.Id);

            FamilyParamDef Len(string name, bool instance, double dflt, BuiltInParameter bip = BuiltInParameter.INVALID) =>
                new FamilyParamDef { Name = name, Bip = bip, Storage = StorageType.Double, Spec = SpecTypeId.Length, IsInstance = instance, Default = dflt, Group = GroupTypeId.Dimensions };
            FamilyParamDef Text(string name, bool instance) =>
                new FamilyParamDef { Name = name, Storage = StorageType.String, Spec = SpecTypeId.String.Text, IsInstance = instance, Default = "", Group = GroupTypeId.IdentityData };

            var box = Family.Template(doc, "Box", BuiltInCategory.OST_GenericModel, FamilyPlacementType.OneLevelBased);
            box.ParamDefs.AddRange(new[] { Len("Width", false, 1), Len("Depth", false, 1), Len("Height", false, 1), Text("Finish", true) });
            foreach (var (name, w, d, h) in metric
                ? new[] { ("300 x 300mm", Mm(300), Mm(300), Mm(300)), ("600 x 600mm", Mm(600), Mm(600), Mm(600)) }
                : new[] { ("1' x 1'", 1.0, 1.0, 1.0), ("2' x 2'", 2.0, 2.0, 2.0) })
                Symbol(doc, box, name, ("Width", w), ("Depth", d), ("Height", h));

            var desk = Family.Template(doc, "Desk", BuiltInCategory.OST_Furniture, FamilyPlacementType.OneLevelBased);
            desk.ParamDefs.AddRange(new[] { Len("Width", false, 5), Len("Depth", false, 2.5), Len("Height", false, 2.5), Len("Drawer Offset", true, 0) });
            foreach (var (name, w, d) in metric
                ? new[] { ("1500 x 750mm", Mm(1500), Mm(750)), ("1800 x 900mm", Mm(1800), Mm(900)) }
                : new[] { ("60\" x 30\"", In(60), In(30)), ("72\" x 36\"", In(72), In(36)) })
                Symbol(doc, desk, name, ("Width", w), ("Depth", d), ("Height", metric ? Mm(750) : In(30)));

            var door = Family.Template(doc, "Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted);
            door.ParamDefs.AddRange(new[] { Len("Width", false, 3, BuiltInParameter.DOOR_WIDTH), Len("Height", false, 7) });
            foreach (var (name, w, h) in metric
                ? new[] { ("915 x 2134mm", Mm(915), Mm(2134)), ("762 x 2134mm", Mm(762), Mm(2134)) }
                : new[] { ("36\" x 84\"", In(36), In(84)), ("30\" x 84\"", In(30), In(84)) })
                Symbol(doc, door, name, ("Width", w), ("Height", h));

            doc.AddTemplate(new ProjectInfo());
            doc.AddTemplate(new SiteLocation());
            var location = new ProjectLocation();
            location.InitName("Internal");
            doc.AddTemplate(location);
            doc.AddTemplate(new AreaVolumeSettings());
            if (!doc.Elements.Values.OfType<KeynoteTable>().Any()) doc.AddTemplate(new KeynoteTable());
        }

        static FamilySymbol Symbol(Document doc, Family family, string name, params (string Name, double Value)[] values)
        {
            var s = FamilySymbol.New(family, name);
            foreach (var (n, v) in values) s.TypeValues[n] = v;
            doc.AddTemplate(s);
            return s;
        }
    }
}
