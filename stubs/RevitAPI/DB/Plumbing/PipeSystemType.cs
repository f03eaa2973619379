// Stand-in for Autodesk.Revit.DB.Plumbing.PipeSystemType (Revit API): the piping system classifications.
namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType = 0, SupplyHydronic = 7, ReturnHydronic = 8, Sanitary = 16, Vent = 17, Storm = 18,
        DomesticHotWater = 19, DomesticColdWater = 20, Recirculation = 21, OtherPipe = 22, FireProtectWet = 23,
        FireProtectDry = 24, FireProtectPreaction = 25, FireProtectOther = 26, Fitting = 1, Global = 2,
    }
}
