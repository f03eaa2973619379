using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The units the tools report and read in. Lengths are given in the document's length unit, feet or
    /// meters (a metric project reports meters); other quantities in the unit the document displays them
    /// in. A tool call fixes its units when it first runs on Revit's main thread, so every step of the call
    /// reports alike.
    /// </summary>
    internal static partial class McpUnits
    {
        /// <summary>One reporting unit: value shown = internal value * Scale + Offset.</summary>
        internal sealed class ReportUnit
        {
            public string Symbol;
            public double Scale = 1;
            public double Offset;
            public bool Metric;
            public int Digits = 6;

            /// <summary>
            /// The reported value is rounded to Digits places, but ToInternal does not round. In
            /// metric, 10 ft reports as 3.048, and 3.048 reads back as 10.
            /// </summary>
            public double ToReport(double internalValue) => Math.Round(internalValue * Scale + Offset, Digits);
            public double ToInternal(double reported) => (reported - Offset) / Scale;
        }

        /// <summary>The units of one document: the length unit, and a unit per spec (by bare spec id).</summary>
        internal sealed class Profile
        {
            public ReportUnit Length;
            /// <summary>
            /// Keys are Bare ids, so a spec id is found whatever follows its last dash.
            /// </summary>
            public Dictionary<string, ReportUnit> BySpec = new Dictionary<string, ReportUnit>(StringComparer.Ordinal);
        }

        /// <summary>A tool call's units, fixed at its first run on the main thread; carried to each step.</summary>
        internal sealed class CallState
        {
            internal Profile Profile;
            /// <summary>
            /// Set by Len and read by AttachReport, so "units" is stamped only on results that
            /// reported a length.
            /// </summary>
            internal bool ReportedLength;
        }

        /// <summary>
        /// The flow copy carries a call's state to the main thread. _running is per thread and wins
        /// in Current while main-thread work runs.
        /// </summary>
        static readonly AsyncLocal<CallState> _flowCall = new AsyncLocal<CallState>();
        [ThreadStatic] static CallState _running;
        /// <summary>
        /// Volatile because it is written on the main thread and read from other threads.
        /// </summary>
        static volatile Profile _lastDocument;

        /// <summary>
        /// A null document gives imperial Units, so this profile reports lengths in feet.
        /// </summary>
        static readonly Profile Imperial = ProfileFor(null);

        /// <summary>The units of the call running now: on Revit's main thread the call's, before it the ones the call
        /// fixed; imperial feet outside any call.</summary>
        public static Profile Current => _running?.Profile ?? _flowCall.Value?.Profile ?? Imperial;

        /// <summary>The units of the document Revit last ran a call on; null before the first.</summary>
        internal static Profile LastDocument => _lastDocument;

        /// <summary>The units arguments are read in: the same as the call reports in.</summary>
        public static Profile ForInput() => Current;

        /// <summary>The length symbol of the current call: "ft" or "m".</summary>
        public static string LengthSymbol => Current.Length.Symbol;

        /// <summary>The calling flow's call state, for work sent to the main thread.</summary>
        public static CallState CaptureCall() => _flowCall.Value ??= new CallState();

        /// <summary>Runs main-thread work in the call's units; dispose to leave them.</summary>
        public static IDisposable Begin(UIApplication uiapp, CallState call)
        {
            // A null call gets fresh state, whose units last only for this scope.
            call ??= new CallState();
            Profile docProfile = ProfileFor(uiapp?.ActiveUIDocument?.Document);
            // Updated on every Begin, even when the call keeps earlier units.
            _lastDocument = docProfile;
            // Only the first run sets the profile. Later steps keep those units even if the active
            // document changed.
            call.Profile ??= docProfile;
            // The outer state is restored on dispose, so nested scopes work. They must be disposed
            // in reverse order.
            CallState outer = _running;
            _running = call;
            return new Scope(() => _running = outer);
        }

        /// <summary>Units for work outside a tool call (a ribbon command), from its document.</summary>
        public static IDisposable ForCommand(Document doc)
        {
            CallState outer = _running;
            // A command always builds a fresh profile from its document and never reuses a call's.
            _running = new CallState { Profile = ProfileFor(doc) };
            return new Scope(() => _running = outer);
        }

        /// <summary>Stamps the length unit on a result that reported lengths.</summary>
        public static void AttachReport(object result)
        {
            // An existing "units" field is never overwritten.
            if (result is JObject o && _running?.ReportedLength == true && o["units"] == null)
                o["units"] = new JObject { ["length"] = Current.Length.Symbol };
        }

        /// <summary>A length in the call's unit.</summary>
        internal static double Len(double ft)
        {
            // Outside a scope nothing is marked, so AttachReport adds nothing.
            if (_running != null) _running.ReportedLength = true;
            return Current.Length.ToReport(ft);
        }

        /// <summary>Sets the length named <paramref name="stem"/> on <paramref name="o"/>: stem + "Feet" or stem + "Meters".</summary>
        public static void SetNamedLength(JObject o, string stem, double ft)
        {
            // The field name follows the unit: 10 ft gives "…Feet" = 10 or "…Meters" = 3.048.
            o[stem + (Current.Length.Metric ? "Meters" : "Feet")] = Len(ft);
        }

        /// <summary>A number as invariant text, for messages.</summary>
        public static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>A length as text in the call's unit: "12.5 ft", "3.81 m".</summary>
        public static string LenText(double ft) => Inv(Len(ft)) + " " + LengthSymbol;

        /// <summary>The reporting unit of a spec in a document, or null when it has none.</summary>
        public static ReportUnit For(Document doc, ForgeTypeId spec)
        {
            // A given document has its profile rebuilt on every call. A null document uses the
            // current call's profile.
            Profile p = doc == null ? Current : ProfileFor(doc);
            return spec != null && p.BySpec.TryGetValue(Bare(spec), out ReportUnit u) ? u : null;
        }

        /// <summary>A quantity as {value, unit[, display]} in the document's reporting unit of the spec;
        /// null when the spec has none.</summary>
        public static JObject Quantity(Document doc, ForgeTypeId spec, double internalValue, string display = null)
        {
            ReportUnit u = For(doc, spec);
            if (u == null) return null;
            // Len(0) is called only to flag that a length was reported; its value is discarded.
            // Specs shown in ft or m are flagged too.
            if (u == Current.Length || u.Symbol == "ft" || u.Symbol == "m") Len(0);
            var o = new JObject { ["value"] = u.ToReport(internalValue), ["unit"] = u.Symbol };
            if (display != null) o["display"] = display;
            return o;
        }

        /// <summary>
        /// Reads a quantity of a spec to Revit's internal units: a bare number is in the reporting unit
        /// (what the tools return), text may carry its own unit ("70 °F", "150 mm", "10' - 6\"").
        /// </summary>
        public static double ParseQuantity(Document doc, ForgeTypeId spec, string text, string what, out bool hadUnit)
        {
            hadUnit = false;
            string s = (text ?? "").Trim();
            // A bare number is in the reporting unit. When the spec has none, it is taken as an
            // internal value unchanged.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare))
            {
                ReportUnit u = For(doc, spec);
                return u != null ? u.ToInternal(bare) : bare;
            }
            // Needs a non-null document here. Empty text skips the parse and goes to the error.
            if (s.Length > 0 && UnitFormatUtils.TryParse(doc.GetUnits(), spec, s, out double parsed))
            {
                hadUnit = true;
                return parsed;
            }
            ReportUnit unit = For(doc, spec);
            throw new McpException(McpErrorCodes.InvalidParams, $"{what}: '{text}' is not a quantity; give a number in {unit?.Symbol ?? "the project's unit"} or text with its unit.",
                new JObject { ["kind"] = "BadQuantity" });
        }

        // The profile of a document: its length unit and the display unit of each spec it formats.
        internal static Profile ProfileFor(Document doc)
        {
            Units units = doc?.GetUnits() ?? new Units(UnitSystem.Imperial);
            ForgeTypeId lengthUnit = units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            // Any of these four display units makes lengths report in meters, including a project
            // that displays millimetres.
            bool metric = lengthUnit == UnitTypeId.Millimeters || lengthUnit == UnitTypeId.Centimeters
                || lengthUnit == UnitTypeId.Meters || lengthUnit == UnitTypeId.MetersCentimeters;
            var p = new Profile
            {
                Length = metric
                    ? new ReportUnit { Symbol = "m", Scale = 0.3048, Metric = true }
                    : new ReportUnit { Symbol = "ft", Scale = 1, Metric = false },
            };
            foreach (ForgeTypeId spec in Units.GetModifiableSpecs())
            {
                ForgeTypeId unit = units.GetFormatOptions(spec).GetUnitTypeId();
                // Specs whose format has no unit are left out, so For returns null for them.
                if (unit == null || !UnitUtils.IsUnit(unit)) continue;
                // For a unit f(x) = a·x + b, f(1) − f(0) gives the scale a and f(0) gives the
                // offset b. This keeps units with an offset exact.
                double scale = UnitUtils.ConvertFromInternalUnits(1, unit) - UnitUtils.ConvertFromInternalUnits(0, unit);
                p.BySpec[Bare(spec)] = new ReportUnit
                {
                    Symbol = SymbolOf(unit),
                    Scale = scale,
                    Offset = UnitUtils.ConvertFromInternalUnits(0, unit),
                    Metric = metric,
                };
            }
            // This must run after the loop: it replaces the displayed length unit with the
            // profile's ft or m.
            p.BySpec[Bare(SpecTypeId.Length)] = p.Length;
            return p;
        }

        // The plain symbol a tool shows for a unit.
        static string SymbolOf(ForgeTypeId unit)
        {
            // Feet-and-inches formats report as decimal feet, and inch formats as decimal inches.
            if (unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.Feet) return "ft";
            if (unit == UnitTypeId.FractionalInches || unit == UnitTypeId.Inches) return "in";
            return UnitUtils.GetTypeCatalogStringForUnit(unit);
        }

        internal static string Bare(ForgeTypeId id)
        {
            // Text after the last dash is dropped. An id with no dash stays whole, and null gives
            // "".
            string s = id?.TypeId ?? "";
            int dash = s.LastIndexOf('-');
            return dash < 0 ? s : s.Substring(0, dash);
        }

        sealed class Scope : IDisposable
        {
            Action _end;
            public Scope(Action end) { _end = end; }
            /// <summary>
            /// A second dispose does nothing, so the outer state is restored only once.
            /// </summary>
            public void Dispose() { _end?.Invoke(); _end = null; }
        }
    }
}
