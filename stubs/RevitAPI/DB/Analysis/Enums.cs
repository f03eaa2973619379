// Stand-in for Autodesk.Revit.DB.Analysis enumerations (Revit API).
namespace Autodesk.Revit.DB.Analysis
{
    public enum OutdoorAirFlowStandard
    {
        ByPeopleAndByArea = 0,
        ByACH = 1,
        MaxByPeople_ByArea = 2,
        MaxByACH_ByPeopleByArea = 3,
        MaxByACH_ByArea_ByPeople = 4,
    }
}
