// Stand-in for Revit's spatial elements and their tags (Room, Space, Area, SpatialElementTag, RoomTag,
// SpaceTag, AreaTag, IndependentTag): each keeps its number, name, level and point; its area and volume come
// from the values it was given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementType { Room = 0, Space = 1, Area = 2 }
    public enum SpatialElementTagOrientation { Horizontal = 0, Vertical = 1, Model = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    public partial class SpatialElement : Element
    {
        internal XYZ PointInternal = XYZ.Zero;
        internal double AreaInternal, PerimeterInternal, VolumeInternal;
        string _number = "";
        protected SpatialElement() { }

        internal Level LevelInternal;
        public Level Level => LevelInternal;
        public override ElementId LevelId => LevelInternal?.Id ?? ElementId.InvalidElementId;
        public string Number
        {
            get => _number;
            set { string old = _number; Document?.Changed(this, () => _number = old); _number = value ?? ""; }
        }
        public double Area => AreaInternal;
        public double Perimeter => PerimeterInternal;
        public override Location Location => new LocationPoint(this, PointInternal);
        internal void InitNumber(string number) => _number = number ?? "";
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == LevelInternal;
    }

    public partial class SpatialElementTag : Element
    {
        protected SpatialElementTag() { }
        internal XYZ HeadInternal = XYZ.Zero;
        public bool HasLeader { get; set; }
        public SpatialElementTagOrientation TagOrientation { get; set; }
        public XYZ TagHeadPosition { get => HeadInternal; set => HeadInternal = value; }
        public override Location Location => new LocationPoint(this, HeadInternal);
        internal Element TaggedInternal;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == TaggedInternal;
    }

    public partial class AreaTag : SpatialElementTag
    {
        internal AreaTag() { }
        public Area Area => TaggedInternal as Area;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_AreaTags;
    }

    public partial class Area : SpatialElement
    {
        protected Area() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Areas;
    }

    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; LinkInstanceId = ElementId.InvalidElementId; LinkedElementId = ElementId.InvalidElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; HostElementId = ElementId.InvalidElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
    }

    public partial class IndependentTag : Element
    {
        internal readonly List<ElementId> Tagged = new();
        protected IndependentTag() { }
        internal IndependentTag(View view, IEnumerable<ElementId> tagged, XYZ head, TagOrientation orientation, bool leader)
        {
            OwnerViewId = view.Id; Tagged.AddRange(tagged); TagHeadPosition = head; TagOrientation = orientation; HasLeader = leader;
        }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
        public bool IsOrphaned => Tagged.All(id => Document.GetElement(id) == null);
        public ICollection<ElementId> GetTaggedLocalElementIds() => Tagged.ToList();
        public ISet<LinkElementId> GetTaggedElementIds() => Tagged.Select(id => new LinkElementId(id)).ToHashSet();
        public IList<Reference> GetTaggedReferences() => Tagged.Select(id => new Reference(id)).ToList();
        public ICollection<Element> GetTaggedLocalElements() => Tagged.Select(id => Document.GetElement(id)).Where(e => e != null).ToList();
        /// <summary>
        /// Built here by joining each tagged element's Mark, or its name where it has no Mark, with
        /// commas. In Revit the text is what the tag family's label displays.
        /// </summary>
        public string TagText => string.Join(", ", GetTaggedLocalElements().Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? e.Name));
        public override Location Location => new LocationPoint(this, TagHeadPosition);
        internal BuiltInCategory TagCategory = BuiltInCategory.OST_Tags;
        internal override BuiltInCategory? BuiltInCategoryInternal => TagCategory;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || (Tagged.Count == 1 && Tagged[0] == other.Id);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        protected Room() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Rooms;
        public double Volume => VolumeInternal;
        /// <summary>
        /// Always false in this stub, unlike Revit, where the method tests whether the point lies
        /// inside the room's volume.
        /// </summary>
        public bool IsPointInRoom(XYZ point) => false;
    }

    public partial class RoomTag : SpatialElementTag
    {
        internal RoomTag() { }
        public Room Room => TaggedInternal as Room;
        public ElementId TaggedLocalRoomId => TaggedInternal?.Id ?? ElementId.InvalidElementId;
        public LinkElementId TaggedRoomId => new LinkElementId(TaggedLocalRoomId);
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_RoomTags;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        protected Space() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_MEPSpaces;
        public double Volume => VolumeInternal;
    }

    public partial class SpaceTag : SpatialElementTag
    {
        internal SpaceTag() { }
        public Space Space => TaggedInternal as Space;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_MEPSpaceTags;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Mechanical;

    public partial class Document
    {
        public SpaceTag NewSpaceTag(Space space, UV point, View view) =>
            Tag(new SpaceTag(), space, point, view, BuiltInCategory.OST_MEPSpaceTags);

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) =>
            Tag(new RoomTag(), Doc.GetElement(roomId.HostElementId) as Room ?? throw new Autodesk.Revit.Exceptions.ArgumentException("roomId is not a room."),
                point, Doc.GetElement(viewId) as View, BuiltInCategory.OST_RoomTags);

        public AreaTag NewAreaTag(ViewPlan areaView, Area area, UV point) =>
            Tag(new AreaTag(), area, point, areaView, BuiltInCategory.OST_AreaTags);

        // A spatial tag needs a loaded tag type of its category and a plan to stand in.
        T Tag<T>(T tag, SpatialElement tagged, UV point, View view, BuiltInCategory category) where T : SpatialElementTag
        {
            var type = Doc.Elements.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.Id == new ElementId(category));
            if (type == null || !(view is ViewPlan)) return null;
            tag.InitTypeId(type.Id);
            tag.OwnerViewId = view.Id;
            tag.TaggedInternal = tagged;
            tag.HeadInternal = new XYZ(point.U, point.V, 0);
            Doc.Add(tag);
            return tag;
        }
    }
}
