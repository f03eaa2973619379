/*
 * Gathers the load inputs for one fixture and hands them to ConnectorLoadsResolver. For family
 * instances, the family's load model and type names are read once per family id and kept in this
 * reader. They are then combined with the instance's own loads, its current type name and a
 * callback that reads numbers from instance or type parameters through ConnectorLoadsParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ZallaNix.PipeSizing
{
    public class ConnectorLoadsReader
    {
        /// <summary>
        /// Keyed by family id and always filled together with typeNames, so a key found here can be
        /// looked up there.
        /// </summary>
        private readonly Dictionary<ElementId, ConnectorLoadsData> families = new Dictionary<ElementId, ConnectorLoadsData>();
        private readonly Dictionary<ElementId, List<string>> typeNames = new Dictionary<ElementId, List<string>>();

        public ResolvedFixture Resolve(Element fixture, IList<Connector> connectors)
        {
            var active = connectors.Select(Read).ToList();
            if (!(fixture is FamilyInstance fi) || fi.Symbol?.Family == null)
                return ConnectorLoadsResolver.Resolve(null, Array.Empty<string>(), null, null, active, null);
            var family = fi.Symbol.Family;
            if (!families.TryGetValue(family.Id, out var model))
            {
                families[family.Id] = model = FamilyInfo.ReadConnectorLoads(family);
                typeNames[family.Id] = family.GetFamilySymbolIds()
                    .Select(id => fi.Document.GetElement(id)?.Name).Where(n => n != null).ToList();
            }
            var instance = FixtureInfo.ReadConnectorLoads(fi);
            return ConnectorLoadsResolver.Resolve(model, typeNames[family.Id], fi.Symbol.Name, instance, active,
                parameter => ConnectorLoadsParameters.Read(fi, parameter));
        }

        public static FixtureConnectorReading Read(Connector c)
        {
            var reading = new FixtureConnectorReading();
            // Reading Description can throw; the reading then keeps a null description.
            try { reading.Description = c.Description; } catch { }
            reading.System = PipeSizingConnectors.Classification(c);
            return reading;
        }
    }

    public static class ConnectorLoadsParameters
    {
        public static Parameter Find(Element e, string parameter)
        {
            if (e == null || string.IsNullOrWhiteSpace(parameter)) return null;
            try
            {
                // A GUID-shaped string is looked up as a shared parameter and anything else by
                // name; a lookup that throws becomes null.
                return Guid.TryParse(parameter, out var id) ? e.get_Parameter(id) : e.LookupParameter(parameter);
            }
            catch { return null; }
        }

        public static double? Read(FamilyInstance fi, string parameter)
            => Number(Find(fi, parameter) ?? Find(fi?.Symbol, parameter));

        public static double? Number(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.Integer: return p.AsInteger();
                case StorageType.String: return Parse(p.AsString());
                case StorageType.Double:
                    // The display text is tried first, so a formatted value such as '25 mm' gives
                    // 25; the raw internal-unit double is used only when that text has no number.
                    return Parse(p.AsValueString()) ?? p.AsDouble();
                default: return null;
            }
        }

        public static FamilyParameter FamilyParameter(Document familyDoc, string parameter)
        {
            var manager = familyDoc?.FamilyManager;
            if (manager == null || string.IsNullOrWhiteSpace(parameter)) return null;
            try
            {
                return Guid.TryParse(parameter, out var id) ? manager.get_Parameter(id) : manager.get_Parameter(parameter);
            }
            catch { return null; }
        }

        public static double? Read(Document familyDoc, string parameter, string typeName)
        {
            var fp = FamilyParameter(familyDoc, parameter);
            // Picks the family type whose name matches typeName under ConnectorLoadNames.SameType;
            // without such a type, no value is read.
            var type = familyDoc?.FamilyManager.Types.Cast<FamilyType>().FirstOrDefault(t => ConnectorLoadNames.SameType(t.Name, typeName));
            if (fp == null || type == null) return null;
            try
            {
                switch (fp.StorageType)
                {
                    case StorageType.Integer: return type.AsInteger(fp);
                    case StorageType.String: return Parse(type.AsString(fp));
                    case StorageType.Double: return Parse(type.AsValueString(fp)) ?? type.AsDouble(fp);
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to the given text, which may be a GUID, when no family parameter matches it.
        /// </summary>
        public static string Name(Document familyDoc, string parameter) => FamilyParameter(familyDoc, parameter)?.Definition.Name ?? parameter;

        public static double? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only a leading number is taken: '-12.5 l/s' matches '-12.5', and if TryNumber
            // accepts it, the sign is dropped to give 12.5.
            var match = Regex.Match(text.Trim(), @"^-?(\d+([.,]\d*)?|[.,]\d+)");
            return match.Success && UIForm.PipeSizingSettingsViewModel.TryNumber(match.Value, out var value) ? Math.Abs(value) : null;
        }
    }
}
