/*
 * Edits the connector loads of the family open in a family document through a dialog. Execute
 * accepts only family documents that pass the license check and get no refusal from
 * ConnectorLoadsFamily, then runs Session. Session is also called by the in-project family edit
 * command with a group name and project category names. It wraps the work in one transaction
 * group: a transaction opens the loads, the dialog runs with the tracker suspended, a second
 * transaction calls Exit, and the group is assimilated into one undo entry.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_Family_1_FamilyEdit : IExternalCommand
    {
        public static string name = "Family Edit";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand()) try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;

                if (!doc.IsFamilyDocument || !DMLicense.CheckLicense(uidoc, Main.releaseDate))
                {
                    return Result.Cancelled;
                }

                string refusal = ConnectorLoadsFamily.Refusal(doc);
                if (refusal != null) { DMUtil.MessageBox(refusal); return Result.Cancelled; }

                DMAnalytics.ArmCommand(name);

                // A null result means opening the loads failed and the error was already shown, so
                // the command reports Cancelled.
                if (Session(doc, name, null) == null) return Result.Cancelled;
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        internal static ConnectorLoadsFamily Session(Document doc, string groupName,
                                                     Dictionary<string, List<string>> projectNames)
        {
            using (var trans = new TransactionGroup(doc, groupName))
            {
                trans.Start();

                ConnectorLoadsFamily cl;
                using (var t = new Transaction(doc, "AeroAquaBIM connector loads"))
                {
                    t.Start();
                    try
                    {
                        cl = ConnectorLoadsFamily.Open(doc, false, projectNames, true);
                    }
                    catch (InvalidOperationException ex)
                    {
                        t.RollBack();
                        trans.RollBack();
                        DMUtil.MessageBoxError(ex.Message);
                        return null;
                    }
                    t.Commit();
                }

                // The flag stays set for the whole dialog, and the finally clears it even if the
                // dialog throws, so it is never left set after an exception.
                ConnectorLoadsTracker.Suspended = true;
                try
                {
                    new FixtureFamilyEdit(new FixtureFamilyEditViewModel(cl)).ShowDialog();
                }
                finally
                {
                    ConnectorLoadsTracker.Suspended = false;
                }

                // The dialog's result is not checked, so Exit runs however the dialog was closed.
                using (var t = new Transaction(doc, "AeroAquaBIM connector loads"))
                {
                    t.Start();
                    cl.Exit();
                    t.Commit();
                }

                // Assimilate merges both transactions into a single undo step named by groupName.
                trans.Assimilate();
                return cl;
            }
        }
    }
}
