// Stand-in for Autodesk.Revit.DB.Electrical enumerations (Revit API).
namespace Autodesk.Revit.DB.Electrical
{
    public enum CircuitType { Circuit = 0, Spare = 1, Space = 2 }
}
