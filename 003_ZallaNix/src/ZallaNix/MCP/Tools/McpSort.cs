/*
 * Orders names naturally: a run of digits compares by its numeric value, and every other character
 * compares one at a time, case-insensitively, under the invariant culture. Each helper without a
 * comparer argument makes a NameComparer, sorts with it, and builds the list before the using
 * block disposes the comparer. The overload that takes a comparer uses the caller's comparer as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The order the tools list things in: by name, numbers inside names compared as numbers
    /// ("Level 2" before "Level 10"), case-insensitively, invariant of the machine's culture.
    /// </summary>
    internal static partial class McpSort
    {
        /// <summary>A name comparer; dispose it when the sort is done.</summary>
        public static NameComparer New() => new NameComparer();

        public static IEnumerable<string> Names(IEnumerable<string> names)
        {
            // OrderBy is lazy, so ToList inside the using makes the sort run while the comparer is
            // still alive.
            using (var c = New()) return names.OrderBy(n => n ?? "", c).ToList();
        }

        public static List<T> ByName<T>(IEnumerable<T> items, Func<T, string> name)
        {
            using (var c = New()) return items.OrderBy(i => name(i) ?? "", c).ToList();
        }

        public static List<T> ByName<T>(IEnumerable<T> items, Func<T, string> name, IComparer<string> comparer) =>
            items.OrderBy(i => name(i) ?? "", comparer).ToList();

        internal sealed class NameComparer : IComparer<string>, IDisposable
        {
            public int Compare(string a, string b)
            {
                // Null compares as the empty string, so nulls sort first.
                a ??= ""; b ??= "";
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int si = i, sj = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        // Leading zeros are dropped, so "007" and "7" compare equal here and the
                        // loop moves past both runs.
                        string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                        // After the zeros are dropped, a longer run is the bigger number. In
                        // "Level 2" against "Level 10", the runs "2" and "10" return -1 by length
                        // alone.
                        int byLength = na.Length.CompareTo(nb.Length);
                        if (byLength != 0) return byLength;
                        int byDigits = string.CompareOrdinal(na, nb);
                        if (byDigits != 0) return byDigits;
                        continue;
                    }
                    // Each single character is compared as a string, so 'b' and 'B' tie and the
                    // loop goes on.
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
                // When one name runs out first, the one with fewer characters left sorts first, so
                // "Level" comes before "Level 2". A full tie falls back to ordinal order, so "007"
                // comes before "7" and "A" before "a", and no two distinct names compare equal.
                int rest = (a.Length - i).CompareTo(b.Length - j);
                return rest != 0 ? rest : string.CompareOrdinal(a, b);
            }

            public void Dispose() { }
        }
    }
}
