// Stand-in for Autodesk.Revit.DB.LabelUtils (Revit API): the user-visible names of units.
namespace Autodesk.Revit.DB
{
    public static partial class LabelUtils
    {
        // A unit's name as Revit's Project Units dialog shows it, read off its type id ("feetFractionalInches" → "Feet Fractional Inches").
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            if (!UnitUtils.IsUnit(unitTypeId)) throw new Autodesk.Revit.Exceptions.ArgumentException("unitTypeId is not a unit.");
            string id = unitTypeId.TypeId, name = id.Substring(id.IndexOf(':') + 1);
            name = name.Substring(0, name.LastIndexOf('-') < 0 ? name.Length : name.LastIndexOf('-'));
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }
    }
}
