using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace ZallaNix.PipeSizing {
public static class PipeSizingClassification {
 public const string WaterDemandDomesticOnly = "the Water Demand Calculator is for domestic cold and hot water system types only.";
 /// <summary>Systems meant to be sized in fixture units.</summary>
 public static bool UsesFixtureUnits(string classification) =>
  classification == "DomesticColdWater" || classification == "DomesticHotWater" || classification == "Sanitary"
  || classification == "Vent";
 public static bool IsDomesticWater(string classification) =>
  classification == "DomesticColdWater" || classification == "DomesticHotWater";
 public static string Describe(string classification) =>
  classification == null ? "An unknown system" : ConnectorLoadsReconcile.SystemName(classification);
 public static bool SeparateVerticalByDefault(string classification) => classification == "Sanitary";
 /// <summary>What names a distribution-system type, as opposed to a "Fitting", a "Global" or an
 /// undefined classification.</summary>
 public static bool NamesSystem(string classification) => !string.IsNullOrEmpty(classification)
     && classification != "Fitting" && classification != "Global" && !classification.StartsWith("Undefined")
     && !char.IsDigit(classification[0]);
 /// <summary>
 /// Matching ignores case, and IsFlowUnit trims first, so " gpm " is a flow unit.
 /// </summary>
 static readonly HashSet<string> FlowUnitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
  "GPM", "GPH", "L/s", "LPS", "L/min", "LPM", "CFH", "CFM", "m3/h" };
 /// <summary>Category names that are flow units rather than fixture units.</summary>
 public static bool IsFlowUnit(string categoryName) => categoryName != null && FlowUnitNames.Contains(categoryName.Trim());
 /// <summary>
 /// Vents are expected only for sanitary sized in fixture units, not in a flow unit.
 /// </summary>
 public static bool ExpectsVents(string classification, string baseCategory) =>
  classification == "Sanitary" && !IsFlowUnit(baseCategory);
 /// <summary>A fixture's connector on another system than the run's, unless both are drainage or vent.</summary>
 public static bool ConnectorOnOtherSystem(string connectorClassification, string runClassification) =>
  NamesSystem(connectorClassification) && NamesSystem(runClassification)
  && connectorClassification != runClassification
  && (!IsDrainOrVent(connectorClassification) || !IsDrainOrVent(runClassification));
 public static bool TakesRecirculation(string classification) => classification == "DomesticHotWater";
 public static bool SizedFromOutlet(string classification) => classification == "Sanitary" || classification == "Vent";
 public static bool IsAquaBIMOnly(string classification) =>
  classification == "DomesticColdWater" || classification == "DomesticHotWater" || classification == "Vent";
 internal static bool IsDrainOrVent(string classification) => classification == "Sanitary" || classification == "Vent";
 /// <summary>A system type named for gas or propane, not medical gas — whole-word matches only.</summary>
 public static bool LooksLikeGas(string systemTypeName) {
  if (string.IsNullOrWhiteSpace(systemTypeName)) return false;
  // Splits on everything but letters and digits. "Natural-Gas" yields "gas" and matches, while
  // "Gasoline" is one word and doesn't. "Medical Gas" is excluded.
  var words = Regex.Split(systemTypeName.ToLowerInvariant(), @"[^a-z0-9]+");
  return words.Any(w => w == "gas" || w == "propane" || w == "lpg") && !words.Contains("medical");
 }
 static readonly List<LoadCategory> FixtureUnits = new List<LoadCategory> { new LoadCategory { Name = "Fixture Units" } };
 static readonly List<LoadCategory> Gpm = new List<LoadCategory> { new LoadCategory { Name = "GPM" } };
 static readonly List<LoadCategory> Cfh = new List<LoadCategory> { new LoadCategory { Name = "CFH" } };
 /// <summary>The load categories a system type gets when it has none of its own: fixture units
 /// for fixture-unit systems, else CFH for gas and GPM for the rest.</summary>
 public static List<LoadCategory> ImplicitCategories(string classification, string systemTypeName = null) =>
  classification != null && !UsesFixtureUnits(classification) ? (LooksLikeGas(systemTypeName) ? Cfh : Gpm) : FixtureUnits;
 /// <summary>A fresh, editable copy — what a table's columns never share with the defaults.</summary>
 public static List<LoadCategory> NewImplicitCategories(string classification, string systemTypeName = null) =>
  ImplicitCategories(classification, systemTypeName).Select(c => new LoadCategory { Name = c.Name }).ToList();
}
}
