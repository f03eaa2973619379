// Stand-in for Autodesk.Revit.DB.TextElement and TextNote (Revit API): a text element (a label in a family, or a
// text note) holds its text.
namespace Autodesk.Revit.DB
{
    public partial class TextElement : Element
    {
        protected TextElement() { }

        string _text = "";

        public string Text
        {
            get => _text;
            set
            {
                Document?.RequireModifiable();
                var old = _text;
                _text = value ?? "";
                Document?.Journal.Add(() => _text = old);
            }
        }
    }

    public partial class TextNote : TextElement
    {
        protected TextNote() { }
    }
}
