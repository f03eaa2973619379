// Stand-in for the graphics, material and calculation settings of MEP system types (MEPSystemType.LineColor,
// LineWeight, LinePatternId, MaterialId, CalculationLevel; Mechanical.SystemCalculationLevel) and LinePatternElement.
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class MEPSystemType
    {
        Color _lineColor = new Color(0, 0, 0);
        int _lineWeight = 1;
        ElementId _linePatternId = LinePatternElement.GetSolidPatternId();
        ElementId _materialId = ElementId.InvalidElementId;
        SystemCalculationLevel _calculationLevel = SystemCalculationLevel.All;

        public Color LineColor
        {
            get => new Color(_lineColor.Red, _lineColor.Green, _lineColor.Blue);
            set { var old = _lineColor; Document?.Changed(this, () => _lineColor = old); _lineColor = new Color(value.Red, value.Green, value.Blue); }
        }

        public int LineWeight
        {
            get => _lineWeight;
            set
            {
                if (value < 1 || value > 16) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("A line weight is 1 to 16.");
                var old = _lineWeight; Document?.Changed(this, () => _lineWeight = old); _lineWeight = value;
            }
        }

        public ElementId LinePatternId
        {
            get => _linePatternId;
            set
            {
                if (value != LinePatternElement.GetSolidPatternId() && !(Document?.GetElement(value) is LinePatternElement))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a line pattern.");
                var old = _linePatternId; Document?.Changed(this, () => _linePatternId = old); _linePatternId = value;
            }
        }

        public ElementId MaterialId
        {
            get => _materialId;
            set
            {
                if (value != ElementId.InvalidElementId && !(Document?.GetElement(value) is Material))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a material.");
                var old = _materialId; Document?.Changed(this, () => _materialId = old); _materialId = value;
            }
        }

        public SystemCalculationLevel CalculationLevel
        {
            get => _calculationLevel;
            set { var old = _calculationLevel; Document?.Changed(this, () => _calculationLevel = old); _calculationLevel = value; }
        }
    }

    // A line pattern; Solid is built in and has no element of its own.
    public partial class LinePatternElement : Element
    {
        protected LinePatternElement() { }

        public static ElementId GetSolidPatternId() => new ElementId(-3000010L);

        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            document.Elements.Values.OfType<LinePatternElement>().FirstOrDefault(p => p.Name == name);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum SystemCalculationLevel { All = -1, None = 0, Flow = 1, Volume = 2, Performance = 4 }
}
