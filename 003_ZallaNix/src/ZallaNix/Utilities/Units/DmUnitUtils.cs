/*
 * Shared unit helpers: fixed unit labels and abbreviations, amp scaling between stored and shown
 * values, the display units of a Revit project mapped onto DMUnitType, metric/imperial
 * classification, removal of unit abbreviations from text, and length conversion. A project lookup
 * goes from the document's units to the format options, the unit ForgeTypeId, the type-catalog
 * string and then DMUnitType. ConvertUnit and the two cross-system helpers pass every length
 * through feet on the imperial side and meters on the metric side. IsMetric, IsImperial and
 * IsFeetBased choose the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using ZallaNix.Models.Shared;

namespace ZallaNix.Utilities.Units
{
    public static class DmUnitUtils
    {
        #region Units String

        /// <summary>
        /// GetAbbreviation returns this label for any unit type without an entry, and CUSTOM is
        /// stored with it.
        /// </summary>
        private static readonly string _sUnknown = "N/A";

        public static string VoltsUnit { get { return "volts"; } }
        public static string VoltAmpsUnit { get { return "volt amps"; } }
        public static string AmpsUnit { get { return "amps"; } }
        public static string ShakuUnit { get { return "尺"; } }
        public static string[] lstFootUnits = new string[] { "ft", "'" };
        public static string sFootUnit = "ft";
        public static string[] lstInchUnits = new string[] { "in", "\"" };
        public static string sInchUnit = "in";
        public static string sMeterUnit = "m";
        public static string sDecimeterUnit = "dm";
        public static string sCentimeterUnit = "cm";
        public static string sMillimeterUnit = "mm";

        /// <summary>
        /// Static field initializers run in text order, so this array copies the values that
        /// sFootUnit and sInchUnit hold when the type is initialized; reassigning those public
        /// fields later leaves it unchanged. The "'" and "\"" forms from lstFootUnits and
        /// lstInchUnits are not included, so RemoveAbbreviation leaves them in place.
        /// </summary>
        public static string[] lstImperialUnits = new string[] { sFootUnit, sInchUnit };
        /// <summary>
        /// Order matters for both Remove methods: "mm", "cm" and "dm" are removed before the bare
        /// "m", so "12cm" becomes "12"; removing "m" first would leave "12c".
        /// </summary>
        public static string[] lstMetricUnits = new string[] { sMillimeterUnit, sCentimeterUnit, sDecimeterUnit, sMeterUnit };

        // Display abbreviations (DM units) — no Revit dependency.
        // AMPERES and VOLTAMPS have fixed abbreviations (not per-project formatting).
        public static readonly Dictionary<DMUnitType, string> DisplayAbbreviations = new Dictionary<DMUnitType, string>()
        {
            { DMUnitType.INCHES,                    "in" },
            { DMUnitType.FEET,                      "ft" },
            { DMUnitType.METERS,                    "m" },
            { DMUnitType.DECIMETERS,                "dm" },
            { DMUnitType.CENTIMETERS,               "cm" },
            { DMUnitType.MILLIMETERS,               "mm" },
            { DMUnitType.FEET_AND_FRACTIONAL_INCHES, "ft in" },
            { DMUnitType.FRACTIONAL_INCHES,          "in" },
            { DMUnitType.METERS_AND_CENTIMETERS,     "m cm" },
            { DMUnitType.US_SURVEY_FEET,             "sft" },
            { DMUnitType.SHAKU,                      ShakuUnit },
            { DMUnitType.AMPERES,                   "A" },
            { DMUnitType.MILLIAMPERES,              "mA" },
            { DMUnitType.KILOAMPERES,               "kA" },
            { DMUnitType.CUSTOM,                    _sUnknown }
        };

        #endregion

        #region Amps/Volt Amps Load Range

        /// <summary>
        /// Values are stored in amperes and scaled for display, e.g. a saved 0.25 shows as 250 for
        /// MILLIAMPERES and 0.00025 for KILOAMPERES. Any other unit type, even one that is not a
        /// current unit, passes the value through.
        /// </summary>
        public static double GetAmpsDisplayFromSaveValue(DMUnitType unitLoadType, double value)
        {
            switch (unitLoadType)
            {
                case DMUnitType.MILLIAMPERES:
                    return value * 1000;

                case DMUnitType.KILOAMPERES:
                    return value / 1000;

                default:  // DMUnitType::AMPERES
                    return value;
            }
        }

        /// <summary>
        /// This is the inverse of GetAmpsDisplayFromSaveValue: a displayed 250 mA is saved as 0.25,
        /// and a displayed 3 kA as 3000.
        /// </summary>
        public static double GetAmpsSaveValueFromDisplay(DMUnitType unitLoadType, double value)
        {
            switch (unitLoadType)
            {
                case DMUnitType.MILLIAMPERES:
                    return value / 1000;

                case DMUnitType.KILOAMPERES:
                    return value * 1000;

                default: // DMUnitType::AMPERES
                    return value;
            }
        }
        #endregion

        #region Display type

        /// <summary>
        /// Return the abbreviation string for the given DM unit type
        /// </summary>
        public static string GetAbbreviation(DMUnitType unitType)
        {
            // Types with no entry in DisplayAbbreviations, such as the square area units, give
            // "N/A".
            return DisplayAbbreviations.TryGetValue(unitType, out string sValue)
                ? sValue
                : DmUnitUtils._sUnknown;
        }

        #endregion

        #region Project units (Revit project: length, area, etc.)

        /// <summary>
        /// Return true if the project display length unit is metric
        /// </summary>
        public static bool AreLengthProjectUnitsMetric(Document doc)
        {
            DMUnitType dMUnitType = GetRevitDisplayTypeForLength(doc);

            return DmUnitUtils.IsMetric(dMUnitType);
        }

        /// <summary>
        /// Return true if the project display area unit is metric
        /// </summary>
        public static bool AreAreaProjectUnitsMetric(Document doc)
        {
            DMUnitType dMUnitType = GetRevitDisplayTypeForArea(doc);

            // Area units other than the three square metric ones, and CUSTOM from an unmapped
            // Revit unit, count as not metric, so this returns false for them.
            return DmUnitUtils.IsMetric(dMUnitType);
        }

        /// <summary>
        /// Return the display unit type for the given Revit unit type ID
        /// and document
        /// </summary>
        public static DMUnitType GetRevitDisplayType(Document doc, ForgeTypeId unitTypeId)
        {
            FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(unitTypeId);

            // The result comes from the project's format options for the given spec, so it follows
            // the document's unit settings; ForgeTypeIdToDmUnitType then maps the unit id.
            return DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
        }

        public static DMUnitType GetRevitDisplayTypeForCurrent(Document doc)
        {
            return GetRevitDisplayType(doc, SpecTypeId.Current);
        }

        public static DMUnitType GetRevitDisplayTypeForLength(Document doc)
        {
            // This repeats GetRevitDisplayType's lookup with the length spec;
            // AreLengthProjectUnitsMetric depends on it.
            FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);

            return DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
        }

        public static DMUnitType GetRevitDisplayTypeForArea(Document doc)
        {
            FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Area);

            return DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
        }

        /// <summary>
        /// Return the equivalent DM unit type for the given Revit unit type ID
        /// </summary>
        public static DMUnitType ForgeTypeIdToDmUnitType(ForgeTypeId unitTypeId)
        {
            string typeCatalogUnit = UnitUtils.GetTypeCatalogStringForUnit(unitTypeId);

            // Enum.TryParse is case-sensitive here, so a catalog string maps only when it exactly
            // names a DMUnitType member; anything else becomes CUSTOM.
            if (Enum.TryParse(typeCatalogUnit, out DMUnitType dmUnitType))
            {
                return dmUnitType;
            }
            else
            {
                return DMUnitType.CUSTOM;
            }
        }

        /// <summary>
        /// Return the unit type description for the given Revit spec type ID
        /// and document
        /// </summary>
        public static string GetUnitTypeDescription(Document doc, ForgeTypeId typeId)
        {
            FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(typeId);

            // Return type description from the format options
            return DmUnitUtils.GetAbbreviation(DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId()));
        }

        #endregion

        #region Determine if DM unit type is metric or imperial

        /// <summary>
        /// Returns true if the given DM unit type is a metric type
        /// </summary>
        public static bool IsMetric(DMUnitType dMUnitType)
        {
            // The linear metric units count here, plus three square metric area units. SHAKU,
            // CUSTOM, the current units and any type not listed return false.
            switch (dMUnitType)
            {
                case DMUnitType.METERS:
                case DMUnitType.CENTIMETERS:
                case DMUnitType.DECIMETERS:
                case DMUnitType.MILLIMETERS:
                case DMUnitType.METERS_AND_CENTIMETERS:
                case DMUnitType.SQUARE_METERS:
                case DMUnitType.SQUARE_CENTIMETERS:
                case DMUnitType.SQUARE_MILLIMETERS:
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the given DM unit type is an imperial type
        /// </summary>
        public static bool IsImperial(DMUnitType dMUnitType)
        {
            // Only linear types count; no area type is imperial. A type can be neither imperial
            // nor metric (SHAKU, CUSTOM, the current units), and ConvertUnit then returns its
            // input unchanged.
            if (IsFeetBased(dMUnitType)
                || dMUnitType == DMUnitType.INCHES
                || dMUnitType == DMUnitType.FRACTIONAL_INCHES)
                return true;

            return false;
        }

        private static bool IsFeetBased(DMUnitType dMUnitType)
        {
            // All three are treated as plain feet, so US_SURVEY_FEET goes through the same factors
            // as FEET.
            return dMUnitType == DMUnitType.FEET
                || dMUnitType == DMUnitType.FEET_AND_FRACTIONAL_INCHES
                || dMUnitType == DMUnitType.US_SURVEY_FEET;
        }

        #endregion

        #region Removing abbreviations

        /// <summary>
        /// Remove any metric abbreviations from a string
        /// </summary>
        public static string RemoveMetricAbbreviation(string sValue)
        {
            // Replace removes every match anywhere in the text, not only a suffix, so the "m" step
            // also strips letters inside words. A null input makes the first Replace call throw.
            foreach (string sAbb in lstMetricUnits)
            {
                sValue = sValue.Replace(sAbb, string.Empty);
            }

            return sValue;
        }

        /// <summary>
        /// Remove any imperial and metric abbreviations from a string
        /// </summary>
        public static string RemoveAbbreviation(string sValue)
        {
            if (!string.IsNullOrEmpty(sValue))
            {
                // Metric abbreviations are removed first, then "ft" and "in", wherever they
                // appear: "main" loses "m" to give "ain", then "in" to give "a". Null or empty
                // input comes back as given.
                foreach (var sAbb in lstMetricUnits.Concat(lstImperialUnits) )
                {
                    sValue = sValue.Replace(sAbb, string.Empty);
                }
            }

            return sValue;
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Gives the factor that turns a value in the given linear metric unit into meters, e.g.
        /// 250 cm times 0.01 gives 2.5 m. METERS_AND_CENTIMETERS and every non-metric type get 1.0.
        /// </summary>
        private static double GetMetricMultiplier(DMUnitType dMUnitType)
        {
            switch (dMUnitType)
            {
                case DMUnitType.METERS:
                    return 1.0; //no change to meter
                case DMUnitType.DECIMETERS:
                    return 0.1; // dm → m
                case DMUnitType.CENTIMETERS:
                    return 0.01; // cm → m
                case DMUnitType.MILLIMETERS:
                    return 0.001; // mm → m
                default:
                    return 1.0; // fallback (safe)
            }
        }

        public static double InchesToFeet(double inches)
        {
            // This branch gives the same result as dividing by 12, except that negative zero comes
            // back as positive zero.
            if(inches == 0)
            {
                return 0;
            }
            return inches / 12;    
        }

        public static double FeetToInches(double feet)
        {
            return feet * 12;
        }

        /// <summary>
        /// convert given feet value to meters
        /// </summary>
        public static double FeetToMeters(double feet)
        {
            // 0.3048 is the exact international foot, so this conversion is exact apart from
            // floating-point rounding.
            return feet * 0.3048;
        }

        /// <summary>
        /// convert given meters value to decimeters
        /// </summary>
        public static double MetersToDecimeters(double meters)
        {
            return meters * 10;
        }

        /// <summary>
        /// convert given meters value to centimeters
        /// </summary>
        public static double MetersToCentimeters(double meters)
        {
            return meters * 100;
        }

        /// <summary>
        /// convert given meters value to millimeters
        /// </summary>
        public static double MetersToMillimeters(double meters)
        {
            return meters * 1000;
        }

        /// <summary>
        /// convert given meters value to feet
        /// </summary>
        public static double MetersToFeet(double meters)
        {
            // 3.28084 is a rounded reciprocal of 0.3048, so a round trip drifts slightly: 1 m
            // becomes 3.28084 ft, which FeetToMeters turns back into about 1.00000003 m.
            return meters * 3.28084;
        }
        
        /// <summary>
        /// convert given centimeters value to meters
        /// </summary>
        public static double CentimetersToMeters(double cm)
        {
            return cm * 0.01;
        }

        /// <summary>
        /// convert given decimeters value to meters
        /// </summary>
        public static double DecimetersToMeters(double dm)
        {
            return dm * 0.1;
        }

        /// <summary>
        ///  convert given millimeters value to meters
        /// </summary>
        /// <param name="mm"></param>
        /// <returns></returns>
        public static double MillimetersToMeters(double mm)
        {
            return mm * 0.001;
        }

        public static double ConvertUnit(double value, DMUnitType fromType, DMUnitType toType)
        {
            var valueFeet = value;
            // When both types are the same, the input comes back untouched, including types that
            // neither classification covers.
            if (fromType == toType) return value;

            if (IsImperial(fromType))
            {
                // Convert to feet first
                var valueToConvert = valueFeet;
                // Imperial input is first brought to feet: inch types are divided by 12 and
                // feet-based types pass through, so 18 in becomes 1.5 ft.
                if (!IsFeetBased(fromType))
                {
                    valueToConvert = InchesToFeet(valueFeet);
                }
                
                if (IsImperial(toType))
                {
                    if (IsFeetBased(toType))
                    {
                        return valueToConvert;
                    }
                    else
                    {
                        return FeetToInches(valueToConvert);
                    }
                }

                // Feet go to meters and then scale to the target: 6 in is 0.5 ft, then 0.1524 m,
                // then 152.4 for MILLIMETERS. A METERS_AND_CENTIMETERS or square metric target
                // gets the plain meter value.
                if (IsMetric(toType))
                {
                    // Convert to metric
                    var valueMeters = FeetToMeters(valueToConvert);
                    switch (toType)
                    {
                        case DMUnitType.METERS:
                        case DMUnitType.METERS_AND_CENTIMETERS:
                            return valueMeters;
                        case DMUnitType.CENTIMETERS:
                            return MetersToCentimeters(valueMeters);
                        case DMUnitType.DECIMETERS:
                            return MetersToDecimeters(valueMeters);
                        case DMUnitType.MILLIMETERS:
                            return MetersToMillimeters(valueMeters);
                        default:
                            return valueMeters;
                    }
                }
            }
            else if (IsMetric(fromType))
            {
                double meterValue;
                // Metric input is brought to meters. METERS, METERS_AND_CENTIMETERS and the square
                // metric types fall to the default and are taken as already in meters.
                switch (fromType)
                {
                    case DMUnitType.CENTIMETERS:
                        meterValue = CentimetersToMeters(value);
                        break;
                    case DMUnitType.DECIMETERS:
                        meterValue = DecimetersToMeters(value);
                        break;
                    case DMUnitType.MILLIMETERS:
                        meterValue = MillimetersToMeters(value);
                        break;
                    default:
                        meterValue = value;
                        break;
                }

                // Meters are scaled to the metric target, and a METERS_AND_CENTIMETERS or square
                // target receives the meter value, so 250 cm to METERS gives 2.5.
                if (IsMetric(toType))
                {
                    // Convert to metric
                    switch (toType)
                    {
                        case DMUnitType.CENTIMETERS:
                            return MetersToCentimeters(meterValue);
                        case DMUnitType.DECIMETERS:
                            return MetersToDecimeters(meterValue);
                        case DMUnitType.MILLIMETERS:
                            return MetersToMillimeters(meterValue);
                        default:
                            return meterValue;
                    }


                }

                // Meters go to feet with 3.28084, then to inches when the target is not
                // feet-based: 250 cm is 2.5 m, then 8.2021 ft, then about 98.43 in.
                if (IsImperial(toType))
                {
                    // Convert to imperial
                    var valueFeetValue = MetersToFeet(meterValue);
                    if (IsFeetBased(toType))
                    {
                        return valueFeetValue;
                    }
                    else
                    {
                        return FeetToInches(valueFeetValue);
                    }
                }
            }

            // If no matching conversion, just return original
            return value;
        }

        /// <summary>
        /// Convert a value from a metric DMUnit type to imperial feet
        /// </summary>
        public static double MetricToFeet(double value, DMUnitType metricType)
        {
            // Convert to meters first, then to feet if needed
            if (IsMetric(metricType))
            {
                // Only the four linear metric units are converted, e.g. 30 cm becomes 0.3 m and
                // then 0.984252 ft. METERS_AND_CENTIMETERS and the square types pass the metric
                // check but match no case, so they come back unchanged.
                switch (metricType)
                {
                    case DMUnitType.METERS:
                        return MetersToFeet(value);
                    case DMUnitType.CENTIMETERS:
                        return MetersToFeet(CentimetersToMeters(value));
                    case DMUnitType.DECIMETERS:
                        return MetersToFeet(DecimetersToMeters(value));
                    case DMUnitType.MILLIMETERS:
                        return MetersToFeet(MillimetersToMeters(value));
                }
            }

            // A non-metric type returns the value as given, without conversion.
            return value;
        }

        /// <summary>
        /// Convert a value from an imperial unit to metric meters
        /// </summary>
        public static double ImperialToMeters(double value, DMUnitType imperialType)
        {
            if (IsImperial(imperialType))
            {
                // 24 in becomes 2 ft and then 0.6096 m; feet-based types use 0.3048 directly.
                switch (imperialType)
                {
                    case DMUnitType.FEET:
                    case DMUnitType.FEET_AND_FRACTIONAL_INCHES:
                    case DMUnitType.US_SURVEY_FEET:
                        return FeetToMeters(value);  // 1 ft = 0.3048 m
                    case DMUnitType.INCHES:
                    case DMUnitType.FRACTIONAL_INCHES:
                        return FeetToMeters(InchesToFeet(value));
                }
            }
            // A type that is not imperial returns the input unchanged.
            return value;
        }


        #endregion

    }
}
