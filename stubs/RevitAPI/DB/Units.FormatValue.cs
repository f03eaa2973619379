// Stand-in for the rounding rules of Revit's units API: FormatOptions.IsValidAccuracy and CanSuppressTrailingZeros,
// FormatValueOptions, and UnitFormatUtils.Format with format value options.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class FormatOptions
    {
        static bool Fractional(ForgeTypeId unit) => unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.FractionalInches;

        // A fractional unit rounds to 1/2^n of an inch (n up to 8); any other to a power of ten.
        public static bool IsValidAccuracy(ForgeTypeId unitTypeId, double accuracy)
        {
            if (!(accuracy > 0)) return false;
            if (Fractional(unitTypeId))
            {
                double inch = unitTypeId == UnitTypeId.FeetFractionalInches ? 1.0 / 12 : 1.0;
                for (int n = 0; n <= 8; n++)
                    if (Math.Abs(accuracy - inch / (1 << n)) < 1e-12) return true;
                return unitTypeId == UnitTypeId.FeetFractionalInches && Math.Abs(accuracy - 1.0) < 1e-12;
            }
            double k = Math.Log10(accuracy);
            return Math.Abs(k - Math.Round(k)) < 1e-9 && k <= 0 && k >= -12;
        }

        public bool CanSuppressTrailingZeros() => !Fractional(GetUnitTypeId());
    }

    public partial class FormatValueOptions
    {
        FormatOptions _options;
        public bool AppendUnitSymbol { get; set; }
        public bool SuppressLeadingZeros { get; set; }
        public bool SuppressSpaces { get; set; }
        public bool UsePlusPrefix { get; set; }
        public bool UseDigitGrouping { get; set; }
        public FormatOptions GetFormatOptions() => _options == null ? new FormatOptions() : new FormatOptions(_options);
        public void SetFormatOptions(FormatOptions formatOptions) => _options = formatOptions == null ? null : new FormatOptions(formatOptions) { SuppressTrailingZeros = formatOptions.SuppressTrailingZeros };
        public bool IsValidObject => true;
    }

    public static partial class UnitFormatUtils
    {
        // The value shown with the format options given (or the document's where they use the default).
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            FormatOptions f = formatValueOptions?.GetFormatOptions();
            if (f == null || f.UseDefault) return Format(units, specTypeId, value, forEditing);
            ForgeTypeId unit = f.GetUnitTypeId();
            // Feet-and-fractional-inches options are ignored here and the document's formatting is
            // used instead, whereas Revit formats with the options given.
            if (unit == UnitTypeId.FeetFractionalInches) return Format(units, specTypeId, value, forEditing);
            double shown = UnitUtils.ConvertFromInternalUnits(value, unit);
            int digits = Math.Max(0, (int)Math.Round(-Math.Log10(f.Accuracy)));
            string text = Math.Round(shown, digits).ToString("F" + digits, CultureInfo.InvariantCulture);
            if (f.SuppressTrailingZeros && text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
            if (units.DecimalSymbol == DecimalSymbol.Comma) text = text.Replace('.', ',');
            string symbol = UnitUtils.SymbolOf(unit);
            // AppendUnitSymbol, SuppressLeadingZeros, SuppressSpaces, UsePlusPrefix and
            // UseDigitGrouping are never read in this stub. Revit applies each of them.
            return forEditing || symbol.Length == 0 || unit == UnitTypeId.Millimeters ? text : text + " " + symbol;
        }
    }
}
