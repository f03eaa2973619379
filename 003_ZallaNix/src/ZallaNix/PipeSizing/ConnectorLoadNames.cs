/*
 * Compares connector, type and category names after trimming, with case ignored except for type
 * names, and builds uppercase connector keys.
 */
using System;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// How connector, type and category names are compared.
    /// </summary>
    public static class ConnectorLoadNames
    {
        /// <summary>
        /// Two null descriptions count as the same connector, but a null and a blank one do not.
        /// </summary>
        public static bool SameConnector(string a, string b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Case counts here, so "Small" and "small" are two types.
        /// </summary>
        public static bool SameType(string a, string b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);

        public static bool SameName(string a, string b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null or whitespace-only names become null so that callers can skip them.
        /// </summary>
        public static string Clean(string name)
            => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

        /// <summary>
        /// Null gives an empty key, and " Hot water " gives "HOT WATER".
        /// </summary>
        public static string ConnectorKey(string description)
            => (description ?? "").Trim().ToUpperInvariant();
    }
}
