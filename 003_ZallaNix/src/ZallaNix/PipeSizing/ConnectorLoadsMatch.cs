using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Finds which fixture type, and which connector record, a placed
    /// fixture's type and connectors are, against a family's data. Pure.
    /// </summary>
    public static class ConnectorLoadsMatch
    {
        /// <summary>
        /// The type of that name; where it is gone, the one live type the
        /// family's current names lack, if exactly one name is unmatched.
        /// </summary>
        public static TypeRecord MatchType(ConnectorLoadsData data, IEnumerable<string> typeNames, string typeName)
        {
            var live = data.Type(typeName);
            if (live != null) return live;

            // The fixture's own type name joins the list, so a renamed type counts as the one
            // unmatched name.
            var names = (typeNames == null ? new List<string>() : typeNames.ToList());
            if (!names.Any(n => ConnectorLoadNames.SameType(n, typeName)))
                names.Add(typeName);

            var unmatched = names.Where(n => data.Type(n) == null).ToList();
            var vanished = data.LiveTypes.Where(t => !names.Any(n => ConnectorLoadNames.SameType(n, t.Name))).ToList();
            // For example, with family names {A, B2} and live types {A, B}, B2 is the only
            // unmatched name and B the only vanished type, so B is returned.
            return unmatched.Count == 1 && vanished.Count == 1 ? vanished[0] : null;
        }

        /// <summary>
        /// One record per fixture connector: by description where that is
        /// unique among the fixture's connectors, else, per system, the one
        /// unmatched connector with the one spare live record.
        /// </summary>
        public static ConnectorRecord[] MatchConnectors(ConnectorLoadsData data, IList<FixtureConnectorReading> connectors)
        {
            var result = new ConnectorRecord[connectors.Count];
            for (int i = 0; i < connectors.Count; i++)
            {
                string description = connectors[i].Description;
                // A description shared by two of this fixture's connectors is left to the
                // per-system pass below.
                if (string.IsNullOrWhiteSpace(description)
                    || connectors.Count(c => ConnectorLoadNames.SameConnector(c.Description, description)) > 1)
                    continue;
                result[i] = data.ConnectorByDescription(description);
            }

            var used = new HashSet<ConnectorRecord>(result.Where(r => r != null));
            foreach (var system in connectors.Select(c => c.System).Distinct())
            {
                var free = Enumerable.Range(0, connectors.Count)
                    .Where(i => result[i] == null && connectors[i].System == system).ToList();
                // A record is not spare if any of the fixture's connectors carries its
                // description, so a record held by name is never handed out twice.
                var spare = data.LiveConnectors.Where(r => r.System == system && !used.Contains(r)
                    && !connectors.Any(c => ConnectorLoadNames.SameConnector(c.Description, r.Description))).ToList();
                // Only a one-to-one pairing is made. Otherwise these connectors stay null.
                if (free.Count == 1 && spare.Count == 1)
                {
                    result[free[0]] = spare[0];
                    used.Add(spare[0]);
                }
            }
            return result;
        }
    }
}
