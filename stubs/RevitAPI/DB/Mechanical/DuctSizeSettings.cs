// Stand-in for the duct size settings of Autodesk.Revit.DB.Mechanical (DuctSizeSettings, DuctSizes: the duct sizes
// of the project by shape) and for the duct insulation and lining types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    // The project's duct sizes, one set per shape.
    public partial class DuctSizeSettings : Element, IEnumerable<KeyValuePair<DuctShape, DuctSizes>>
    {
        internal Dictionary<DuctShape, List<MEPSize>> Sets = new Dictionary<DuctShape, List<MEPSize>>();
        protected DuctSizeSettings() { }

        internal static DuctSizeSettings Template(Document doc, IDictionary<DuctShape, IEnumerable<MEPSize>> sizes)
        {
            var s = new DuctSizeSettings();
            foreach (var kv in sizes) s.Sets[kv.Key] = kv.Value.ToList();
            s.InitName("Duct Size Settings");
            doc.AddTemplate(s);
            return s;
        }

        public static DuctSizeSettings GetDuctSizeSettings(Document document) =>
            document.Elements.Values.OfType<DuctSizeSettings>().FirstOrDefault();

        public DuctSizes this[DuctShape ductShape] =>
            Sets.TryGetValue(ductShape, out var list) ? new DuctSizes(list) : throw new Autodesk.Revit.Exceptions.ArgumentException("There is no DuctSizes for this DuctShape.");

        public void AddSize(DuctShape shape, MEPSize sizeInfo)
        {
            if (sizeInfo == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(sizeInfo));
            if (!Sets.TryGetValue(shape, out var list) || list.Any(s => Math.Abs(s.NominalDiameter - sizeInfo.NominalDiameter) < 1e-9))
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no size set for the shape, or it already has that size.");
            Document.RequireModifiable();
            int at = list.FindIndex(s => s.NominalDiameter > sizeInfo.NominalDiameter);
            if (at < 0) at = list.Count;
            list.Insert(at, sizeInfo);
            Document.Changed(this, () => list.Remove(sizeInfo));
        }

        public void RemoveSize(DuctShape shape, double nominalDiameter)
        {
            if (!Sets.TryGetValue(shape, out var list)) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no size set for the shape.");
            int at = list.FindIndex(s => Math.Abs(s.NominalDiameter - nominalDiameter) < 1e-9);
            if (at < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The shape's sizes have no size of that nominal diameter.");
            Document.RequireModifiable();
            var size = list[at];
            list.RemoveAt(at);
            Document.Changed(this, () => list.Insert(Math.Min(at, list.Count), size));
        }

        public IEnumerator<KeyValuePair<DuctShape, DuctSizes>> GetEnumerator() =>
            Sets.OrderBy(kv => kv.Key).Select(kv => new KeyValuePair<DuctShape, DuctSizes>(kv.Key, new DuctSizes(kv.Value))).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override Element MemberwiseCloneElement()
        {
            var copy = (DuctSizeSettings)base.MemberwiseCloneElement();
            copy.Sets = Sets.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            return copy;
        }
    }

    // The sizes of one duct shape, smallest first.
    public partial class DuctSizes : APIObject, IEnumerable<MEPSize>
    {
        readonly List<MEPSize> _sizes;
        internal DuctSizes(IEnumerable<MEPSize> sizes) { _sizes = sizes.OrderBy(s => s.NominalDiameter).ToList(); }
        public int Count => _sizes.Count;
        public IEnumerator<MEPSize> GetEnumerator() => _sizes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DuctInsulationType : ElementType
    {
        protected DuctInsulationType() { }
        internal static DuctInsulationType Template(Document doc, string name) { var t = new DuctInsulationType(); t.InitName(name); t.FamilyName = "Duct Insulation"; doc.AddTemplate(t); return t; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_DuctInsulations;
    }

    public partial class DuctLiningType : ElementType
    {
        protected DuctLiningType() { }
        internal static DuctLiningType Template(Document doc, string name) { var t = new DuctLiningType(); t.InitName(name); t.FamilyName = "Duct Lining"; doc.AddTemplate(t); return t; }
    }
}
