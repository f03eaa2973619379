// Stand-in for IndependentTag.Create (Revit API): a tag of an element's category (or a multi-category tag) placed
// in a view, taking the default type of its tag category.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        // The tag category that tags a category's elements; null when it has none.
        internal static BuiltInCategory? TagCategoryOf(BuiltInCategory bic) => bic switch
        {
            BuiltInCategory.OST_PipeCurves => BuiltInCategory.OST_PipeTags,
            BuiltInCategory.OST_DuctCurves => BuiltInCategory.OST_DuctTags,
            BuiltInCategory.OST_DetailComponents => BuiltInCategory.OST_DetailComponentTags,
            _ => Enum.TryParse("OST_" + bic.ToString().Substring(4).TrimEnd('s') + "Tags", out BuiltInCategory t) ? t : null,
        };

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var e = TaggedElement(document, ownerDBViewId, referenceToTag);
            // This stub treats TagMode.TM_ADDBY_MATERIAL like a category tag and looks up the
            // element category's tag type, whereas Revit places a material tag in that mode.
            BuiltInCategory? tagCat = tagMode == TagMode.TM_ADDBY_MULTICATEGORY ? BuiltInCategory.OST_MultiCategoryTags
                : e.Category != null && Category.IsBuiltInCategory(e.Category.Id) ? TagCategoryOf((BuiltInCategory)e.Category.Id.Value) : null;
            ElementId typeId = tagCat.HasValue ? document.GetDefaultFamilyTypeId(new ElementId(tagCat.Value)) : ElementId.InvalidElementId;
            if (typeId == ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no tag family loaded for the " + (e.Category?.Name ?? "element's") + " category.");
            return Place(document, typeId, tagCat.Value, ownerDBViewId, e, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId tagSymbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var e = TaggedElement(document, ownerDBViewId, referenceToTag);
            if (!(document.GetElement(tagSymbolId) is FamilySymbol s) || s.Category == null || !s.Category.IsTagCategory)
                throw new Autodesk.Revit.Exceptions.ArgumentException("tagSymbolId is not a tag type.");
            return Place(document, tagSymbolId, (BuiltInCategory)s.Category.Id.Value, ownerDBViewId, e, addLeader, tagOrientation, pnt);
        }

        static Element TaggedElement(Document document, ElementId viewId, Reference reference)
        {
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is ViewSchedule || view is ViewSheet)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot take tags.");
            if (view is View3D v3 && !v3.IsLocked)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tags in a 3D view need its orientation locked.");
            var e = document.GetElement(reference?.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference names no element.");
            if (e.ViewSpecific && e.OwnerViewId != viewId)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is drawn in another view.");
            return e;
        }

        static IndependentTag Place(Document document, ElementId typeId, BuiltInCategory tagCat, ElementId viewId, Element e, bool leader, TagOrientation orientation, XYZ pnt)
        {
            var view = (View)document.GetElement(viewId);
            var tag = new IndependentTag(view, new[] { e.Id }, pnt, orientation, leader) { TagCategory = tagCat };
            tag.InitTypeId(typeId);
            document.Add(tag);
            return tag;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class SpatialElementTag
    {
        // What a room, space or area tag shows: the name and number of what it tags.
        public string TagText => TaggedInternal is SpatialElement sp ? (sp.Name + " " + sp.Number).Trim() : "";
    }
}
