/*
 * Reads the stored project options, shows them in a dialog, and saves the edited options only when
 * their JSON differs from what was read. Before writing, it borrows the project data storages; if
 * any stays locked, nothing is written and the first lock's reason is shown. The write has its own
 * transaction, and the drawn sizing tables are updated only after that transaction commits. Any
 * unexpected exception goes to the shared handler and the command fails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// The AQUA|AERO project options
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Customization_2_ProjectOptions : IExternalCommand
    {
        public static string name = "Project Options";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                // A failed document check still reports success, so Revit shows no error of its
                // own.
                if (!DMCommand.CheckProjectDocument(commandData))
                {
                    return Result.Succeeded;
                }
                DMAnalytics.ArmCommand(name);
                Document doc = commandData.Application.ActiveUIDocument.Document;
                PipeSizingProjectOptions current;
                // Stored project data that isn't valid JSON comes out of the storage reader as
                // InvalidOperationException; its message is shown and the command is cancelled
                // rather than failed.
                try
                {
                    current = ProjectData.ReadProjectOptions(doc);
                }
                catch (InvalidOperationException ex)
                {
                    DMUtil.MessageBoxError(ex.Message);
                    return Result.Cancelled;
                }
                // The dialog gets the current options plus the document's text type and line style
                // names.
                ProjectOptionsAquaAeroViewModel viewModel =
                    new ProjectOptionsAquaAeroViewModel(current,
                        SizingTableDrawings.TextTypeNames(doc), SizingTableDrawings.LineStyleNames(doc));
                ProjectOptionsAquaAero window = new ProjectOptionsAquaAero(viewModel);
                if (window.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }
                PipeSizingProjectOptions options = viewModel.Commit();
                // Comparing the serialized JSON skips the borrow and the transaction when nothing
                // changed, such as confirming the dialog without edits.
                if (options.ToJson() == current.ToJson())
                {
                    return Result.Succeeded;
                }

                // Borrowing comes before the transaction; one locked storage is enough to refuse
                // the save.
                List<PipeSizingBorrow.Locked> locked = ProjectData.BorrowPipeSizing(doc);
                if (locked.Count > 0)
                {
                    DMUtil.MessageBoxWarning(
                        "The project options weren't saved. " + PipeSizingBorrow.Refusal(locked[0]));
                    return Result.Cancelled;
                }
                using (Transaction t = new Transaction(doc, name))
                {
                    t.Start();
                    ProjectData.WriteProjectOptions(doc, options);
                    // Any status other than Committed means the options weren't written, so the
                    // command fails.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        DMUtil.MessageBoxError(
                            "Revit didn't save the project options, so the changes were lost.");
                        return Result.Failed;
                    }
                }

                // Reached only after a committed write.
                SizingTableDrawings.UpdateAndAlert(doc, false);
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
