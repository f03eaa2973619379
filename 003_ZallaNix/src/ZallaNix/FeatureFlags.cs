/*
 * Turns each FeatureFlag into a dotted key, reads the shared value stored under that key through
 * DMUtil.RegGetShared, and decides on or off from that value's type. TryParse reverses the key
 * mapping by scanning the enum members. AllOn checks the members one by one, so it reads the store
 * once per flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZallaNix
{
    /// <summary>
    /// Manages feature flags.
    /// </summary>
    public static class FeatureFlags
    {
        /// <summary>
        /// Checks if a flag is enabled in the registry.
        /// Non-zero numeric values (1, -1) are considered "on".
        /// </summary>
        public static bool IsOn(FeatureFlag flag)
        {
            return IsOnValue(DMUtil.RegGetShared(RegistryName(flag)));
        }

        /// <summary>
        /// An int or long is on when it is non-zero. A string is trimmed, then counts as on when it
        /// parses as a non-zero integer in invariant culture or equals "true" in any case, so " 0 "
        /// and "yes" are off. Every other type, and null, is off.
        /// </summary>
        private static bool IsOnValue(object value)
        {
            switch (value)
            {
                case int intValue:
                    return intValue != 0;

                case long longValue:
                    return longValue != 0;

                case string stringValue:
                    string trimmedValue = stringValue.Trim();
                    if (long.TryParse(trimmedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numericValue))
                        return numericValue != 0;
                    return trimmedValue.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Maps an enum value to its key: {Group}.{Name}
        /// </summary>
        public static string RegistryName(FeatureFlag flag)
        {
            if (!Enum.IsDefined(typeof(FeatureFlag), flag))
                throw new ArgumentOutOfRangeException(nameof(flag), flag, "Not a defined FeatureFlag.");

            // Only the first underscore becomes a dot: EBIM_LoadCalcEngine gives
            // "EBIM.LoadCalcEngine", and a name like A_B_C would give "A.B_C".
            string raw = flag.ToString();
            int idx = raw.IndexOf('_');
            return idx < 0 ? raw : raw.Substring(0, idx) + "." + raw.Substring(idx + 1);
        }

        public static bool TryParse(string name, out FeatureFlag flag)
        {
            foreach (FeatureFlag candidate in Enum.GetValues(typeof(FeatureFlag)))
            {
                // The match ignores case, so "ebim.loadcalcengine" finds EBIM_LoadCalcEngine; the
                // first matching member in Enum.GetValues order wins.
                if (String.Equals(RegistryName(candidate), name, StringComparison.OrdinalIgnoreCase))
                {
                    flag = candidate;
                    return true;
                }
            }
            flag = FeatureFlag.EBIM_LoadCalcEngine;
            return false;
        }

        public static IReadOnlyList<FeatureFlag> AllOn()
        {
            List<FeatureFlag> result = new List<FeatureFlag>();
            foreach (FeatureFlag flag in Enum.GetValues(typeof(FeatureFlag)))
                if (IsOn(flag)) result.Add(flag);
            return result;
        }
    }
}
