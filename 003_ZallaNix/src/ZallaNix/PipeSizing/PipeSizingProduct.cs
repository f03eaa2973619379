using System.Collections.Generic;
using System.Linq;
namespace ZallaNix.PipeSizing {
/// <summary>Which the product is.</summary>
public static class PipeSizingProduct {
 public const bool HasVerticalColumn = true;
 /// <summary>Shown where the lookup would need AquaBIM.</summary>
 public const string RequiresAquaBIMMessage = "Uses AquaBIM sizing features. Edit it in AquaBIM.";
 /// <summary>Whether a system must be sized in AquaBIM, and why.</summary>
 public static bool RequiresAquaBIM(string classification, List<LoadCategory> categories, out string reason)
  => RequiresAquaBIM(classification, categories, null, out reason);
 public static bool RequiresAquaBIM(string classification, List<LoadCategory> categories,
  IEnumerable<SizingTableData> tables, out string reason) {
  // Vent, domestic cold and hot water, and a null classification always need AquaBIM, whatever the
  // tables or categories.
  if (PipeSizingClassification.IsAquaBIMOnly(classification) || classification == null) {
   // Describe turns null into "An unknown system".
   reason = classification == "Vent" ? "Vents are sized in AquaBIM." : PipeSizingClassification.Describe(classification) + " is sized in AquaBIM.";
   return true;
  }
  // Any table with vertical flow needs AquaBIM. The reason names only the first such table.
  var separate = tables?.FirstOrDefault(t => !t.HorizontalOnly);
  if (separate != null) {
   reason = "Sizing table \"" + separate.Name + "\" has Separate Vertical Flow, which is sized in AquaBIM.";
   return true;
  }
  // Null categories read as none. A None or Multiplier conversion never needs AquaBIM.
  foreach (var c in categories ?? new List<LoadCategory>()) {
   string over = c.Conversion == LoadConversion.Lookup ? "Lookup Table"
    : c.Conversion == LoadConversion.Hunter ? "Demand Curve"
    : c.Conversion == LoadConversion.WaterDemand ? "Water Demand Calculator" : null;
   if (over != null) { reason = $"Load category \"{c.Name}\" uses {over} conversion."; return true; }
  }
  reason = null;
  return false;
 }
}
/// <summary>A point in feet.</summary>
public class Point3 {
 public double X, Y, Z;
 public Point3() { }
 public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
 public double DistanceTo(Point3 other) {
  double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
  return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
 }
}
/// <summary>A family and type's name.</summary>
public class FamilyTypeName { public string Family, Type; }
/// <summary>A fixture found on the linked model: which one to put in its place, by Revit's
/// own family and type names, exactly as Revit calls them.</summary>
public class FixtureMappingRow {
 public string LinkedFamily, LinkedType;
 /// <summary>Don't carry this fixture at all.</summary>
 public bool Ignore;
 public FamilyTypeName StandIn;
 public Point3 Offset;
 /// <summary>Degrees about the stand-in's own axis, e.g. when the link differs by orientation.</summary>
 public double Rotation;
}
/// <summary>Where a fixture sits: its point, its rotation in degrees, whether it is mirrored,
/// and its level.</summary>
public class FixturePlacement {
 public string Family, Type;
 public Point3 Point;
 public double Rotation;
 public bool Mirrored;
 public string Level;
}
/// <summary>The host's point = the linked point, rotated about Z by Rotation degrees, plus Origin.</summary>
public class LinkPlacement {
 public Point3 Origin = new Point3();
 public double Rotation;
 public Point3 ToHost(Point3 p) {
  // Degrees to radians, turning counterclockwise about Z. Rotation 90 takes (1, 0, 0) to Origin +
  // (0, 1, 0). Z is only shifted.
  double radians = Rotation * System.Math.PI / 180;
  double cos = System.Math.Cos(radians), sin = System.Math.Sin(radians);
  return new Point3(
   Origin.X + p.X * cos - p.Y * sin,
   Origin.Y + p.X * sin + p.Y * cos,
   Origin.Z + p.Z);
 }
}
/// <summary>What's remembered of a linked fixture and the stand-in that went in its place.</summary>
public class LinkedFixtureData {
 public int Version = CurrentVersion;
 public ElementRef Link;
 /// <summary>The linked fixture's unique id, which survives a reopened link document where an
 /// element id may not.</summary>
 public string LinkedUniqueId;
 public FixturePlacement Linked;
 /// <summary>Where the link sits in the host.</summary>
 public LinkPlacement LinkTransform;
 public FixturePlacement StandIn;
 public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);
 public string ToJson() => PipeSizingJson.Serialize(this);
 public static LinkedFixtureData FromJson(string json) =>
  PipeSizingJson.Deserialize<LinkedFixtureData>(json, Upgrades, "stand-in's linked fixture data");
 public static readonly PipeSizingJson.UpgradeStep[] Upgrades = new PipeSizingJson.UpgradeStep[] { };
}
}
