// Stand-in for unit and symbol labels (LabelUtils.GetLabelForUnit / GetLabelForSymbol,
// FormatOptions.GetValidSymbols): each unit of the stand-in's unit table has one symbol.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class LabelUtils
    {
        // A unit's name as Revit shows it, read off its id ("squareMeters" -> "Square Meters").
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            if (!UnitUtils.IsUnit(unitTypeId)) throw new Autodesk.Revit.Exceptions.ArgumentException("unitTypeId is not a unit.");
            string id = unitTypeId.TypeId;
            string name = id.Substring(id.IndexOf(':') + 1);
            int dash = name.LastIndexOf('-');
            if (dash > 0) name = name.Substring(0, dash);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i == 0) sb.Append(char.ToUpperInvariant(name[i]));
                else if (char.IsUpper(name[i])) sb.Append(' ').Append(name[i]);
                else sb.Append(name[i]);
            }
            return sb.ToString();
        }

        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId)
        {
            string id = symbolTypeId?.TypeId ?? "";
            const string prefix = "autodesk.unit.symbol:";
            if (!id.StartsWith(prefix)) throw new Autodesk.Revit.Exceptions.ArgumentException("symbolTypeId is not a symbol.");
            string unit = id.Substring(prefix.Length);
            int dash = unit.LastIndexOf('-');
            if (dash > 0) unit = unit.Substring(0, dash);
            var match = UnitUtils.Table.Keys.FirstOrDefault(k => k.TypeId.StartsWith("autodesk.unit.unit:" + unit + "-"));
            return match == null ? "" : UnitUtils.SymbolOf(match);
        }
    }

    public partial class FormatOptions
    {
        // The symbols a unit can be shown with: its own symbol, or none for a unit without one.
        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
        {
            // This stub gives at most one symbol besides the empty id, unlike Revit, where some
            // units, such as feet, have several.
            var list = new List<ForgeTypeId> { new ForgeTypeId() };
            if (UnitUtils.IsUnit(unitTypeId) && UnitUtils.SymbolOf(unitTypeId).Length > 0)
            {
                string name = unitTypeId.TypeId.Substring(unitTypeId.TypeId.IndexOf(':') + 1);
                list.Add(new ForgeTypeId("autodesk.unit.symbol:" + name));
            }
            return list;
        }
    }
}
