/*
 * Runs the update check on demand through Version.Check, inside the shared analytics scope and
 * error handling.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Checks for a newer version of AeroAquaBIM.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_07_Help_CheckForUpdates : IExternalCommand
    {
        public static string name = "Check for Updates";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // Succeeded means only that the check returned without an exception, not that
                    // an update was found.
                    Version.Check(true, commandData.Application.Application);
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
