/*
 * Formats a pipe sizing table in the active project document through
 * PipeSizingCommandShared.EditTable, once the project document check passes. A Revit
 * OperationCanceledException from the editing becomes Cancelled. Any other exception is reported
 * under the command name and gives Failed. A failed check returns Succeeded with no change.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_PipeSizing_5_FormatSizingTable : IExternalCommand
    {
        public static string name = "Format Sizing Table";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand()) try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    // The shared helper owns any selection of the table and its transactions, so
                    // this command only adds the check, analytics and error mapping.
                    PipeSizingCommandShared.EditTable(commandData.Application.ActiveUIDocument);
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
