/*
 * Leaves the whole activation or update of the licence to DMLicense.Activate. Any exception it
 * throws is reported, and the command ends as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Activates or updates the AeroAquaBIM license: a license ID with its activation password, or a license code.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_05_Help_UL : IExternalCommand
    {
        public static string name = "Update License";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // Receives the UIApplication, whereas the error handler below gets the
                    // database-level Application.
                    DMLicense.Activate(commandData.Application);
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
