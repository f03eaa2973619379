/*
 * Launches the remote-support program shipped in the add-in's install folder. If that program is
 * missing, the command shows a warning and cancels instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Opens TeamViewer QuickSupport, installed with AeroAquaBIM, so DorleRa support can reach this computer remotely.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_02_Help_RemoteSupport : IExternalCommand
    {
        public static string name = "Remote Support";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // The program is looked up in the install folder through
                    // DMUtil.InstallFilePath, the same call ShimPath uses for the MCP server.
                    string sQuickSupport = DMUtil.InstallFilePath("TeamViewerQS.exe");
                    if (!File.Exists(sQuickSupport))
                    {
                        DMUtil.MessageBoxWarning("TeamViewer QuickSupport isn't installed with AeroAquaBIM (" + sQuickSupport
                            + " is missing).\n\nReinstall AeroAquaBIM, or write to support@vendor.example.");
                        // A missing program returns Cancelled after the warning, not Failed, so
                        // this case never goes through HandleException.
                        return Result.Cancelled;
                    }
                    // Shell execution is turned on explicitly because Process.Start leaves it off
                    // by default on .NET. The call returns once the program starts, without
                    // waiting for it, so the command reports Succeeded.
                    Process.Start(new ProcessStartInfo(sQuickSupport) { UseShellExecute = true });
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
