/*
 * Runs pipe sizing on the active project document through PipeSizingCommandShared.SizePipes, once
 * the project document check passes. A Revit OperationCanceledException from the shared code
 * becomes Cancelled. Any other exception is reported and gives Failed, and a failed check returns
 * Succeeded with no work done.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_PipeSizing_1_Calculate : IExternalCommand
    {
        public static string name = "Calculate";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand()) try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    // The shared helper owns any selection and transactions, so this command only
                    // wraps it with the check, analytics and error mapping.
                    PipeSizingCommandShared.SizePipes(commandData.Application.ActiveUIDocument);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
