/*
 * Imports the project options from a customization file into the active project document. The
 * command checks that a project document is active and shows a transfer dialog built over the
 * project's directory and its currently recorded customization file. It stops when the user
 * cancels, leaves project options out, or the file holds none. It also stops while any pipe sizing
 * lock is held. The options and the file location are written in one Revit transaction, and sizing
 * table drawings are updated only after that transaction commits.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using System;
using static ZallaNix.PipeSizing.PipeSizingBorrow;
using static ZallaNix.DMUtil;


namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_Customization_5_Import : IExternalCommand
    {
        public static string name = "Import";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        DMAnalytics.ArmCommand(name);

                        Document doc = commandData.Application.ActiveUIDocument.Document;

                        // The view model starts from the project's directory and its current
                        // customization file; after the dialog, its FileLocation and Contents
                        // supply what gets written.
                        var vm = new CustomizationTransferAquaAeroViewModel(true, DMUtil.GetDirectoryPath(doc),
                            ProjectData.ReadCustomizationFile(doc));

                        // ShowDialog returns a nullable bool, so comparing with true treats both
                        // false and null as a cancel.
                        if (new CustomizationTransferAquaAero(vm).ShowDialog() != true)
                            return Result.Cancelled;

                        // The null-conditional makes a missing Contents count as nothing to import
                        // instead of throwing.
                        if (!vm.IncludeProjectOptions || vm.Contents?.ProjectOptions == null)
                            return Result.Cancelled;

                        var locks = ProjectData.BorrowPipeSizing(doc);
                        // Only the first lock's refusal is shown; nothing has been written yet,
                        // which is why the message can say nothing was imported.
                        if (locks.Count > 0)
                        {
                            DMUtil.MessageBoxWarning("Nothing was imported. " + Refusal(locks[0]));
                            return Result.Cancelled;
                        }

                        using (Transaction trans = new Transaction(doc, name))
                        {
                            trans.Start();

                            ProjectData.WriteProjectOptions(doc, vm.Contents.ProjectOptions);
                            ProjectData.WriteCustomizationFile(doc, vm.FileLocation);

                            // On a failed commit the command returns before UpdateAndAlert, so the
                            // drawings are not refreshed against options that were never saved.
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                MessageBoxError("Revit didn't save the imported customization, so it was lost.");
                                return Result.Failed;
                            }
                        }

                        SizingTableDrawings.UpdateAndAlert(doc, false);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, whether from the dialog, the lock check or the transaction,
                    // is reported here; the outer using still ends the analytics scope.
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }
}
