/*
 * Opens an editor for the selected pipes or fixtures. The current selection is split into pipes
 * and fixtures. When the selection holds only fittings, the command refuses, and when it holds
 * nothing usable, the user picks one element through PipeOrFixtureFilter. When both kinds are
 * present, a task dialog asks which to keep, and the result goes to EditProperties or
 * EditFixtures. Pressing Escape during the pick raises OperationCanceledException, which becomes
 * Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.PipeSizing;
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_PipeSizing_2_ElementEdit : IExternalCommand
    {
        public static string name = "Element Edit";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand()) try
            {
                if (!DMCommand.CheckProjectDocument(commandData))
                    return Result.Cancelled;

                DMAnalytics.ArmCommand(name);

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;

                List<Pipe> pipes = PipeSizingCommandShared.SelectedPipes(uidoc);
                List<FamilyInstance> fixtures = PipeSizingCommandShared.SelectedFixtures(uidoc);
                // The fittings test runs before any pick, so a selection of only fittings gets a
                // message instead of a prompt.
                if (pipes.Count == 0 && fixtures.Count == 0 && PipeSizingCommandShared.SelectionHasFittings(uidoc))
                {
                    DMUtil.MessageBox("Selected family category is not supported.");
                    return Result.Cancelled;
                }
                if (pipes.Count == 0 && fixtures.Count == 0)
                {
                    Element picked;
                    try
                    {
                        // PickObject throws Revit's InvalidOperationException in views where
                        // picking is not possible; an Escape throws OperationCanceledException
                        // instead, which the outer catch turns into Cancelled.
                        picked = doc.GetElement(uidoc.Selection.PickObject(
                            ObjectType.Element, new PipeOrFixtureFilter(), "Select a pipe or fixture to edit:"));
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        DMUtil.MessageBox("You cannot run this command in the current view.");
                        return Result.Cancelled;
                    }
                    // The filter lets through only elements for which one of these lookups is
                    // non-null; when both match, the pipe is used.
                    Pipe pipe = PipeSizingCommandShared.PipeOf(picked);
                    FamilyInstance fixture = ConnectorLoadsProject.FixtureOf(picked);
                    if (pipe != null) pipes.Add(pipe); else if (fixture != null) fixtures.Add(fixture);
                }

                if (pipes.Count > 0 && fixtures.Count > 0)
                {
                    var td = new TaskDialog(name);
                    td.MainInstruction = "The selection has both pipes and fixtures. Which do you want to edit?";
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        pipes.Count == 1 ? "Edit the pipe" : $"Edit the {pipes.Count} pipes");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        fixtures.Count == 1 ? "Edit the fixture" : $"Edit the {fixtures.Count} fixtures");
                    td.CommonButtons = TaskDialogCommonButtons.Cancel;
                    TaskDialogResult choice = td.Show();
                    // CommandLink1 keeps the pipes by clearing the fixtures, and CommandLink2 does
                    // the reverse; Cancel or closing the dialog returns Cancelled. For example, 3
                    // pipes and 1 fixture show "Edit the 3 pipes" and "Edit the fixture".
                    if (choice == TaskDialogResult.CommandLink1) fixtures.Clear();
                    else if (choice == TaskDialogResult.CommandLink2) pipes.Clear();
                    else return Result.Cancelled;
                }

                // By this point at most one list is non-empty; the final else covers a pick that
                // resolved to neither.
                if (pipes.Count > 0) PipeSizingCommandShared.EditProperties(uidoc, pipes);
                else if (fixtures.Count > 0) PipeSizingCommandShared.EditFixtures(uidoc, fixtures);
                else return Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Uses the same PipeOf and FixtureOf lookups as the command, so a picked element resolves
        /// the same way; AllowReference returning false limits picking to whole elements.
        /// </summary>
        private class PipeOrFixtureFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) =>
                PipeSizingCommandShared.PipeOf(e) != null || ConnectorLoadsProject.FixtureOf(e) != null;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
