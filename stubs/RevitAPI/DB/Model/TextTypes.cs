// Stand-in for text types (TextNoteType, TextElementType, LineAndTextAttrSymbol) and Color (Revit API): a text
// type keeps its font, size, styles, color, line weight, background, border, leader offset, tab size and leader
// arrowhead as its parameters.
namespace Autodesk.Revit.DB
{
    public partial class Color : APIObject
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        /// <summary>
        /// Reading a channel of an invalid color gives 0 in this stub, unlike Revit, which throws
        /// an InvalidOperationException.
        /// </summary>
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        bool _invalid;
        public bool IsValid => !_invalid;
        public static Color InvalidColorValue => new Color(0, 0, 0) { _invalid = true };
    }

    public partial class LineAndTextAttrSymbol : ElementType
    {
        protected LineAndTextAttrSymbol() { }
    }

    public partial class TextElementType : LineAndTextAttrSymbol
    {
        protected TextElementType() { }
    }

    public partial class TextNoteType : TextElementType
    {
        internal TextNoteType() { }
        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", StorageType.String, () => Name, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_FONT, "Text Font", StorageType.String, "Arial"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, 3.0 / 32 / 12, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_STYLE_BOLD, "Bold", StorageType.Integer, 0, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_STYLE_ITALIC, "Italic", StorageType.Integer, 0, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_STYLE_UNDERLINE, "Underline", StorageType.Integer, 0, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", StorageType.Double, 1.0, SpecTypeId.Number));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LINE_COLOR, "Color", StorageType.Integer, 0));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LINE_PEN, "Line Weight", StorageType.Integer, 1));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_BACKGROUND, "Background", StorageType.Integer, 0));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_BOX_VISIBILITY, "Show Border", StorageType.Integer, 0, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEADER_OFFSET_SHEET, "Leader/Border Offset", StorageType.Double, 5.0 / 64 / 12, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.TEXT_TAB_SIZE, "Tab Size", StorageType.Double, 0.5 / 12, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEADER_ARROWHEAD, "Leader Arrowhead", StorageType.ElementId, ElementId.InvalidElementId));
        }

        internal static TextNoteType Template(Document doc, string name, double size, ElementId arrowhead)
        {
            var t = new TextNoteType();
            t.InitName(name);
            t.FamilyName = "Text";
            doc.AddTemplate(t);
            t.get_Parameter(BuiltInParameter.TEXT_SIZE).InitRaw(size);
            t.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD).InitRaw(arrowhead);
            return t;
        }
    }

    // An arrowhead style: an element type whose Leader Arrowhead parameters name it.
    internal sealed class ArrowheadType : ElementType
    {
        internal static ArrowheadType Template(Document doc, string name)
        {
            var a = new ArrowheadType();
            a.InitName(name);
            a.FamilyName = "Arrowhead";
            doc.AddTemplate(a);
            return a;
        }

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEADER_TERMINATING_END, "Arrow Style", StorageType.Integer, 0));
        }
    }

    public partial class Parameter
    {
        // Sets a stored value without journaling, while the template is being built.
        internal void InitRaw(object value) => _stored = value;
    }
}
