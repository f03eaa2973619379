/*
 * Loads the pipe sizing settings model, attaches a lock on the settings, and shows the settings
 * dialog. When the committed data serializes differently from the original JSON, the lock must
 * allow editing before anything is written. The settings and any load category renames are written
 * in one transaction, so they are saved or lost together, and the drawn sizing tables are updated
 * afterwards. Closing the dialog without confirming returns Succeeded here, unlike the project
 * options command.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>
    /// The pipe sizing project settings (AQUA|AERO)
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_PipeSizing_6_Settings : IExternalCommand
    {
        public static string name = "Settings";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                if (!DMCommand.CheckProjectDocument(commandData))
                {
                    return Result.Succeeded;
                }
                DMAnalytics.ArmCommand(name);
                Document doc = commandData.Application.ActiveUIDocument.Document;
                PipeSizingSettingsModel model;
                try
                {
                    // Unreadable stored data is reported and the command cancelled before any lock
                    // is opened or dialog shown.
                    model = PipeSizingSettingsModel.Load(doc);
                }
                catch (InvalidOperationException ex)
                {
                    DMUtil.MessageBoxError(ex.Message);
                    return Result.Cancelled;
                }
                // The lock is set on the model before the view model is built from it, and the
                // same lock is asked for editing at save time.
                model.Lock = PipeSizingSettingsLock.Open(doc);
                PipeSizingSettingsViewModel viewModel = new PipeSizingSettingsViewModel(model);
                PipeSizingSettings window = new PipeSizingSettings(viewModel);
                if (window.ShowDialog() != true)
                {
                    return Result.Succeeded;
                }

                PipeSizingProjectData data = window.ViewModel.Commit();
                // Equal JSON means no change, so neither the lock nor a transaction is needed.
                if (data.ToJson() == model.OriginalJson)
                {
                    return Result.Succeeded;
                }
                // A refused edit writes nothing, and the rename plan isn't applied either.
                if (!model.Lock.TryEdit())
                {
                    DMUtil.MessageBoxWarning(
                        "The changes to the pipe sizing settings weren't saved.");
                    return Result.Cancelled;
                }
                using (Transaction t = new Transaction(doc, name))
                {
                    t.Start();
                    // Writing also records implicit categories for piping system types that still
                    // resolve by unique id.
                    ProjectData.WritePipeSizing(doc, data);
                    if (window.ViewModel.RenamePlan != null)
                        LoadCategoryRenames.Apply(doc, window.ViewModel.RenamePlan);
                    // A failed commit drops both the settings and the renames.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        DMUtil.MessageBoxError(
                            "Revit didn't save the pipe sizing settings, so the changes were lost.");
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
