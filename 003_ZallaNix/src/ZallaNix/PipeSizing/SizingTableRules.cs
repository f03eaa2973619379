using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ZallaNix.PipeSizing {
public static class SizingTableRules {
 public const double DefaultVerticalAngle = 45.0, AngleToleranceDeg = 0.1;
 /// <summary>
 /// The angle must be above 0 and at most 90. NaN fails, since both comparisons are false.
 /// </summary>
 public static string InvalidVerticalAngle(double degrees) => degrees > 0 && degrees <= 90 ? null
  : "the vertical angle is " + Number(degrees) + "°; it must be more than 0° and at most 90° from horizontal.";
 /// <summary>How flow can fall with size.</summary>
 public class Break {
  /// <summary>The row whose flow fails — the first flow value that doesn't increase, or is 0 or less.</summary>
  public SizingRow Row;
  /// <summary>The row whose flow the failing one falls short of; null when it's the very first size.</summary>
  public SizingRow Previous;
  public bool Vertical;
  public string Column => Vertical ? "vertical" : "horizontal";
  public double Capacity(SizingRow row) => Vertical ? row.MaxVertical : row.MaxHorizontal;
 }
 /// <summary>The point where a table stops being defined: a row whose flow is 0 or less, or a
 /// size that carries no more flow than a smaller one. An off row isn't part of the sequence.</summary>
 public static Break FindBreak(IEnumerable<SizingRow> rows, bool horizontalOnly) {
  // Disabled rows are dropped and the rest sorted by size, so input order doesn't matter.
  var enabled = rows.Where(r => r.Enabled).OrderBy(r => r.NominalFt).ToList();
  // The horizontal column is checked first. Vertical is checked only when horizontal has no break
  // and the table isn't horizontal-only, and it skips NoVertical rows.
  return Walk(vertical: false, enabled, r => true)
    ?? (horizontalOnly ? null : Walk(vertical: true, enabled, r => !r.NoVertical));
 }
 static Break Walk(bool vertical, List<SizingRow> enabled, Func<SizingRow, bool> applies) {
  var b = new Break { Vertical = vertical }; SizingRow previous = null;
  foreach (var r in enabled.Where(applies)) {
   double value = b.Capacity(r);
   // Written as !(> 0) so NaN breaks too.
   if (!(value > 0)) return new Break { Row = r, Vertical = vertical };
   // Equal flows break as well. 10 followed by 10 fails.
   if (previous != null && value <= b.Capacity(previous)) return new Break { Row = r, Previous = previous, Vertical = vertical };
   previous = r;
  }
  return null;
 }
 /// <summary>The break, in words, naming the size by <paramref name="size"/>'s conversion; null when there's none.</summary>
 public static string Describe(Break b, Func<double, string> size) {
  if (b == null) return null;
  string At(SizingRow r) => size(r.NominalFt) + " " + b.Column + " flow is " + Number(b.Capacity(r)) + ".";
  return b.Previous == null
   ? At(b.Row) + "\n\n" + (b.Vertical ? "Flow values must be more than 0, or the size Horizontal Only." : "Flow values must be more than 0, or the size not a Standard Size.")
   : At(b.Previous) + "\n" + At(b.Row) + "\n\n" + "Flow values must increase between sizes.";
 }
 /// <summary>The break on one line, or null when the rows are fine.</summary>
 public static string InvalidRows(IEnumerable<SizingRow> rows, bool horizontalOnly, Func<double, string> size) => Describe(FindBreak(rows, horizontalOnly), size)?.Replace("\n\n", " ").Replace("\n", " ");
 public static string Invalid(SizingTableData table, Func<double, string> size) => InvalidVerticalAngle(table.VerticalAngle) ?? InvalidRows(table.Rows, table.HorizontalOnly, size);
 /// <summary>
 /// Up to four decimals in the current culture. 1.23456 shows as "1.2346".
 /// </summary>
 static string Number(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.CurrentCulture);
}
}
