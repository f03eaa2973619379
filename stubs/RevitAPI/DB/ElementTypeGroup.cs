// Stand-in for Autodesk.Revit.DB.ElementTypeGroup and the document's default types (Document.GetDefaultElementTypeId,
// SetDefaultElementTypeId): a new project names a default type per group, as Revit's template does.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup
    {
        WallType = 0, FloorType = 1, CeilingType = 2, RoofType = 3, TextNoteType = 4, DimensionType = 5, FilledRegionType = 6,
        PipeType = 7, DuctType = 8, FlexPipeType = 9, FlexDuctType = 10, CableTrayType = 11, ConduitType = 12,
        ViewTypePlan = 13, ViewType3D = 14, ViewTypeSection = 15, ViewTypeSchedule = 16, TagNoteType = 17, SpotElevationType = 18,
    }

    public partial class Document
    {
        readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            _defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) is ElementType ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            if (!(GetElement(typeId) is ElementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an element type.");
            bool had = _defaultTypes.TryGetValue(defaultTypeId, out var old);
            Changed(GetElement(typeId), () => { if (had) _defaultTypes[defaultTypeId] = old; else _defaultTypes.Remove(defaultTypeId); });
            _defaultTypes[defaultTypeId] = typeId;
        }

        // A template's default type, set before the document opens.
        internal void InitDefaultElementTypeId(ElementTypeGroup group, ElementId typeId) => _defaultTypes[group] = typeId;
    }
}
