/*
 * Gives back the floating licence this computer holds by calling DMLicense.CloseNetworkSession.
 * Any exception is reported, and the command ends as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Checks in the floating license this computer holds, so another user can check it out.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_06_Help_CheckInLicense : IExternalCommand
    {
        public static string name = "Check In License";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // Called with true. The command reports Succeeded whenever this call returns
                    // without throwing.
                    DMLicense.CloseNetworkSession(true);
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }
}
