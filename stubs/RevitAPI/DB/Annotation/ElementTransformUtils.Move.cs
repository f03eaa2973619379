// Stand-in for Autodesk.Revit.DB.ElementTransformUtils.MoveElement (Revit API): moves an element by its location.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("elementToMove is not an element of the document.");
            document.RequireModifiable();
            if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            if (e.Location == null || !e.Location.Move(translation))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
        }
    }
}
