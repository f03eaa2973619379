// Stand-in for Autodesk.Revit.DB.Document.OwnerFamily (Revit API): the family a family document defines.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        // In a family document, its first Family element (the one it defines; families loaded into it come after).
        public Family OwnerFamily => IsFamilyDocument ? Elements.Values.OfType<Family>().FirstOrDefault() : null;
    }
}
