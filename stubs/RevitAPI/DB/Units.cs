// Stand-in for Revit's units API (ForgeTypeId, SpecTypeId, UnitTypeId, UnitUtils, Units, FormatOptions,
// UnitFormatUtils): internal values are Revit's internal units (feet, square feet, cubic feet, radians,
// kelvin, cubic feet per second); display units convert by factor and offset.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = ""; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && Bare(other.TypeId) == Bare(TypeId);
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => Bare(TypeId).GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        static string Bare(string id) { int i = id.IndexOf('-'); return i < 0 ? id : id.Substring(0, i); }
    }

    public static partial class SpecTypeId
    {
        static ForgeTypeId Spec(string name) => new ForgeTypeId("autodesk.spec.aec:" + name + "-2.0.0");
        public static ForgeTypeId Length => Spec("length");
        public static ForgeTypeId Area => Spec("area");
        public static ForgeTypeId Volume => Spec("volume");
        public static ForgeTypeId Angle => Spec("angle");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:bool-1.0.0"); }
        public static class Reference { public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0"); }
        public static class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:int64-2.0.0"); }
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:string-2.0.0");
            public static ForgeTypeId MultilineText => new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");
            public static ForgeTypeId Url => new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        static ForgeTypeId Unit(string name) => new ForgeTypeId("autodesk.unit.unit:" + name + "-1.0.1");
        public static ForgeTypeId Feet => Unit("feet");
        public static ForgeTypeId FeetFractionalInches => Unit("feetFractionalInches");
        public static ForgeTypeId Inches => Unit("inches");
        public static ForgeTypeId FractionalInches => Unit("fractionalInches");
        public static ForgeTypeId Meters => Unit("meters");
        public static ForgeTypeId Centimeters => Unit("centimeters");
        public static ForgeTypeId Millimeters => Unit("millimeters");
        public static ForgeTypeId MetersCentimeters => Unit("metersCentimeters");
        public static ForgeTypeId SquareFeet => Unit("squareFeet");
        public static ForgeTypeId SquareMeters => Unit("squareMeters");
        public static ForgeTypeId CubicFeet => Unit("cubicFeet");
        public static ForgeTypeId CubicMeters => Unit("cubicMeters");
        public static ForgeTypeId Degrees => Unit("degrees");
        public static ForgeTypeId Radians => Unit("radians");
        public static ForgeTypeId Kelvin => Unit("kelvin");
        public static ForgeTypeId Celsius => Unit("celsius");
        public static ForgeTypeId Fahrenheit => Unit("fahrenheit");
        public static ForgeTypeId General => Unit("general");
        public static ForgeTypeId Percentage => Unit("percentage");
    }

    public static partial class SymbolTypeId { }

    public static partial class UnitUtils
    {
        // Display value = internal value * Factor + Offset.
        internal static readonly Dictionary<ForgeTypeId, (double Factor, double Offset, string Symbol)> Table = new()
        {
            [UnitTypeId.Feet] = (1, 0, "'"),
            [UnitTypeId.FeetFractionalInches] = (1, 0, "'"),
            [UnitTypeId.Inches] = (12, 0, "\""),
            [UnitTypeId.FractionalInches] = (12, 0, "\""),
            [UnitTypeId.Meters] = (0.3048, 0, "m"),
            [UnitTypeId.MetersCentimeters] = (0.3048, 0, "m"),
            [UnitTypeId.Centimeters] = (30.48, 0, "cm"),
            [UnitTypeId.Millimeters] = (304.8, 0, "mm"),
            [UnitTypeId.SquareFeet] = (1, 0, "SF"),
            [UnitTypeId.SquareMeters] = (0.09290304, 0, "m²"),
            [UnitTypeId.CubicFeet] = (1, 0, "CF"),
            [UnitTypeId.CubicMeters] = (0.028316846592, 0, "m³"),
            [UnitTypeId.Degrees] = (180 / Math.PI, 0, "°"),
            [UnitTypeId.Radians] = (1, 0, "rad"),
            [UnitTypeId.Kelvin] = (1, 0, "K"),
            [UnitTypeId.Celsius] = (1, -273.15, "°C"),
            [UnitTypeId.Fahrenheit] = (1.8, -459.67, "°F"),
            [UnitTypeId.General] = (1, 0, ""),
            [UnitTypeId.Percentage] = (100, 0, "%"),
        };

        // The other symbols Revit has for a unit (SymbolTypeId): a typed value may carry any of them.
        internal static readonly Dictionary<ForgeTypeId, string[]> OtherSymbols = new()
        {
            [UnitTypeId.Feet] = new[] { "ft" },
            [UnitTypeId.Inches] = new[] { "in" },
            [UnitTypeId.SquareFeet] = new[] { "ft²", "ft^2" },
            [UnitTypeId.SquareMeters] = new[] { "m^2" },
            [UnitTypeId.CubicFeet] = new[] { "ft³", "ft^3" },
            [UnitTypeId.CubicMeters] = new[] { "m^3" },
        };

        static (double Factor, double Offset, string Symbol) Of(ForgeTypeId unitTypeId) =>
            unitTypeId != null && Table.TryGetValue(unitTypeId, out var u) ? u
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not a valid unit: " + unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) { var u = Of(unitTypeId); return value * u.Factor + u.Offset; }
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) { var u = Of(unitTypeId); return (value - u.Offset) / u.Factor; }
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
        public static bool IsUnit(ForgeTypeId forgeTypeId) => forgeTypeId != null && Table.ContainsKey(forgeTypeId);
        public static bool IsMeasurableSpec(ForgeTypeId forgeTypeId) => forgeTypeId != null && Units.Defaults(UnitSystem.Imperial).ContainsKey(forgeTypeId);
        /// <summary>
        /// Gives the unit's display symbol here, such as a single quote for feet, whereas Revit
        /// gives the string that type catalogs use to name the unit, which is not its symbol.
        /// </summary>
        public static string GetTypeCatalogStringForUnit(ForgeTypeId unitTypeId) => Of(unitTypeId).Symbol;
        /// <summary>
        /// Gives the whole type id, version suffix included, where Revit gives the spec's type
        /// catalog name.
        /// </summary>
        public static string GetTypeCatalogStringForSpec(ForgeTypeId specTypeId) => specTypeId.TypeId;
        /// <summary>
        /// Lists only the units the imperial and metric default templates use for the spec, so
        /// there are at most two, and none for a spec in neither template. Revit returns every unit
        /// valid for the spec, for length feet, inches, meters, centimeters, millimeters and more.
        /// </summary>
        public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId)
        {
            var list = new List<ForgeTypeId>();
            foreach (UnitSystem s in new[] { UnitSystem.Imperial, UnitSystem.Metric })
                if (Units.Defaults(s).TryGetValue(specTypeId, out var u) && !list.Contains(u)) list.Add(u);
            return list;
        }
        internal static string SymbolOf(ForgeTypeId unitTypeId) => Of(unitTypeId).Symbol;
        internal static string[] SymbolsOf(ForgeTypeId unitTypeId) =>
            OtherSymbols.TryGetValue(unitTypeId, out var other) ? [SymbolOf(unitTypeId), .. other] : [SymbolOf(unitTypeId)];
    }

    public partial class FormatOptions
    {
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(ForgeTypeId unitTypeId) { SetUnitTypeId(unitTypeId); }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { SetUnitTypeId(unitTypeId); SetSymbolTypeId(symbolTypeId); }
        public FormatOptions(FormatOptions other) { _unit = other._unit; _symbol = other._symbol; Accuracy = other.Accuracy; UseDefault = other.UseDefault; }

        ForgeTypeId _unit;
        ForgeTypeId _symbol = new ForgeTypeId();
        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 0.01;
        public bool SuppressTrailingZeros { get; set; }
        public bool UseDigitGrouping { get; set; }
        public ForgeTypeId GetUnitTypeId() => _unit;
        public void SetUnitTypeId(ForgeTypeId unitTypeId) { _unit = unitTypeId; UseDefault = false; }
        public ForgeTypeId GetSymbolTypeId() => _symbol;
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) { _symbol = symbolTypeId ?? new ForgeTypeId(); }
        /// <summary>
        /// Always true in this stub, whereas Revit answers from the display unit and reports false
        /// for units that take no symbol, such as feet and fractional inches.
        /// </summary>
        public bool CanHaveSymbol() => true;
        /// <summary>
        /// Fixed true here, while Revit reports false once the object has been disposed or is
        /// otherwise no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class Units
    {
        readonly Dictionary<ForgeTypeId, FormatOptions> _options = new();

        public Units(UnitSystem unitSystem)
        {
            System = unitSystem;
            foreach (var kv in Defaults(unitSystem))
                _options[kv.Key] = new FormatOptions(kv.Value) { Accuracy = kv.Value == UnitTypeId.FeetFractionalInches ? 1.0 / 12 / 256 : 0.01 };
        }
        public Units(Units other)
        {
            System = other.System;
            foreach (var kv in other._options) _options[kv.Key] = new FormatOptions(kv.Value);
        }

        internal UnitSystem System { get; }
        public DecimalSymbol DecimalSymbol { get; set; } = DecimalSymbol.Dot;

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out var f) ? new FormatOptions(f) : new FormatOptions(UnitTypeId.General);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = new FormatOptions(options);
        public static IList<ForgeTypeId> GetModifiableSpecs() => new List<ForgeTypeId>(Defaults(UnitSystem.Imperial).Keys);

        // The display unit of each spec in Revit's default imperial and metric templates.
        internal static Dictionary<ForgeTypeId, ForgeTypeId> Defaults(UnitSystem system)
        {
            bool metric = system == UnitSystem.Metric;
            var map = new Dictionary<ForgeTypeId, ForgeTypeId>
            {
                [SpecTypeId.Length] = metric ? UnitTypeId.Millimeters : UnitTypeId.FeetFractionalInches,
                [SpecTypeId.Area] = metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet,
                [SpecTypeId.Volume] = metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet,
                [SpecTypeId.Angle] = UnitTypeId.Degrees,
                [SpecTypeId.Number] = UnitTypeId.General,
            };
            AddMepDefaults(map, metric);
            AddHvacDefaults(map, metric);
            AddModelDefaults(map, metric);
            AddViewDefaults(map, metric);
            return map;
        }

        // Each area's specs, in its own file.
        static partial void AddMepDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric);
        static partial void AddHvacDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric);
        static partial void AddModelDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric);
        static partial void AddViewDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric);
    }

    public enum DecimalSymbol { Dot = 0, Comma = 1 }

    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            FormatOptions f = units.GetFormatOptions(specTypeId);
            ForgeTypeId unit = f.GetUnitTypeId();
            // Rounds to the nearest 1/256 inch whatever Accuracy the options hold, whereas Revit
            // rounds to the options' accuracy. The default Units constructor happens to set 1/256
            // inch, so only a changed accuracy shows the difference.
            if (unit == UnitTypeId.FeetFractionalInches) return FeetInches(value);
            double shown = UnitUtils.ConvertFromInternalUnits(value, unit);
            int digits = Math.Max(0, (int)Math.Round(-Math.Log10(f.Accuracy)));
            string text = Math.Round(shown, digits).ToString("F" + digits, CultureInfo.InvariantCulture);
            if (units.DecimalSymbol == DecimalSymbol.Comma) text = text.Replace('.', ',');
            string symbol = UnitUtils.SymbolOf(unit);
            // The symbol always comes from the unit table, and millimeters are always shown
            // without one. The symbol set on the FormatOptions, SuppressTrailingZeros and
            // UseDigitGrouping are all ignored here, while Revit applies each of them.
            return forEditing || symbol.Length == 0 || unit == UnitTypeId.Millimeters ? text : text + " " + symbol;
        }

        // Feet and fractional inches to the nearest 1/256", as Revit shows lengths in imperial projects.
        static string FeetInches(double feet)
        {
            string sign = feet < 0 ? "-" : "";
            long n = (long)Math.Round(Math.Abs(feet) * 12 * 256);
            long ft = n / (12 * 256), rest = n % (12 * 256), inch = rest / 256, frac = rest % 256, den = 256;
            while (frac > 0 && frac % 2 == 0) { frac /= 2; den /= 2; }
            string inches = frac == 0 ? inch.ToString(CultureInfo.InvariantCulture) : $"{inch} {frac}/{den}";
            return $"{sign}{ft}' - {inches}\"";
        }

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(stringToParse)) return false;
            string s = stringToParse.Trim().Replace(',', '.');
            FormatOptions f = units.GetFormatOptions(specTypeId);
            ForgeTypeId unit = f.GetUnitTypeId();
            if (unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.Feet)
            {
                var m = System.Text.RegularExpressions.Regex.Match(s, "^(-?\\d+(?:\\.\\d+)?)\\s*'\\s*(?:-?\\s*(\\d+(?:\\.\\d+)?)(?:\\s+(\\d+)/(\\d+))?\\s*\"?)?$");
                if (m.Success)
                {
                    value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (m.Groups[2].Success) value += double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 12;
                    if (m.Groups[3].Success) value += double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) / double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) / 12;
                    return true;
                }
            }
            foreach (var kv in UnitUtils.Table)
            foreach (string sym in UnitUtils.SymbolsOf(kv.Key))
            {
                if (sym.Length > 0 && s.EndsWith(sym, StringComparison.Ordinal)
                    && double.TryParse(s.Substring(0, s.Length - sym.Length).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    value = UnitUtils.ConvertToInternalUnits(v, kv.Key);
                    return true;
                }
            }
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare)) return false;
            value = UnitUtils.ConvertToInternalUnits(bare, unit);
            return true;
        }
    }
}
