using System;
using System.Collections.Generic;
using System.Linq;
namespace ZallaNix.PipeSizing {
public static class LoadCategoryRules {
 /// <summary>
 /// Trims both names and ignores case. Two nulls are the same.
 /// </summary>
 static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
 /// <summary>The category that category # <paramref name="index"/> converts to, or -1: only a
 /// category that isn't itself converted leads anywhere, and a category that leads to itself leads nowhere.</summary>
 public static int TargetOf(List<LoadCategory> categories, int index) {
  var category = categories[index];
  if (!category.HasInto()) return -1;
  int at = categories.FindIndex(c => Same(c.Name, category.Into));
  // -1 covers three cases: a name that isn't found, the sizing unit at index 0, and a target that
  // converts again. Converting to the sizing unit is written by leaving Into out. The third case
  // keeps chains to two conversions.
  if (at <= 0 || at == index || categories[at].HasInto()) return -1;
  return at;
 }
 /// <summary>How many conversions a load goes through: 0 for the sizing unit, 1 for a category
 /// converted to it, 2 through one more.</summary>
 public static int Step(List<LoadCategory> categories, int index) {
  if (index == 0) return 0;
  // If A converts into B and B into the unit, A is 2. A category whose Into leads nowhere counts
  // as 1.
  return TargetOf(categories, index) > 0 ? 2 : 1;
 }
 /// <summary>May one more category convert into <paramref name="target"/>? Only a category that
 /// isn't the sizing unit, doesn't itself convert into another, and converts by Multiplier,
 /// Lookup Table or Demand Curve.</summary>
 public static bool CanTakeInto(List<LoadCategory> categories, LoadCategory target)
  => categories.IndexOf(target) > 0 && !target.HasInto()
   && (target.Conversion is LoadConversion.Multiplier or LoadConversion.Lookup || target.Conversion == LoadConversion.Hunter);
 /// <summary>Why a category is not ready to pick a system up with, or null when it is.</summary>
 public static string Invalid(List<LoadCategory> categories, int index, Func<string, bool> curveExists) {
  var c = categories[index];
  if (index > 0 && c.Conversion == LoadConversion.None) return "it needs a conversion: only the first category, the sizing unit, has none.";
  if (c.HasInto()) {
   var other = categories.FirstOrDefault(t => Same(t.Name, c.Into));
   if (other == null) return "it converts to \"" + c.Into.Trim() + "\", which is not a load category of this system type.";
   if (other == c) return "it can't convert to itself.";
   if (categories.IndexOf(other) == 0) return "to convert to the sizing unit, leave Converts To at the sizing unit (into left out).";
   if (!CanTakeInto(categories, other)) return "it converts to \"" + other.Name + "\", which must itself convert to the sizing unit by Multiplier, Lookup Table or Demand Curve: a load goes through two conversions at most.";
  }
  if (c.Conversion == LoadConversion.Hunter) {
   if (string.IsNullOrWhiteSpace(c.Curve)) return "Demand Curve conversion needs a demand curve.";
   // With no curveExists the project isn't checked and any named curve passes.
   if (curveExists != null && !curveExists(c.Curve)) return "the demand curve \"" + c.Curve.Trim() + "\" is not in the project.";
  }
  if (c.Conversion == LoadConversion.WaterDemand) {
   // A missing flow fails here, as does a negative or infinite one.
   if (c.Flow is not double flow || flow < 0 || double.IsInfinity(flow)) return "the Water Demand Calculator needs a flow of 0 or more.";
   if (c.Probability is not double probability || probability < 0 || probability > 1) return "the Water Demand Calculator needs a probability of use from 0 to 1.";
   if (c.Multiplier < 0) return "the fixture units each can't be negative.";
  }
  return null;
 }
}
}
