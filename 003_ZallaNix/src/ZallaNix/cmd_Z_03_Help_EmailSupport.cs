/*
 * Drafts a support email through DMUtil.Email. Its subject is DMUtil.sMenuHelp followed by ":
 * Support Request", and its body lists the add-in's name and build and the running Revit version.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Drafts an email to support@vendor.example, with the versions of AeroAquaBIM and Revit in it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_03_Help_EmailSupport : IExternalCommand
    {
        public static string name = "Email Support";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // The body opens with two empty lines, leaving room for the user's text above
                    // the lines for name, build and "Revit <version>".
                    DMUtil.Email(DMUtil.sMenuHelp + ": Support Request", "\n\n" + Version.Name + "\n" + Version.Build
                        + "\nRevit " + commandData.Application.Application.VersionNumber);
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
