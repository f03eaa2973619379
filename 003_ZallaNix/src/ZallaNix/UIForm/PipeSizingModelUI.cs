using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A piping system type to pick from.
    /// </summary>
    public class PipeSizingSystemTypeItem
    {
        public string Key;
        public string Name, Classification;
        public ZallaNix.PipeSizing.ElementRef Ref;
        public override string ToString() => Name;
    }

    public class PipeSizingSegmentItem
    {
        public string Key;
        public string Name;
        public ZallaNix.PipeSizing.ElementRef Ref;
        public List<double> SizesFt = new List<double>();
        public bool Routed;
        public override string ToString() => Name;
    }

    /// <summary>
    /// One place every pipe sizing size (and length) is turned into text and typed back, so the
    /// editors show the project's own pipe size style.
    /// </summary>
    public class PipeSizingUnits
    {
        private readonly Units units;

        public PipeSizingUnits(Document doc) { units = doc.GetUnits(); }

        /// <summary>A sizing size (feet), the way pipe sizes are written here.</summary>
        public string Size(double ft) => FormatSize(units, ft);

        /// <summary>
        /// The project units' own size style if it reads back to the size, else the same style
        /// with a finer accuracy.
        /// </summary>
        public static string FormatSize(Units units, double ft)
        {
            // The project's own style is kept when it reads back within 1e-5 ft of the size.
            string plain = UnitFormatUtils.Format(units, SpecTypeId.PipeSize, ft, false);
            if (UnitFormatUtils.TryParse(units, SpecTypeId.PipeSize, plain, out double parsed) && Math.Abs(parsed - ft) < 1.0e-5)
                return plain;

            string exact;
            try
            {
                // This is a copy, so changing its accuracy leaves the project's units as they
                // were.
                FormatOptions options = new FormatOptions(units.GetFormatOptions(SpecTypeId.PipeSize));
                ForgeTypeId unit = options.GetUnitTypeId();
                // 1/256 is tried first, then 1e-4. FirstOrDefault gives 0 when the unit accepts
                // neither, so 0 means no accuracy fits.
                double accuracy = new[] { 1.0 / 256.0, 1.0e-4 }
                    .FirstOrDefault(a => FormatOptions.IsValidAccuracy(unit, a));
                if (accuracy == 0.0) exact = plain; // no usable rounding rule
                else
                {
                    options.Accuracy = accuracy;
                    // Keeps the finer accuracy from padding every size with zeros.
                    if (options.CanSuppressTrailingZeros()) options.SuppressTrailingZeros = true;
                    FormatValueOptions valueOptions = new FormatValueOptions();
                    valueOptions.SetFormatOptions(options);
                    exact = UnitFormatUtils.Format(units, SpecTypeId.PipeSize, ft, false, valueOptions);
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { exact = plain; }
            return exact;
        }

        public string Length(double ft) => UnitFormatUtils.Format(units, SpecTypeId.Length, ft, false);

        /// <returns>True for blank (none), else whether it parsed</returns>
        public bool TryParseLength(string text, out double ft)
        {
            ft = 0.0;
            // Blank returns true with ft at 0. Callers must test for blank themselves to tell
            // "none" from a typed zero.
            if (string.IsNullOrWhiteSpace(text)) return true;
            return UnitFormatUtils.TryParse(units, SpecTypeId.Length, text.Trim(), out ft);
        }
    }
}
