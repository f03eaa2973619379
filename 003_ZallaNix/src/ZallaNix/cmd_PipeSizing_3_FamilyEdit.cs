/*
 * Edits, from inside a project, the family of a selected or picked fixture. Execute takes the
 * first selected element that resolves to a fixture. It refuses a selection of only fittings, or
 * asks the user to pick a fixture, then calls EditFamilyOf. EditFamilyOf gets a refusal check and
 * a checkout for the family and opens it as a family document through ConnectorLoadsProject. It
 * then runs the family-side Session on that document with the project's category names. Changes
 * are offered for loading back only when the session ran and cp.Changed is true.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.PipeSizing;
using System;
using System.Linq;

namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class cmd_PipeSizing_3_FamilyEdit : IExternalCommand
    {
        public static string name = "Family Edit";
        /// <summary>
        /// namePulldown labels analytics and exception reports, while name labels the transaction
        /// group inside the family document.
        /// </summary>
        public static string namePulldown = "Family Edit in Project";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand()) try
            {
                if (!DMCommand.CheckProjectDocument(commandData))
                    return Result.Cancelled;

                DMAnalytics.ArmCommand(namePulldown);

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;

                // Elements that resolve to no fixture are skipped, and when several fixtures are
                // selected, only the first one returned is edited.
                FamilyInstance fixture = uidoc.Selection.GetElementIds()
                    .Select(id => ConnectorLoadsProject.FixtureOf(doc.GetElement(id)))
                    .FirstOrDefault(fi => fi != null);
                if (fixture == null && PipeSizingCommandShared.SelectionHasFittings(uidoc))
                {
                    DMUtil.MessageBox("Selected family category is not supported.");
                    return Result.Cancelled;
                }
                if (fixture == null)
                {
                    // An Escape here throws OperationCanceledException, which becomes Cancelled;
                    // other pick errors reach the general handler.
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, new FixtureFilter(),
                        "Select a fixture whose family to edit:");
                    fixture = ConnectorLoadsProject.FixtureOf(doc.GetElement(r));
                }
                if (fixture == null)
                {
                    return Result.Cancelled;
                }

                // Only a false result becomes Cancelled; declining to load the changes back still
                // counts as Succeeded.
                if (!EditFamilyOf(doc, fixture))
                    return Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                DMCommand.HandleException(namePulldown, commandData.Application.Application, ex);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Edits the Revit family a fixture is made from, in a session of its own.
        /// The family is loaded back only when it was changed and the user agrees.
        /// False when the family could not be opened for editing.
        /// </summary>
        internal static bool EditFamilyOf(Document doc, FamilyInstance fixture)
        {
            Family family = fixture.Symbol?.Family;
            // Because of the ??, Checkout runs only when Refusal returns null, and whichever
            // message comes first is shown.
            string refusal = ConnectorLoadsProject.Refusal(doc, family) ?? ConnectorLoadsProject.Checkout(doc, family);
            if (refusal != null)
            {
                DMUtil.MessageBox(refusal);
                return false;
            }

            ConnectorLoadsProject cp;
            try
            {
                cp = ConnectorLoadsProject.Open(doc, family, fixture.Symbol.Name);
            }
            catch (InvalidOperationException ex)
            {
                DMUtil.MessageBox(ex.Message);
                return false;
            }

            // The using disposes cp on every path after Open succeeds, including the early returns
            // when nothing changed or loading is declined.
            using (cp)
            {
                ConnectorLoadsFamily session = cmd_Family_1_FamilyEdit.Session(
                    cp.FamilyDoc, name, ConnectorLoadsProject.CategoryNames(doc));
                // A null session means the family-side open failed and its error was already
                // shown; that path, like an unchanged family, returns true without prompting.
                if (session == null || !cp.Changed) return true;

                string load = "Load the changed family into the project?";
                string what = "Family: " + family.Name + "\n\n" +
                              "Every instance of the family is regenerated, which can take a while in a large project. " +
                              "To discard the changes, press Cancel.";
                // Only a dialog result of 1 goes on to Reload; any other result leaves the changes
                // unloaded.
                if (DMUtil.DoTaskDialog(load, what, "Load the family into the project", true) != 1)
                    return true;

                try
                {
                    cp.Reload();
                }
                catch (InvalidOperationException ex)
                {
                    DMUtil.MessageBox(ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Admits only elements that FixtureOf resolves to a fixture; AllowReference returning
        /// false restricts picking to whole elements.
        /// </summary>
        internal class FixtureFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => ConnectorLoadsProject.FixtureOf(e) != null;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
