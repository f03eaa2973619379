/*
 * Opens the fixed project-upload page through DMUtil.Browse, with the analytics scope and error
 * handling shared by the help commands.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Opens the web page through which project files are sent to DorleRa support.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_04_Help_SendProject : IExternalCommand
    {
        public static string name = "Send Project";

        const string sSendProjectUrl = "https://www.vendor.example/aeroaquabim/send-project";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // If opening the page throws, the exception is reported through
                    // HandleException and the command ends as Failed.
                    DMUtil.Browse(sSendProjectUrl);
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
