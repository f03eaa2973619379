using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Geometry as the tools report it: lengths and points in the call's length unit (McpUnits), directions
    /// as unit vectors.
    /// </summary>
    internal static class McpGeom
    {
        /// <summary>A length in the call's unit.</summary>
        public static double Len(double ft) => McpUnits.Len(ft);

        /// <summary>An area in the call's length unit, squared.</summary>
        public static double Area(double sqft)
        {
            double s = McpUnits.Current.Length.Scale;
            return Math.Round(sqft * s * s, 6);
        }

        /// <summary>A point {x, y, z} in the call's unit.</summary>
        public static JObject Point(XYZ p) => p == null ? null : new JObject { ["x"] = Len(p.X), ["y"] = Len(p.Y), ["z"] = Len(p.Z) };

        /// <summary>A point in a view's plane {x, y}.</summary>
        public static JObject Point2D(XYZ p) => p == null ? null : new JObject { ["x"] = Len(p.X), ["y"] = Len(p.Y) };

        /// <summary>A direction {x, y, z}, unitless.</summary>
        public static JObject Direction(XYZ d) => d == null ? null : new JObject { ["x"] = Math.Round(d.X, 6), ["y"] = Math.Round(d.Y, 6), ["z"] = Math.Round(d.Z, 6) };

        /// <summary>A unitless component as invariant text, for messages.</summary>
        public static string Vec(double v) => Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
