// SizeUnitCheck: warns when a size tag will print a pipe, duct or conduit size that the project's display accuracy rounds,
// i.e. the size lies off the accuracy grid and the tag's own text shows the rounded value.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace ZallaNix.MCP.Tools
{
    internal static partial class SizeUnitCheck
    {
        // Each tagged run's size against the project's format options for its spec. Returns null when no tag prints a rounded size.
        public static string? Warning(Document doc, System.Collections.Generic.IEnumerable<(Element? link, Element tl)> tagged)
        {
            var problems = new System.Collections.Generic.List<string>();
            var units = doc.GetUnits();
            // Pairs with no tagged element or no tag are dropped. Each run keeps its tag's text,
            // so a size is flagged only when the tag actually prints it.
            var runs = tagged.Where(p => p.link != null && p.tl != null).Select(p => (link: p.link!, text: TextSearchShared.TextOf(p.tl!))).ToList();
            Check(SpecTypeId.PipeSize, "Pipe Size",
                runs.Where(p => p.link is Pipe).Select(p => (sz: ParamDouble(p.link, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM), p.text)));
            Check(SpecTypeId.DuctSize, "Duct Size", runs.Where(p => p.link is Duct).SelectMany(p => DuctSizes(p.link!).Select(s => (sz: s, p.text))));
            Check(SpecTypeId.ConduitSize, "Conduit Size", runs.Where(p => p.link is Conduit).Select(p => (sz: ParamDouble(p.link, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM), p.text)));
            return problems.Count == 0 ? null :
                "SIZE TAGS WILL PRINT ROUNDED: " + string.Join("; ", problems) + ". Set a finer accuracy with edit_project_settings op units, e.g. {spec:'PipeSize', accuracy:0.125} for 1/8\" in inches or accuracy:1 in millimeters; the tags reread at once.";

            void Check(ForgeTypeId spec, string label, System.Collections.Generic.IEnumerable<(double sz, string text)> sizes)
            {
                // A zero size (a missing or unreadable parameter) or a tag with no text cannot
                // print a rounded size. When nothing is left, the spec is skipped before its
                // format options are read.
                var runsOfSpec = sizes.Where(s => s.sz > 1e-9 && !string.IsNullOrEmpty(s.text)).ToList();
                if (runsOfSpec.Count == 0) return;
                Autodesk.Revit.DB.FormatOptions fo;
                // Any failure reading the format options, the unit or the accuracy skips this one
                // spec instead of failing the whole warning.
                try { fo = units.GetFormatOptions(spec); } catch { return; }
                ForgeTypeId unit;
                double acc;
                try
                {
                    unit = fo.GetUnitTypeId();
                    acc = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(fo.Accuracy, unit);
                }
                catch { return; }
                // Written as a negation so that a NaN accuracy also returns. A zero or negative
                // accuracy gives no grid to test against.
                if (!(acc > 1e-9)) return;
                string unitLabel = "";
                try { unitLabel = Autodesk.Revit.DB.LabelUtils.GetLabelForUnit(unit).ToLowerInvariant(); } catch { }
                // A size is off the grid when size/accuracy is more than 0.001 from a whole
                // number. For example, 0.125 ft at an accuracy of 0.1 ft gives 1.25, which is 0.25
                // off, so it is flagged. It must also appear as a standalone number in the tag
                // text, not inside a longer number. Duplicates collapse and the list is sorted
                // ascending.
                var offending = runsOfSpec.Where(s => Math.Abs(s.sz / acc - Math.Round(s.sz / acc)) > 0.001 && TextOffersSize(s.text, s.sz)).Select(s => s.sz).Distinct().OrderBy(s => s).ToList();
                if (offending.Count == 0) return;
                // Only the smallest offending size is spelled out. The count is added only when
                // more than one distinct size is affected.
                problems.Add($"the project's {label} unit ({unitLabel}, accuracy {Show(acc)}) prints a {Exact(offending[0])} size as \"{Show(offending[0])}\"" + (offending.Count > 1 ? $" ({offending.Count} sizes are affected)" : ""));

                // The formatted text Revit prints for a value at this spec; a plain number when formatting fails.
                string Show(double ft)
                {
                    try { return UnitFormatUtils.Format(units, spec, ft, false); } catch { return ft.ToString("0.###"); }
                }

                // True when the tag's text contains the size as Revit prints it, standing on its own.
                bool TextOffersSize(string text, double ft) => Regex.IsMatch(text, @"(?<![0-9.])" + Regex.Escape(Show(ft)) + @"(?![0-9./])");

                // The size in the project's unit to three decimals; inches when conversion fails.
                string Exact(double ft)
                {
                    try { return $"{Math.Round(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(ft, unit), 3)} {unitLabel}"; }
                    catch { return Math.Round(ft * 12, 3).ToString() + "\""; }
                }
            }
        }

        /// <summary>
        /// A missing parameter or a failed read gives 0, which Check then skips as no size.
        /// </summary>
        internal static double ParamDouble(Element? e, BuiltInParameter b) { try { return e?.get_Parameter(b)?.AsDouble() ?? 0; } catch { return 0; } }
    }
}
