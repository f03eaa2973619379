/*
 * Opens the add-in's command reference through DMUtil.Browse, with the same analytics scope and
 * error handling as the other help commands.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Opens the AeroAquaBIM command reference in a web browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_01_Help_Help : IExternalCommand
    {
        public static string name = "Help";

        // The command reference.
        const string sDocBase = "https://www.vendor.example/help/aeroaquabim/command-reference";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The scope is disposed when Execute leaves, whether it returns Succeeded or Failed.
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // The address is fixed in the source. Any exception from Browse is reported
                    // through HandleException, and the command ends as Failed.
                    DMUtil.Browse(sDocBase);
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
