using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class McpSort
    {
        /// <summary>By name, then by a second name where the first ties (spaces by number, then name).</summary>
        public static List<T> ByName<T>(IEnumerable<T> items, Func<T, string> name, Func<T, string> thenBy)
        {
            using (var c = New()) return items.OrderBy(i => name(i) ?? "", c).ThenBy(i => thenBy(i) ?? "", c).ToList();
        }
    }
}
