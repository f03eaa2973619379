using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// A connector as a family declares it, read from Revit.
    /// </summary>
    public class FamilyConnectorReading
    {
        public long ElementId;
        public string Description;
        public bool DescriptionReadOnly;   // set by a family parameter
        public bool DescriptionVaries;     // that parameter differs between types
        public string System;
    }

    /// <summary>
    /// The value of one category for the chosen type — the family's, or the
    /// user's override — with where it came from.
    /// </summary>
    public class ResolvedValue
    {
        public string Name;
        public double Value;
        public LoadValueSource Source;
        public string Parameter;     // the family parameter whose value it is, or null
    }

    /// <summary>
    /// A value whose parameter could not be read from the fixture.
    /// </summary>
    public class UnreadParameter
    {
        public string Connector;
        public string Name;
        public string Parameter;
    }

    /// <summary>A placed fixture's connector, as read from Revit.</summary>
    public class FixtureConnectorReading
    {
        public string Description;
        public string System;
    }

    /// <summary>
    /// A fixture connector with its matched record and its resolved values.
    /// </summary>
    public class ResolvedConnector
    {
        public FixtureConnectorReading Connector;
        public ConnectorRecord Record;           // null when no connector matches
        public bool WithoutValues;               // set up, but no type or connector matched
        public List<ResolvedValue> Values = new List<ResolvedValue>();

        /// <summary>
        /// Null where this connector has no value for that category.
        /// </summary>
        public double? Get(string name)
            => Values.FirstOrDefault(v => ConnectorLoadNames.SameName(v.Name, name))?.Value;
    }

    public class ResolvedFixture
    {
        public bool NotSetUp;                    // the family has no data, or it is not set up
        public TypeRecord Type;                  // null when no type matches
        public bool FlushValve;
        public List<ResolvedValue> Totals = new List<ResolvedValue>();
        public List<ResolvedConnector> Connectors = new List<ResolvedConnector>();
        public List<UnreadParameter> UnreadParameters = new List<UnreadParameter>();

        public double? Total(string name)
            => Totals.FirstOrDefault(v => ConnectorLoadNames.SameName(v.Name, name))?.Value;
    }

    /// <summary>
    /// Resolves a fixture's values from its family's data and its overrides.
    ///
    /// The read of a parameter goes through a delegate supplied by the caller.
    /// </summary>
    public static class ConnectorLoadsResolver
    {
        public static ResolvedFixture Resolve(
            ConnectorLoadsData family,
            IEnumerable<string> typeNames,
            string typeName,
            ConnectorLoadsInstanceData overrides,
            IList<FixtureConnectorReading> connectors,
            Func<string, double?> readParameter = null)
        {
            var result = new ResolvedFixture();
            // Where the family is not set up, nothing is matched and no connector is flagged
            // WithoutValues. NotSetUp reports it instead.
            bool setUp = family != null && family.IsSetUp;
            result.NotSetUp = !setUp;

            var type = setUp ? ConnectorLoadsMatch.MatchType(family, typeNames, typeName) : null;
            // The records line up with the connectors by index. A family that is not set up gives
            // all nulls.
            var records = setUp ? ConnectorLoadsMatch.MatchConnectors(family, connectors) : new ConnectorRecord[connectors.Count];
            result.Type = type;
            // An instance's flush-valve setting, where it has one, wins over the type's.
            result.FlushValve = overrides?.FlushValve ?? (type != null && type.FlushValve);

            // Totals use a null connector id, which selects the type-wide values.
            if (type != null)
                result.Totals = Resolve(type, overrides, null, null, readParameter, result.UnreadParameters);

            for (int i = 0; i < connectors.Count; i++)
            {
                var record = records[i];
                var resolved = new ResolvedConnector { Connector = connectors[i], Record = record };
                if (type == null || record == null)
                    resolved.WithoutValues = setUp;
                else
                    resolved.Values = Resolve(type, overrides, record.Id, record.Description, readParameter, result.UnreadParameters);
                result.Connectors.Add(resolved);
            }
            return result;
        }

        private static List<ResolvedValue> Resolve(
            LoadValues family, LoadValues overrides, int? connectorId, string connector, Func<string, double?> readParameter,
            List<UnreadParameter> unread)
        {
            var result = new List<ResolvedValue>();
            // Family names come first, then names only the overrides hold, so the order follows
            // the family.
            var names = family.Names(connectorId);
            foreach (var name in overrides?.Names(connectorId) ?? new List<string>())
            {
                if (!names.Any(n => ConnectorLoadNames.SameName(n, name)))
                    names.Add(name);
            }

            foreach (var name in names)
            {
                // An override counts only where it is set; otherwise the
                // family's value stands.
                var over = overrides?.Source(connectorId, name);
                bool overridden = over != null && !over.IsNone;
                var source = overridden ? over : family.Source(connectorId, name);

                double? value = source.Value;
                if (source.Parameter != null)
                {
                    // With no reader supplied, every parameter value counts as unread.
                    value = readParameter?.Invoke(source.Parameter);
                    if (value == null)
                    {
                        // The parameter could not be read.
                        unread.Add(new UnreadParameter
                        {
                            Connector = connector,
                            Name = name,
                            Parameter = source.Parameter,
                        });
                        continue;
                    }
                    // A value read off a parameter is taken as positive.
                    value = Math.Abs(value.Value);
                }

                // A source with neither a value nor a parameter adds nothing.
                if (value == null)
                    continue;

                result.Add(new ResolvedValue
                {
                    Name = name,
                    Value = value.Value,
                    Source = overridden ? LoadValueSource.ProjectOverride : LoadValueSource.Family,
                    Parameter = source.Parameter,
                });
            }
            return result;
        }
    }
}
