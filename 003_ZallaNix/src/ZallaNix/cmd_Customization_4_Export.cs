/*
 * Reads the project options, lets the user choose a file location in the transfer dialog, and
 * writes the customization file, with the options included only when the dialog asks for them. The
 * options are read before the dialog, so unreadable stored data stops the command before anything
 * is shown. File and path errors are reported with the location and fail the command; after a
 * successful write the location is remembered for the project. Other exceptions go to the shared
 * handler.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using ZallaNix;

namespace ZallaNix
{
    /// <summary>
    /// Write a customization file
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Customization_4_Export : IExternalCommand
    {
        public static string name = "Export";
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
                PipeSizingProjectOptions options;
                try
                {
                    options = ProjectData.ReadProjectOptions(doc);
                }
                catch (InvalidOperationException ex)
                {
                    DMUtil.MessageBoxError(ex.Message);
                    return Result.Cancelled;
                }

                // The dialog starts from the document's directory and the last remembered
                // customization file, which is null when none is recorded.
                CustomizationTransferAquaAeroViewModel viewModel =
                    new CustomizationTransferAquaAeroViewModel(false,
                        DMUtil.GetDirectoryPath(doc), ProjectData.ReadCustomizationFile(doc));
                CustomizationTransferAquaAero window = new CustomizationTransferAquaAero(viewModel);
                if (window.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }
                try
                {
                    // Passing null writes the file without project options.
                    CustomizationTransfer.Write(viewModel.FileLocation,
                        viewModel.IncludeProjectOptions ? options : null);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is ArgumentException || ex is NotSupportedException)
                {
                    // Only I/O, access, argument and not-supported errors land here, and nothing
                    // is remembered for a failed write.
                    DMUtil.MessageBoxError("The customization couldn't be written to \"" +
                        viewModel.FileLocation + "\": " + ex.Message);
                    return Result.Failed;
                }
                // Remembering comes only after a successful write, so a failed export keeps the
                // earlier remembered file.
                PipeSizingCommandShared.RememberCustomizationFile(doc, viewModel.FileLocation, name);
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
