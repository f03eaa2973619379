/*
 * Shows a task dialog with the add-in's name, its build, the Revit version and the licence's
 * expiration text.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Shows the version of AeroAquaBIM and the state of its license.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_09_Help_About : IExternalCommand
    {
        public static string name = "About";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // Load runs inside the same try as the dialog, so an exception while loading
                    // the licence skips the dialog and ends the command as Failed.
                    DMLicense.Load();

                    TaskDialog td = new TaskDialog("About AeroAquaBIM");
                    // By default Revit prefixes a task dialog's title with the add-in's name;
                    // turning that off keeps the title exactly as given.
                    td.TitleAutoPrefix = false;
                    td.MainInstruction = "AeroAquaBIM";
                    // The lines are the name, the build and "Revit <version>", then an empty line,
                    // then the expiration text.
                    td.MainContent = Version.Name + "\n" + Version.Build + "\nRevit " + commandData.Application.Application.VersionNumber
                        + "\n\n" + DMLicense.GetExpirationText();
                    td.Show();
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
