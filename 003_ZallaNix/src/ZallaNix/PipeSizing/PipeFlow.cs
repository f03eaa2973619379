using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZallaNix.PipeSizing;

/// <summary>
/// How flow is written wherever it is written: a number and the unit,
/// "6.9 GPM". One place owns it so the engine and the spreadsheet agree.
/// </summary>
public static class PipeFlow
{
    /// <summary>
    /// Rounds to two places and drops trailing zeros, in the user's culture: 6.904 gives "6.9" and
    /// 7.0 gives "7".
    /// </summary>
    public static string Number(double value)
        => Math.Round(value, 2).ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// A null or blank category leaves only the number; the outer Trim removes the trailing space.
    /// </summary>
    public static string WithUnit(double value, string category)
        => (Number(value) + " " + (category ?? "").Trim()).Trim();

    /// <summary>
    /// The unit a load is sizing in: the first category's, with its number. An
    /// empty load has none, so only the number is written.
    /// </summary>
    public static string SizingUnit(List<LoadCategory> categories, double baseLoad)
        => categories.Count == 0 ? Number(baseLoad) : WithUnit(baseLoad, categories[0].Name);

    public static string Step(
        List<LoadCategory> categories, IList<KeyValuePair<string, double>> loads, int step)
    {
        var loaded = new List<string>();

        // Index 0 is skipped because the first category is the unit the load sizes in (see
        // SizingUnit).
        for (int i = 1; i < categories.Count; i++)
        {
            if (LoadCategoryRules.Step(categories, i) != step) continue;

            // A missing name yields the default pair, whose Value is 0, and null loads also give
            // 0.
            double weight = loads?.FirstOrDefault(l => l.Key == categories[i].Name).Value ?? 0;
            // Weights that round to zero are left out, so "0 GPM" is never listed.
            if (Math.Round(weight, 2) != 0) loaded.Add(WithUnit(weight, categories[i].Name));
        }

        return string.Join(", ", loaded);
    }
}
