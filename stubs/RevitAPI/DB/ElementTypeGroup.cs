// Stand-in for Autodesk.Revit.DB.ElementTypeGroup and the document's default element types (Revit API).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup
    {
        WallType = 0, FloorType = 1, CeilingType = 2, RoofType = 3, TextNoteType = 4, DimensionType = 5,
        PipeType = 6, DuctType = 7, FlexPipeType = 8, FlexDuctType = 9, FilledRegionType = 10, CableTrayType = 11,
        ConduitType = 12, ViewportType = 13, SpotElevationType = 14, LinearDimensionType = 15, AngularDimensionType = 16,
        RadialDimensionType = 17, BeamSystemType = 18, AreaTagType = 19, RoomTagType = 20, SpaceTagType = 21,
        DetailGroupType = 22, ModelGroupType = 23, RepeatingDetailType = 24, FloorSlabEdgeType = 25, StairsType = 26,
    }

    public partial class Document
    {
        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultElementTypes = new();

        // The type the group's creation tools use: the one set, else the first type of that kind in the document.
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            if (DefaultElementTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null) return id;
            var kind = ElementTypeGroups.KindOf(defaultTypeId);
            return kind == null ? ElementId.InvalidElementId
                : Elements.Values.OfType<ElementType>().Where(t => kind.IsInstanceOfType(t)).Select(t => t.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            RequireModifiable();
            var kind = ElementTypeGroups.KindOf(defaultTypeId);
            if (kind != null && !kind.IsInstanceOfType(GetElement(typeId)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a type of the group " + defaultTypeId + ".");
            bool had = DefaultElementTypes.TryGetValue(defaultTypeId, out var old);
            Journal.Add(() => { if (had) DefaultElementTypes[defaultTypeId] = old; else DefaultElementTypes.Remove(defaultTypeId); });
            DefaultElementTypes[defaultTypeId] = typeId;
        }

        public bool IsDefaultElementTypeIdValid(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            var kind = ElementTypeGroups.KindOf(defaultTypeId);
            return kind == null || kind.IsInstanceOfType(GetElement(typeId));
        }
    }

    // The element class of each group's types; other parts of the stand-in name theirs here.
    internal static partial class ElementTypeGroups
    {
        internal static readonly Dictionary<ElementTypeGroup, System.Type> Kinds = new()
        {
            [ElementTypeGroup.WallType] = typeof(WallType),
            [ElementTypeGroup.FloorType] = typeof(FloorType),
            [ElementTypeGroup.CeilingType] = typeof(CeilingType),
        };

        internal static System.Type KindOf(ElementTypeGroup group) => Kinds.TryGetValue(group, out var t) ? t : null;
    }
}
