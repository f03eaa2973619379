using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
namespace ZallaNix.PipeSizing {
/// <summary>What one fixture's connectors carry, named exactly the way the connectors name it:
/// the whole fixture's totals and the sums per line.</summary>
public class FixtureReading {
 public string FixtureId, Family, Type;
 public bool FlushValve;
 /// <summary>Whole-fixture values reported outright, preferred over the per-side sums.</summary>
 public NamedValues Totals = new NamedValues(), Cold = new NamedValues(), Hot = new NamedValues(), Drainage = new NamedValues();
}
public class ConnectorReading {
 public ConnectorSystem System;
 public NamedValues Values = new NamedValues();
}
public class ConnectorLoad {
 public FixtureLoad Load;
 /// <summary>The connector carried nothing.</summary>
 public bool NoLoad;
 /// <summary>A category had no whole-fixture value but both a cold and a hot value, so its
 /// total is what the two sides add up to.</summary>
 public bool NoTotal;
 /// <summary>Names the connector carried that no load category matches.</summary>
 public List<string> Unmatched = new List<string>();
}
public static class ConnectorLoads {
 /// <summary>The line a system carries on.</summary>
 public static FixtureSide SideOf(ConnectorSystem system) => system switch {
  ConnectorSystem.DomesticCold => FixtureSide.Cold,
  ConnectorSystem.DomesticHot => FixtureSide.Hot,
  ConnectorSystem.Drainage => FixtureSide.Waste,
  ConnectorSystem.Vent => FixtureSide.Vent,
  _ => FixtureSide.None,
 };
 /// <summary>
 /// Only these four Revit classification strings map to a system. Anything else, null included, is
 /// Other, and SideOf turns Other into None.
 /// </summary>
 public static ConnectorSystem SystemOf(string classification) => classification switch {
  "DomesticColdWater" => ConnectorSystem.DomesticCold,
  "DomesticHotWater" => ConnectorSystem.DomesticHot,
  "Sanitary" => ConnectorSystem.Drainage,
  "Vent" => ConnectorSystem.Vent,
  _ => ConnectorSystem.Other,
 };
 public static FixtureReading Fixture(string fixtureId, string family, string type, ResolvedFixture resolved) {
  var f = new FixtureReading {
   FixtureId = fixtureId, Family = family, Type = type, FlushValve = resolved.FlushValve,
   Totals = new NamedValues(resolved.Totals.Select(t => new KeyValuePair<string, double>(t.Name, t.Value))),
  };
  foreach (var c in resolved.Connectors) {
   NamedValues l;
   switch (SystemOf(c.Connector.System)) {
    case ConnectorSystem.DomesticCold: l = f.Cold; break;
    case ConnectorSystem.DomesticHot: l = f.Hot; break;
    case ConnectorSystem.Drainage: l = f.Drainage; break;
    default: continue; // vents read no loads; a system we don't sum has nothing for us
   }
   foreach (var v in c.Values) {
    // Values with the same name on several connectors of one system add up. Two cold connectors
    // carrying 1.5 and 1 give Cold 2.5.
    l.Set(v.Name, (l.Get(v.Name) ?? 0) + v.Value);
   }
  }
  return f;
 }
 /// <summary>A connector's values, filed under its system, named exactly as Revit names them.</summary>
 public static ConnectorReading Connector(ResolvedConnector resolved) => new ConnectorReading {
  System = SystemOf(resolved.Connector.System),
  Values = new NamedValues(resolved.Values.Select(v => new KeyValuePair<string, double>(v.Name, v.Value))),
 };
 /// <summary>That reading in the supply's categories.</summary>
 public static ConnectorLoad Evaluate(List<LoadCategory> categories, FixtureReading fixture, ConnectorReading connector) {
  var c = new ConnectorLoad { Load = new FixtureLoad { FixtureId = fixture.FixtureId, Side = SideOf(connector.System), FlushValve = fixture.FlushValve } };
  var side = c.Load.Side;
  // A water connector's combined value is the whole fixture's total where one is reported,
  // else what its cold and hot sides add up to. A vent with no values of its own reads the
  // fixture's drainage.
  bool water = side == FixtureSide.Cold || side == FixtureSide.Hot;
  bool drains = side == FixtureSide.Waste || side == FixtureSide.Vent;
  // A vent connector that carries nothing takes the fixture's summed drainage values as its own.
  var own = side == FixtureSide.Vent && connector.Values.IsEmpty ? fixture.Drainage : connector.Values;
  var any = false;
  foreach (var category in categories) {
   // A category the connector doesn't name reads 0.
   double value = own.Get(category.Name) ?? 0;
   double both = value; // the two together: the drainage rate a vent is sized by, too
   if (drains) {
    // Waste and vent take the fixture's drainage sum for this category. If there is none, they
    // fall back to their own value.
    both = fixture.Drainage.Get(category.Name) ?? value;
   } else if (water) {
    double? whole = fixture.Totals.Get(category.Name);
    double? cold = fixture.Cold.Get(category.Name), hot = fixture.Hot.Get(category.Name);
    if (whole != null) both = whole.Value;
    else {
     both = (cold ?? 0) + (hot ?? 0);
     // NoTotal is set only when both sides are present. Cold 2 and hot 1.5 with no total give 3.5
     // and set it. One side alone is its own sum and sets nothing.
     if (cold != null && hot != null) c.NoTotal = true;
    }
   }
   // Only a nonzero value counts as a load, so NoLoad means every category read 0.
   any |= value != 0;
   c.Load.Loads[category.Name] = value;
   // A connector on any other system gets Loads but no BothLoads.
   if (water | drains) c.Load.BothLoads[category.Name] = both;
  }
  c.Unmatched = own.Keys.Where(name => !categories.Any(c => ConnectorLoadNames.SameName(c.Name, name))).ToList();
  c.NoLoad = !any;
  return c;
 }
}
}
