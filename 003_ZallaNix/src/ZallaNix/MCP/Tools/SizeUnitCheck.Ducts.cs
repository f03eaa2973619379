// The sizes a duct tag can print: a round duct's diameter, a rectangular or oval duct's width and height.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    internal static partial class SizeUnitCheck
    {
        /// <summary>
        /// A positive diameter marks a round duct, so only the diameter is checked. Otherwise width
        /// and height are checked, each only when positive, and a duct with neither yields nothing.
        /// </summary>
        internal static IEnumerable<double> DuctSizes(Element duct)
        {
            double diameter = SizeOf(duct, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (diameter > 1e-9)
            {
                yield return diameter;
                yield break;
            }
            double width = SizeOf(duct, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            double height = SizeOf(duct, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (width > 1e-9) yield return width;
            if (height > 1e-9) yield return height;
        }

        static double SizeOf(Element e, BuiltInParameter b) => e?.get_Parameter(b)?.AsDouble() ?? 0;
    }
}
