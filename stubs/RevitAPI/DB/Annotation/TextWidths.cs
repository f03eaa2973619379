// Stand-in for TextElement.GetMinimumAllowedWidth / GetMaximumAllowedWidth(Document, ElementId) (Revit API): the width
// range a text note of a type may take, on paper.
namespace Autodesk.Revit.DB
{
    public partial class TextElement
    {
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => Require(document, typeId).Size * 0.7 * 2;

        public static double GetMaximumAllowedWidth(Document document, ElementId typeId)
        {
            Require(document, typeId);
            return 3.0;
        }

        static TextNoteType Require(Document document, ElementId typeId) =>
            document?.GetElement(typeId) as TextNoteType
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a text note type of the document.");
    }
}
