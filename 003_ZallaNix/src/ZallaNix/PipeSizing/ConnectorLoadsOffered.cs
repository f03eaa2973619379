using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// A category name offered for a connector system.
    /// </summary>
    public class OfferedName
    {
        public string Name;
        public bool NoCategory;
    }

    /// <summary>
    /// The category names offered for a system.
    /// </summary>
    public static class ConnectorLoadsOffered
    {
        /// <summary>
        /// The project's names for the system, or its implicit categories
        /// when the project has none, followed by the names the family's
        /// data holds for that system. Vent gets none.
        /// </summary>
        public static List<OfferedName> For(string system, IDictionary<string, List<string>> projectNames, ConnectorLoadsData data)
        {
            var offered = new List<OfferedName>();
            if (system == "Vent")
            {
                return offered;
            }

            List<string> names = null;
            if (projectNames != null && system != null)
            {
                projectNames.TryGetValue(system, out names);
            }
            // An empty project list counts as none and falls back to the implicit categories.
            var projectOrImplicitNames = (names == null || names.Count == 0)
                ? PipeSizingClassification.ImplicitCategories(system)
                    .Select(c => c.Name).ToList()
                : names;
            foreach (var name in projectOrImplicitNames)
            {
                Add(offered, name, false);
            }

            foreach (var name in data?.NamesOn(system) ?? new List<string>())
            {
                // Add keeps the first entry, so a family name the project already offers keeps
                // NoCategory false. Other family names are NoCategory only when a project list
                // exists.
                Add(offered, name, projectNames != null);
            }
            return offered;
        }

        /// <summary>
        /// The names offered for a fixture's totals: those common to hot and
        /// cold water where the fixture has both, then the names its types hold.
        /// </summary>
        public static List<OfferedName> Totals(IEnumerable<ConnectorRecord> connectors,
                                               IDictionary<string, List<string>> projectNames,
                                               ConnectorLoadsData data)
        {
            var totals = new List<OfferedName>();
            var items = connectors.ToList();
            bool hasCold = items.Any(c => c.System == "DomesticColdWater");
            bool hasHot = items.Any(c => c.System == "DomesticHotWater");
            if (hasCold && hasHot)
            {
                var hot = For("DomesticHotWater", projectNames, data);
                // Only names that both hot and cold water offer are kept, with cold water's flag.
                foreach (var name in For("DomesticColdWater", projectNames, data))
                    if (hot.Any(h => ConnectorLoadNames.SameName(h.Name, name.Name)))
                        Add(totals, name.Name, name.NoCategory);
            }
            foreach (var type in data?.LiveTypes ?? Enumerable.Empty<TypeRecord>())
            {
                // A type's name is NoCategory when a project list exists and cold water offers no
                // such name. Passing null data keeps the family's own names out of that test.
                foreach (var name in type.Names(null))
                    Add(totals, name, projectNames != null
                        && !For("DomesticColdWater", projectNames, null)
                            .Any(n => ConnectorLoadNames.SameName(n.Name, name)));
            }
            return totals;
        }

        private static void Add(List<OfferedName> offered, string name, bool noCategory)
        {
            // Blank names are dropped and trimmed, case-blind duplicates ignored, so the first
            // occurrence and its flag win.
            name = ConnectorLoadNames.Clean(name);
            if (name != null && !offered.Any(o => ConnectorLoadNames.SameName(o.Name, name)))
                offered.Add(new OfferedName { Name = name, NoCategory = noCategory });
        }
    }
}
