/*
 * Serves the Revit pipe-sizing commands. The helpers resolve the selection or a user pick into
 * pipes, fixtures or drawn sizing tables, read the project's sizing data, and then either size a
 * run, open an instance editor, or place and relabel a drawn sizing table. SizePipes reads the
 * run, asking for a source or outlet if the reader can't settle on one. It then sizes, plans and
 * borrows, resizes and saves loads in one transaction group that commits or rolls back as a whole,
 * and shows a report. Each editor runs inside a TransactionGroup that is assimilated, so its work
 * undoes as one step. Writes to the stored sizing data first check that the data can be borrowed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.MCP.Tools;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    internal static class PipeSizingCommandShared
    {
        public const double MaxOriginDistanceFt = 50000;

        /// <summary>The selected pipes, other selected elements ignored.</summary>
        internal static List<Pipe> SelectedPipes(UIDocument uidoc)
        {
            // Selecting a pipe and also a tag on that same pipe yields the pipe once, because of
            // Distinct. Selected elements that are neither pipes nor tags on pipes map to null and
            // drop out.
            return uidoc.Selection.GetElementIds()
                .Select(id => PipeOf(uidoc.Document.GetElement(id)))
                .Where(p => p != null).Distinct().ToList();
        }

        /// <summary>
        /// The pipe an element points at: the element itself when it is a pipe, or the element a
        /// tag is on when that is a pipe.
        /// </summary>
        internal static Pipe PipeOf(Element e)
        {
            // A tag on several elements is judged by its first tagged id only; that id's
            // HostElementId is looked up in the tag's own document. A tag with no tagged ids falls
            // through and yields null, since a tag is not a Pipe.
            if (e is IndependentTag tag && tag.GetTaggedElementIds().Count > 0)
                e = e.Document.GetElement(tag.GetTaggedElementIds().First().HostElementId);
            return e as Pipe;
        }

        /// <summary>
        /// Limits a pick to pipes. AllowReference refuses every reference, so only whole elements
        /// can be picked, not faces or edges.
        /// </summary>
        private class PipeFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Pipe;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// A source or outlet the run can start from: a pipe, or a family instance with connectors.
        /// </summary>
        private class SourceFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                // MEPModel is null for family instances that are not MEP elements, so the
                // null-conditional keeps them out. A family instance is accepted only when it has
                // a ConnectorManager.
                return e is Pipe || (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null);
            }

            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>The selected fixtures, other selected elements ignored.</summary>
        internal static List<FamilyInstance> SelectedFixtures(UIDocument uidoc)
        {
            // FixtureOf decides what counts as a fixture. Nulls drop out, and Distinct keeps a
            // fixture reached twice from appearing twice.
            return uidoc.Selection.GetElementIds()
                .Select(id => ConnectorLoadsProject.FixtureOf(uidoc.Document.GetElement(id)))
                .Where(fi => fi != null).Distinct().ToList();
        }

        /// <summary>True when the selection holds any pipe fitting or accessory.</summary>
        internal static bool SelectionHasFittings(UIDocument uidoc)
        {
            // True as soon as one selected element is a fitting or accessory; an empty selection
            // gives false.
            return uidoc.Selection.GetElementIds()
                .Any(id => ConnectorLoadsProject.IsFittingOrAccessory(uidoc.Document.GetElement(id)));
        }

        /// <summary>
        /// Opens the instance editor for the chosen fixtures under one transaction group. When the
        /// user asks for Family Edit on a fixture, its family is edited and the editor opens again
        /// on the fixtures that are still there.
        /// </summary>
        internal static void EditFixtures(UIDocument uidoc, List<FamilyInstance> fixtures)
        {
            var doc = uidoc.Document;
            // The ids are kept because the loop does not reuse the FamilyInstance objects after a
            // family edit. After EditFamilyOf, each fixture is looked up again by id, and those no
            // longer in the document drop out.
            var ids = fixtures.Select(f => f.Id).ToList();
            // The note about skipped fixtures is shown on the first pass only, not each time the
            // editor reopens after a family edit.
            var mentionSkipped = true;
            while (true)
            {
                var opened = PipeSizing.ConnectorLoadsFixtures.Open(doc, fixtures);
                // Nothing to show: no fixture is usable and none is waiting to be set up. The
                // notes returned by Open explain why.
                if (opened.Edit.Usable.Count == 0 && opened.Edit.NotSetUp.Count == 0)
                {
                    DMUtil.MessageBox("None of the selected fixtures can be edited.", string.Join("\n", opened.Notes));
                    return;
                }

                if (opened.Skipped.Count > 0 && mentionSkipped)
                    DMUtil.MessageBox("Some of the selected fixtures are left out: they can't be borrowed.", string.Join("\n", opened.Skipped));
                mentionSkipped = false;

                var viewModel = new FixtureInstanceEditViewModel(opened);
                // The group gathers every transaction the dialog commits. Assimilate then merges
                // them into a single undo entry named after the element-edit command, and it runs
                // however the dialog was closed.
                using (var tx = new TransactionGroup(doc, cmd_PipeSizing_2_ElementEdit.name))
                {
                    tx.Start();
                    new FixtureInstanceEdit(viewModel).ShowDialog();
                    tx.Assimilate();
                }

                // The dialog sets FamilyEditFixture only when the user asks for Family Edit;
                // otherwise the loop ends here.
                if (viewModel.FamilyEditFixture == null) return;

                cmd_PipeSizing_3_FamilyEdit.EditFamilyOf(doc, viewModel.FamilyEditFixture);
                fixtures = ids.Select(id => doc.GetElement(id) as FamilyInstance)
                    .Where(f => f != null).ToList();
                // If every fixture is gone after the family edit, the command ends. Otherwise the
                // loop reopens the editor on the fixtures that remain.
                if (fixtures.Count == 0) return;
            }
        }

        /// <summary>
        /// The project's pipe sizing data, or null after showing the message when it can't be read.
        /// </summary>
        private static PipeSizingProjectData ReadData(Document doc)
        {
            // Only InvalidOperationException is turned into a message; any other exception escapes
            // to the caller. Every caller returns at once on null.
            try
            {
                return ProjectData.ReadPipeSizing(doc);
            }
            catch (InvalidOperationException e)
            {
                DMUtil.MessageBoxError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sizes the run of the selected pipe (or a picked one): reads the run, works out the sizes,
        /// resizes the pipes and saves their loads and flows, then shows the report.
        /// </summary>
        public static void SizePipes(UIDocument uidoc)
        {
            var doc = uidoc.Document;

            // Both counts must be one. Selecting a pipe and its tag gives one pipe but two
            // selected ids, so the user is asked to pick a pipe instead.
            var selected = SelectedPipes(uidoc);
            // Unless exactly one pipe is selected, the pipe is picked.
            var pipe = selected.Count == 1 && uidoc.Selection.GetElementIds().Count == 1 ? selected[0]
                : (Pipe)doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new PipeFilter(),
                    "Select pipe in the system to size."));

            var data = ReadData(doc);
            if (data == null) return;

            // When the source is ambiguous, ask for it and read the run again with the answer.
            PipeSizingRead read = null;
            // Holds the id value of the element the user picked, for sources and outlets alike;
            // the reader receives it as its source argument either way. Once it is set, the
            // when-filters no longer match. A second ambiguity after a pick therefore falls to the
            // last catch and ends the command, so the run is read at most twice.
            long? source = null;
            while (read == null)
            {
                try
                {
                    read = PipeSizingModelReader.Read(doc, pipe, source, data);
                }
                catch (PipeSizingReadException e) when (source == null
                                                        && (e.Kind == "NoSource" || e.Kind == "SeveralSources"))
                {
                    // NoSource and SeveralSources get their own wording; for several sources the
                    // count is taken from the exception's ElementIds.
                    var why = e.Kind == "NoSource"
                        ? "The run has no base equipment, open pipe end or equipment feeding it."
                        : $"The run has no base equipment and {e.ElementIds.Count} possible sources.";
                    // Any answer from the task dialog other than 1 ends the command without sizing
                    // anything.
                    if (DMUtil.DoTaskDialog("Select the source of the run",
                            why + "\n\nSelect the equipment that feeds the run, or the pipe with the open end where the supply comes in.",
                            "Select the source", true) != 1) return;
                    // SourceFilter allows pipes and connector-bearing family instances; GetIdValue
                    // turns the picked element's id into the long the reader takes.
                    source = uidoc.Selection.PickObject(ObjectType.Element, new SourceFilter(),
                        "Select the source of the run: the equipment that feeds it, or the pipe with the open end where the supply comes in.").ElementId.GetIdValue();
                }
                catch (PipeSizingReadException e) when (source == null
                                                        && (e.Kind == "NoOutlet" || e.Kind == "SeveralOutlets"))
                {
                    // These are the drainage counterparts of the source cases: the run has no
                    // outlet, or has several possible outlets.
                    var why = e.Kind == "NoOutlet"
                        ? "The run has no base equipment, equipment it drains into or open pipe end."
                        : $"The run has no base equipment and {e.ElementIds.Count} possible outlets.";
                    if (DMUtil.DoTaskDialog("Select the outlet of the run",
                            why + "\n\nSelect the equipment the run drains into, or the pipe with the open end where it drains out.",
                            "Select the outlet", true) != 1) return;
                    source = uidoc.Selection.PickObject(ObjectType.Element, new SourceFilter(),
                        "Select the outlet of the run: the equipment it drains into, or the pipe with the open end where it drains out.").ElementId.GetIdValue();
                }
                catch (PipeSizingReadException e)
                {
                    // Any other read failure, or an ambiguity still left after a pick, selects the
                    // elements the exception names and explains.
                    ShowProblem(uidoc, e.Message, e.ElementIds);
                    return;
                }
            }

            // A reported loop stops the command before any sizing or transaction, so the model is
            // not changed.
            if (read.LoopElementIds.Count > 0)
            {
                // A loop is not sized: its elements are selected instead.
                ShowProblem(uidoc, "The drain or vent has a loop: the highlighted elements were reached twice. Nothing was sized.", read.LoopElementIds);
                return;
            }

            // The run's system types that have no sizing table.
            var systemTypes = read.SystemTypes.Where(t =>
                !data.Tables.Any(x => PipeSizingShared.Find<PipingSystemType>(doc, x.SystemType, out _)?.Id == t.Id)).ToList();

            // Stops only when every system type in the run lacks a table. With a cold table but no
            // hot one, sizing goes ahead and the report lists pipes the engine found without a
            // table. An empty SystemTypes list also goes ahead.
            if (systemTypes.Count > 0 && systemTypes.Count == read.SystemTypes.Count)
            {
                var names = string.Join(", ", systemTypes.Select(t => "\"" + t.Name + "\""));
                DMUtil.MessageBoxInfo("No sizing tables yet",
                    $"The project has no sizing tables for {names}, so nothing can be sized.\n\nAeroAquaBIM ships no sizing tables: the capacities are the engineer's, from the code the project is designed to. " +
                    "Make them in Settings (New, then fill in your code's table), import another project's with Import in Settings, or ask the AI agent to build them from a table you give it.");
                return;
            }

            // failure rolls the group back and shows an error, and nothing is kept. saveFailure
            // keeps the resize-free run and only warns. saveProblem is text returned by
            // SaveResults, shown after the pipes are kept.
            string saveProblem = null, failure = null, saveFailure = null;
            bool resized = false;
            // Both are assigned on every path that reaches the code after the using block.
            // Cancellation returns, and any other exception from Size, Plan or Borrow leaves the
            // method after Finish runs.
            PipeSizingRunResult result;
            PipeSizingApply apply;
            // Finish in the finally closes the progress display whether the run completes, is
            // cancelled or throws.
            using (var progress = CalcProgress.Begin(cmd_PipeSizing_1_Calculate.name))
            {
                try
                {
                    CalcProgress.Phase("size", "Working out the sizes");
                    // The sizes, and the plan for applying them.
                    result = PipeSizingEngine.Size(read.Input);
                    apply = PipeSizingApply.Plan(read, result);
                    // Borrowing from the central model is its own phase.
                    if (doc.IsWorkshared) CalcProgress.Phase("borrow", "Borrowing the pipes and fittings the sizing changes from the central model");
                    // Borrow is called whether or not the document is workshared; only the
                    // progress phase label depends on IsWorkshared.
                    apply.Borrow(doc, read, result);

                    // The sizing and the recorded loads settle together: a failure saving the loads
                    // after a resize rolls the resize back.
                    using (var tx = new TransactionGroup(doc, cmd_PipeSizing_1_Calculate.name))
                    {
                        tx.Start();

                        // When the plan resizes nothing, only loads and flows are saved, and a
                        // save failure is then a warning rather than a rollback.
                        resized = apply.SizeFor.Count > 0;
                        if (resized)
                        {
                            try
                            {
                                apply.Resize(doc, cmd_PipeSizing_1_Calculate.name);
                            }
                            catch (Exception e) when (!(e is CalculationCancelledException))
                            {
                                failure = "The pipes could not be resized, so nothing was changed.\n\n" + e.Message;
                            }
                        }

                        // Loads and flows, saved on every run.
                        if (failure == null)
                        {
                            try
                            {
                                saveProblem = apply.SaveResults(doc, cmd_PipeSizing_1_Calculate.name, read, result);
                            }
                            catch (Exception e) when (!(e is CalculationCancelledException))
                            {
                                // After a resize, a failed save fails the whole run, so the pipes
                                // never keep new sizes without their loads. Without a resize, the
                                // save failure is only reported and the group is still
                                // assimilated.
                                if (resized)
                                    failure = "The pipes could not be resized, so nothing was changed.\n\n" + e.Message;
                                else
                                    saveFailure = "The pipes' loads and flows couldn't be saved: " + e.Message;
                            }
                        }

                        // Rolling back the group undoes both the resize and any save transactions
                        // committed inside it.
                        if (failure != null) tx.RollBack();
                        else
                        {
                            // Past this point the run can no longer be cancelled.
                            CalcProgress.PastCancelPoint();
                            tx.Assimilate();
                        }
                    }
                }
                catch (CalculationCancelledException e)
                {
                    DMAnalytics.NoteCommandResult("cancelled");
                    DMAnalytics.NoteCommandProperty("step", e.Step);
                    return;
                }
                finally
                {
                    CalcProgress.Finish();
                }
            }

            // Messages come after the progress display has closed. An error here means the model
            // was left as it was.
            if (failure != null) { DMUtil.MessageBoxError(failure); return; }

            if (saveFailure != null)
                DMUtil.MessageBoxWarning(saveFailure);

            // Check runs only when pipes were resized, after the transaction group has been
            // assimilated.
            if (resized) apply.Check(doc);
            if (saveProblem != null)
            {
                DMUtil.MessageBoxWarning(saveProblem + "\n\nThe pipes are sized, but their flow parameters were not written.");
            }

            // The report dialog opens only when some row was added. Its callback selects a row's
            // element ids in the model through Select.
            var report = Report(doc, read, result, apply);
            if (report.Rows.Count > 0)
            {
                new PipeSizingReport(report, ids => Select(uidoc, ids)).ShowDialog();
            }

            // Runs on every run that got past the failure check, including runs that ended with
            // warnings.
            SizingTableDrawings.UpdateAndAlert(doc, true);
        }


        /// <summary>
        /// Selects the model elements a problem is about and explains it: the same move the report
        /// makes, for the problems found before any pipe could be sized.
        /// </summary>
        private static void ShowProblem(UIDocument uidoc, string message, List<long> elementIds)
        {
            // Ids of elements no longer in the document are dropped before selecting, so the count
            // in the message only counts elements that exist.
            var ids = elementIds.Select(DmExtensions.MakeElementId).Where(id => uidoc.Document.GetElement(id) != null).ToList();
            if (ids.Count > 0)
            {
                try
                {
                    uidoc.Selection.SetElementIds(ids);
                }
                catch
                {
                    // Selection is a convenience; an unselectable id must not mask the explanation.
                }

                // The count only decides the wording: one element reads "The element is
                // selected.", three read "The elements are selected."
                message += "\n\nThe " + DMUtil.MakePlural(ids.Count, "element is", "elements are") + " selected.";
            }

            DMUtil.MessageBoxWarning(message);
        }

        // The engine's pipe ids are text; the model's are numbers.
        internal static long ParseId(string pipeId) => long.Parse(pipeId);

        /// <summary>
        /// Selects the model elements a report row is about and shows them. Ids of elements that
        /// are gone drop out through GetElement.
        /// </summary>
        private static void Select(UIDocument uidoc, List<long> ids)
        {
            // Missing elements drop out, so a row whose elements are all gone gives an empty list.
            // Setting that empty list clears the selection, and ShowElements is skipped since
            // there is nothing to zoom to.
            var elements = ids.Select(DmExtensions.MakeElementId).Where(id => uidoc.Document.GetElement(id) != null).ToList();
            try
            {
                uidoc.Selection.SetElementIds(elements);
                if (elements.Count > 0) uidoc.ShowElements(elements);
                uidoc.RefreshActiveView();
            }
            catch
            {
                // Selection is a convenience.
            }
        }

        /// <summary>"1 pipe" or "3 pipes".</summary>
        private static string Plural(int count, string one, string many) => $"{count} {DMUtil.MakePlural(count, one, many)}";

        /// <summary>What a linked fixture that no longer matches its stand-in did, in the report's words.</summary>
        private static string StandInFinding(string finding)
        {
            // Maps the reader's finding codes to report wording; any code not listed is shown as
            // it is.
            switch (finding)
            {
                case "moved": return "moved";
                case "rotated": return "turned or mirrored";
                case "typeChanged": return "changed type";
                case "deleted": return "gone from the architect's model";
                case "linkMoved": return "in a link that moved";
                case "linkMissing": return "in a link that isn't loaded";
                default: return finding;
            }
        }

        /// <summary>
        /// The kept pipes left smaller than sized because Revit would not resize them, with the
        /// fittings and pipes that held them back.
        /// </summary>
        private static void UndersizedRow(Document doc, PipeSizingApply apply, ICollection<PipeSizingReportRow> rows)
        {
            // Only kept pipes flagged Undersized get this row; a run with none adds nothing.
            var kept = apply.AllKept.Where(k => k.Undersized).ToList();
            if (kept.Count == 0) return;

            // A set of the undersized kept pipe ids. Fittings not remade and refused pipes are
            // listed only when they touch one of these pipes.
            var keptIds = new HashSet<long>(kept.Select(k => k.PipeId));
            var stillOwing = apply.FittingsNotRemade.Where(f => f.PipeIds.Any(keptIds.Contains)).Select(f => f.FittingId);
            var refused = apply.PipesRefused.Where(p => p.PipeIds.Any(keptIds.Contains)).Select(p => p.PipeId);

            var units = doc.GetUnits();
            string size(double ft) => PipeSizingUnits.FormatSize(units, ft);
            // At most 12 pipes are described. With 15 undersized pipes, 12 lines are followed by
            // "And 3 more."
            var lines = kept.Take(12).Select(k => $"Pipe {k.PipeId}: {UnitFormatUtils.Format(units, SpecTypeId.Length, k.LengthFt, false)} long, kept {size(k.KeptFt)}, sized {size(k.WantedFt)}.").ToList();
            if (kept.Count > 12) lines.Add($"And {kept.Count - 12} more.");

            rows.Add(new PipeSizingReportRow
            {
                Title = "Pipes left undersized",
                Detail = "Revit would not resize " + Plural(kept.Count, "pipe", "pipes") + ": there is no room for the fittings and reducers the new sizes need, usually at a very short pipe. " +
                         (kept.Count == 1 ? "It is" : "They are") + " smaller than the sizing table gives. Lengthen the short pipe or make room and size again, or resize by hand.\n" + string.Join("\n", lines),
                ElementIds = stillOwing.Concat(refused).Concat(keptIds).Distinct().ToList()
            });
        }

        /// <summary>
        /// The elements the changes had to leave alone, and the pipes that keep their sizes
        /// because of them.
        /// </summary>
        private static void NotModifiableRow(Document doc, PipeSizingApply apply, ICollection<PipeSizingReportRow> rows)
        {
            // Adds nothing when every element the plan needed could be changed.
            if (apply.NotModifiable.Count == 0) return;

            var units = doc.GetUnits();
            var lines = apply.NotModifiable.Take(12).Select(n =>
            {
                var kept = new List<string>();
                // own is the Kept entry for the unchangeable element itself, present when that
                // element is a pipe; every other Kept entry is a pipe joined to it.
                var own = n.Kept.FirstOrDefault(k => k.PipeId == n.Element.ElementId);
                if (own != null)
                    kept.Add($"kept {PipeSizingUnits.FormatSize(units, own.KeptFt)}, sized {PipeSizingUnits.FormatSize(units, own.WantedFt)}");
                var joined = n.Kept.Where(k => k != own).ToList();
                if (joined.Count > 0)
                    kept.Add(Plural(joined.Count, "pipe", "pipes") + " joined to it kept " + (joined.Count == 1 ? "its size" : "their sizes")
                             + (joined.Any(k => k.Undersized) ? $", {joined.Count(k => k.Undersized)} smaller than sized" : ""));
                if (n.ResultsNotSaved) kept.Add("its loads and flows not saved");
                return $"{n.Element.Name} {n.Element.Reason}: " + string.Join("; ", kept) + ".";
            }).ToList();
            if (apply.NotModifiable.Count > 12) lines.Add($"And {apply.NotModifiable.Count - 12} more.");

            // Looks across every NotModifiable entry's kept pipes, own and joined, to decide
            // whether to add the sentence about undersized pipes.
            var anyUndersized = apply.NotModifiable.SelectMany(n => n.Kept).Any(k => k.Undersized);
            rows.Add(new PipeSizingReportRow
            {
                Title = "Elements that couldn't be changed",
                Detail = "These elements couldn't be changed, so they and the pipes they hold were left as they were. The rest of the run was sized. " +
                         (anyUndersized ? "Some pipes are smaller than sized. " : "") +
                         PipeSizingBorrow.WhatToDo(apply.NotModifiable.Select(n => n.Element)).Replace("try again", "size the run again") + "\n" + string.Join("\n", lines),
                ElementIds = apply.NotModifiable.Select(n => n.Element.ElementId)
                                        .Concat(apply.NotModifiable.SelectMany(n => n.Kept.Select(k => k.PipeId)))
                                        .Distinct().ToList()
            });
        }

        /// <summary>The selectable report the command shows when it has something for the user.</summary>
        private static PipeSizingReportViewModel Report(Document doc, PipeSizingRead read, PipeSizingRunResult run, PipeSizingApply apply)
        {
            // Rows are built in three groups. Rows about elements that couldn't change and engine
            // or apply results come first; fixture and link rows come next and are moved to the
            // front; the remaining rows are appended last. If no row is added, the caller shows no
            // report.
            var report = new PipeSizingReportViewModel();
            report.Summary = "Error sizing pipes.\n\nSelect a row to select its elements in the model.";
            var rows = report.Rows;
            NotModifiableRow(doc, apply, rows);
            UndersizedRow(doc, apply, rows);

            if (run.NoTablePipeIds.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "No sizing table",
                    Detail = "These pipes start runs with no sizing table, and the run keeps its sizes. Where the system type and segment have one sizing table it is used, so here they have none (make one in Settings) or several (pick one for these pipes with Element Edit).",
                    ElementIds = run.NoTablePipeIds.Select(ParseId).ToList()
                });
            // The count comes from the engine, and the ids from the pipes it flagged Overflow.
            if (run.OverflowCount > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Pipes too small",
                    Detail = run.OverflowCount == 1
                        ? "1 pipe carries more than the largest size in its sizing table. It was given the largest size."
                        : $"{run.OverflowCount} pipes carry more than the largest size in their sizing table. They were given the largest size.",
                    ElementIds = run.Pipes.Where(p => p.Overflow).Select(p => ParseId(p.PipeId)).ToList()
                });

            if (run.NotInSegmentPipeIds.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Sizes not in the segment",
                    Detail = "The size picked for these pipes is not one of their segment's sizes, so they were not resized. Check the table's sizes against the segment.",
                    ElementIds = run.NotInSegmentPipeIds.Select(ParseId).ToList()
                });

            // BeyondCurve holds the name of the demand curve a pipe ran past; null means the pipe
            // stayed within its curve.
            var beyond = run.Pipes.Where(p => p.BeyondCurve != null).ToList();
            if (beyond.Count > 0)
            {
                // Each curve is named once, quoted, however many pipes ran past it.
                var curves = beyond.Select(p => "\"" + p.BeyondCurve + "\"").Distinct().ToList();
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Flow past the demand curve",
                    Detail = Plural(beyond.Count, "pipe carries", "pipes carry") + " more fixture units than the last point of the demand " + DMUtil.MakePlural(curves.Count, "curve", "curves") + " " + string.Join(", ", curves) +
                             ", so the flow was carried on along the curve's last two points. If the curve should reach that far, add points to it in Settings (Demand Curves) and size again.",
                    ElementIds = beyond.Select(p => ParseId(p.PipeId)).ToList()
                });
            }

            // Pipes with their own sizing settings that Revit merged into a neighbour: the settings
            // are lost, and the pipe left behind is selected.
            var merged = apply.MergedPipes.Where(m => m.HadSizingSettings).ToList();
            if (merged.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Pipes Revit merged",
                    Detail = "Revit joined " + Plural(merged.Count, "pipe", "pipes") + " with " + (merged.Count == 1 ? "its own" : "their own") + " sizing table, lock or extra loads into the pipe beside it once they were one size, and the settings went with them. Set them again on the pipe that is left (selected).",
                    ElementIds = merged.Where(m => m.MergedInto.HasValue).Select(m => m.MergedInto.Value).Distinct().ToList()
                });

            // Each line gives the wanted size and the size the pipe actually has now, both in the
            // document's units.
            if (apply.SizesNotTaken.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Sizes Revit did not take",
                    Detail = string.Join("\n", apply.SizesNotTaken.Select(s =>
                        $"Pipe {s.PipeId}: sized {PipeSizingUnits.FormatSize(doc.GetUnits(), s.WantedFt)}, is {PipeSizingUnits.FormatSize(doc.GetUnits(), s.NowFt)}.")),
                    ElementIds = apply.SizesNotTaken.Select(s => s.PipeId).ToList()
                });

            if (apply.SegmentChanges.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Segment changed",
                    Detail = "The pipe type's routing preferences give another segment at the new size, so these pipes changed segment, and their sizing tables (kept per segment) no longer cover them. Check the routing preferences' size ranges.",
                    ElementIds = apply.SegmentChanges.Select(s => s.PipeId).ToList()
                });

            // The rows added from here up to MoveToTop go to the top of the list.
            var problems = rows.Count;

            // Each row from here on lists the family and type names once each, and selects each
            // fixture once.
            if (read.FixturesWithoutLoad.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Fixtures with no load",
                    Detail = "These fixtures add nothing: their connectors have no value for any of the run's load categories. Set them in Family Edit, or for a point-of-connection family, in the instance parameter its load is based on. " +
                             string.Join(", ", read.FixturesWithoutLoad.Select(f => f.Family + " : " + f.Type).Distinct()),
                    ElementIds = read.FixturesWithoutLoad.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.FixturesWithoutTotal.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Fixtures with no total",
                    Detail = "These fixtures are served on both the cold and the hot side and their type has no total for a value both sides carry, so pipes serving both add cold plus hot. Set the total in Family Edit. " +
                             string.Join(", ", read.FixturesWithoutTotal.Select(f => f.Family + " : " + f.Type).Distinct()),
                    ElementIds = read.FixturesWithoutTotal.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.ConnectorsWithoutValues.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Connectors without values",
                    Detail = "These fixtures' families have AeroAquaBIM values, but the fixture's type or connector matches none of them (renamed outside AeroAquaBIM?), so they add nothing. Family Edit matches them up. " +
                             string.Join(", ", read.ConnectorsWithoutValues.Select(f => f.Family + " : " + f.Type + " : " + f.Connector).Distinct()),
                    ElementIds = read.ConnectorsWithoutValues.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.UnreadParameters.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Parameters with no load",
                    Detail = "These fixtures' loads are based on a parameter that the fixture doesn't have or that holds no number, so they add nothing. " +
                             string.Join(", ", read.UnreadParameters.Select(f => f.Family + " : " + f.Type + " : " + f.Connector + " " + f.Name + " (" + f.Parameter + ")").Distinct()),
                    ElementIds = read.UnreadParameters.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.FixturesNotSetUp.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Fixtures not set up",
                    Detail = "These fixtures' families have no AeroAquaBIM load values, so they add nothing. Set their loads up in Family Edit. " +
                             string.Join(", ", read.FixturesNotSetUp.Select(f => f.Family + " : " + f.Type).Distinct()),
                    ElementIds = read.FixturesNotSetUp.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.StandInsOutOfDate.Count > 0)
            {
                // Name holds findings separated by ", ". They are split and counted per kind, so
                // "moved, rotated" plus "moved" gives "2 moved, 1 turned or mirrored".
                var findings = read.StandInsOutOfDate.SelectMany(f => f.Name.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                                .GroupBy(f => f)
                                .Select(g => $"{g.Count()} {StandInFinding(g.Key)}");
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Linked fixtures changed",
                    Detail = "The architect's model has changed since " + Plural(read.StandInsOutOfDate.Count, "stand-in fixture in this run was", "stand-in fixtures in this run were") + " last matched to it (" + string.Join(", ", findings) +
                             "), so their loads or connections may be wrong. Ask the AI agent to check the linked fixtures and bring the stand-ins up to date, then size again.",
                    ElementIds = read.StandInsOutOfDate.Select(f => f.ElementId).Distinct().ToList()
                });
            }

            if (read.LinkedWithoutStandIn.Count > 0)
            {
                // The fixtures are in a link, so there is nothing in this model to select.
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Linked fixtures with no stand-in",
                    Detail = Plural(read.LinkedWithoutStandIn.Count, "fixture", "fixtures") + " in the architect's model near this run " + (read.LinkedWithoutStandIn.Count == 1 ? "has" : "have") + " no stand-in, so " +
                             (read.LinkedWithoutStandIn.Count == 1 ? "its load isn't" : "their loads aren't") + " counted. Ask the AI agent to check the linked fixtures and place their stand-ins (or to ignore those that need none), then size again. " +
                             string.Join(", ", read.LinkedWithoutStandIn.GroupBy(f => f.Family + " : " + f.Type)
                                 .Select(g => g.Count() == 1 ? g.Key : $"{g.Key} ({g.Count()})")),
                    ElementIds = new List<long>()
                });
            }

            // With two earlier rows and three rows added since, the order becomes the three new
            // rows followed by the two earlier ones.
            MoveToTop(rows, problems);

            if (read.UnmatchedValues.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Values with no load category",
                    Detail = "These fixtures carry values under names the system type has no load category for, so those values add nothing. Add a category of that name in Settings, or correct the name in Family Edit. " +
                             string.Join(", ", read.UnmatchedValues.Select(f => "\"" + f.Name + "\" on " + f.Family + " : " + f.Type + " (" + f.SystemType + ")").Distinct()),
                    ElementIds = read.UnmatchedValues.Select(f => f.ElementId).Distinct().ToList()
                });

            if (read.ConnectorsOnOtherSystem.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Connectors on another system",
                    Detail = "These fixtures are piped to this run through a connector of another system (a hot water connection on a cold water pipe, say). Their loads are counted here, but the connection is probably drawn wrong. " +
                             string.Join(", ", read.ConnectorsOnOtherSystem.Select(f => f.Family + " : " + f.Type + " : " + f.Connector + " (" + f.Name + " on " + f.SystemType + ")").Distinct()),
                    ElementIds = read.ConnectorsOnOtherSystem.Select(f => f.ElementId).Distinct().ToList()
                });

            // Two different conditions share this title; each has its own row, detail and ids.
            if (read.VentsWithoutEnd.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Vents not sized",
                    Detail = "Every end of these vent pipes ties into the drain or a fixture, so there is no end to size them from. They keep their sizes.",
                    ElementIds = read.VentsWithoutEnd.Distinct().ToList()
                });

            if (read.VentsNotSized.Count > 0)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Vents not sized",
                    Detail = "Vents are sized in AquaBIM. The drain was sized; the vents tied into it keep their sizes.",
                    ElementIds = read.VentsNotSized.Distinct().ToList()
                });

            // The ids are the Sanitary pipes open at the top, when there are any. Otherwise the
            // list is empty and the extra sentence is left off.
            if (read.NoVent)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "No vent",
                    Detail = "No vent pipe ties into this drain, so only the drain was sized. Vents are sized on a Vent system type: a stack drawn through the roof as Sanitary is sized as drain." +
                             (read.SanitaryOpenAtTop.Count > 0 ? " The selection is the Sanitary pipes open at the top." : ""),
                    ElementIds = read.SanitaryOpenAtTop.Distinct().ToList()
                });

            // Drainage decides whether the advice is about the outlet or about the source.
            if (!read.StartReached)
                rows.Add(new PipeSizingReportRow
                {
                    Title = "Picked pipe not sized",
                    Detail = read.Drainage
                        ? "The pipe picked does not drain to the outlet: equipment between them ends the run. Pick the outlet on its side."
                        : "The pipe picked is not downstream of the source: equipment between them ends the run. Pick the source on its side.",
                    ElementIds = new List<long>()
                });

            return report;
        }

        /// <summary>Moves the rows added from <paramref name="from"/> on to the front of the list, in their order.</summary>
        private static void MoveToTop(List<PipeSizingReportRow> rows, int from)
        {
            // The rows from the index to the end are copied, cut out, and put back at the front in
            // the same order. An index equal to the row count moves nothing.
            var moved = rows.Skip(from).ToList();
            rows.RemoveRange(from, moved.Count);
            rows.InsertRange(0, moved);
        }

        /// <summary>
        /// Edits the selected pipes' own sizing settings together. The pipes are borrowed first;
        /// those that can't be are shown but can't be edited.
        /// </summary>
        public static void EditProperties(UIDocument uidoc, List<Pipe> pipes)
        {
            var doc = uidoc.Document;
            var data = ReadData(doc);
            if (data == null) return;

            // The result is keyed by pipe id and holds only the pipes that couldn't be borrowed,
            // with the reason each is held.
            var locked = PipeSizingBorrow.Borrow(doc, pipes.Select(p => p.Id));

            var items = new List<PipeInstanceItem>();
            foreach (var pipe in pipes)
            {
                PipeSizingPipeData settings;
                try
                {
                    // A pipe whose settings can't be read stops the whole edit, with that pipe
                    // selected, even though the pipes have already been borrowed.
                    settings = PipeInfo.ReadSizing(pipe);
                }
                catch (InvalidOperationException e)
                {
                    ShowProblem(uidoc, $"Pipe {pipe.Id.GetIdValue()}: {e.Message}", new List<long> { pipe.Id.GetIdValue() });
                    return;
                }

                // A borrowed pipe has no entry, so lockedBy stays null and the item is enabled
                // with no note.
                locked.TryGetValue(pipe.Id, out var lockedBy);
                items.Add(new PipeInstanceItem(pipe, settings, lockedBy == null,
                    lockedBy != null ? "Can't be edited: it " + lockedBy.Reason + "." : null));
            }

            // When every pipe is locked, up to 12 reasons are listed, followed by the shared
            // advice from WhatToDo.
            if (!items.Any(i => i.IsEnabled))
            {
                DMUtil.MessageBox("None of the selected pipes can be edited.",
                    string.Join(Environment.NewLine, locked.Values.Take(12).Select(l => l.Name + " " + l.Reason + ".")) + Environment.NewLine + Environment.NewLine +
                    PipeSizingBorrow.WhatToDo(locked.Values));
                return;
            }

            var viewModel = new PipeInstanceEditViewModel(doc, data, items);
            // The dialog's commits are merged into one undo entry named after the element-edit
            // command.
            using (var tx = new TransactionGroup(doc, cmd_PipeSizing_2_ElementEdit.name))
            {
                tx.Start();
                new PipeInstanceEdit(viewModel).ShowDialog();
                tx.Assimilate();
            }
        }

        /// <summary>
        /// Picks an active sizing table and draws it at a picked point in the active view, saving
        /// any changes made to its labels first.
        /// </summary>
        public static void InsertTable(UIDocument uidoc)
        {
            var doc = uidoc.Document;

            var view = uidoc.ActiveView;
            // Drawing needs detail lines and text, so 3D views, schedules and the browsers are
            // turned away before any data is read.
            if (!CanDrawIn(view))
            {
                DMUtil.MessageBoxWarning("A pipe sizing table is drawn with detail lines and text. Open a drafting view, plan, section or sheet first.");
                return;
            }

            var data = ReadData(doc);
            if (data == null) return;

            PipeSizingProjectOptions options;
            try
            {
                options = ProjectData.ReadProjectOptions(doc);
            }
            catch (InvalidOperationException e)
            {
                DMUtil.MessageBoxError(e.Message);
                return;
            }

            var systemTypes = new List<PipeSizingSystemTypeItem>();
            var entries = new List<(PipeSizingTablePickerItem Item, string TypeName, string SegmentName, int SortOrder)>();
            // Only active tables are offered. A table whose system type can't be found is skipped;
            // a missing segment falls back to the stored segment name, then to an empty string.
            foreach (var table in data.Tables.Where(t => t.Active))
            {
                var systemType = PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _);
                var segment = PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _);
                if (systemType == null) continue;

                // System types are listed once each, matched by UniqueId, however many tables they
                // have.
                if (!systemTypes.Any(s => s.Key == systemType.UniqueId))
                    systemTypes.Add(new PipeSizingSystemTypeItem { Key = systemType.UniqueId, Name = systemType.Name });

                var segmentName = segment?.Name ?? table.Segment?.Name ?? "";
                entries.Add((new PipeSizingTablePickerItem(table, systemType.UniqueId, table.Name + " (" + segmentName + ")", options,
                    PipeSizingShared.SizingUnit(doc, data, table)), systemType.Name, segmentName, table.SortOrder));
            }

            if (entries.Count == 0)
            {
                DMUtil.MessageBoxWarning("The project has no active sizing tables. Make one in Settings.");
                return;
            }

            // Tables are ordered by system type name, then segment name, both ignoring case, and
            // then by the table's own SortOrder.
            systemTypes = systemTypes.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var tables = entries.OrderBy(i => i.TypeName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.SegmentName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.SortOrder)
                .Select(i => i.Item)
                .ToList();

            // Default to the sizing table of the selected pipe.
            string initialKey = null;
            // A default is chosen only when exactly one pipe is selected. A pipe whose settings
            // can't be read leaves no default, and the command carries on.
            var selected = SelectedPipes(uidoc);
            if (selected.Count == 1)
            {
                try
                {
                    initialKey = PipeInfo.ReadSizing(selected[0]).SizingTableId;
                }
                catch (InvalidOperationException) { }
            }

            var vm = new PipeSizingTablePickerViewModel(systemTypes, tables, initialKey);
            // The dialog must be accepted with a table chosen; otherwise the command ends before
            // anything is picked or written.
            if (new PipeSizingTablePicker(vm).ShowDialog() != true || vm.SelectedTable == null)
                return;

            var chosen = data.Tables.First(t => t.Id == vm.SelectedTable.TableId);

            XYZ point;
            // PickPoint throws Revit's InvalidOperationException in a view with no work plane, and
            // that case gets its own message.
            try
            {
                point = uidoc.Selection.PickPoint("Specify insertion point for pipe sizing table:");
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBoxWarning("Revit needs a work plane to pick a point in this view. Set one with Work Plane > Set, or open a drafting view, plan or sheet, and try again.");
                return;
            }

            // Changed labels are saved only when the sizing data can be borrowed.
            string note = null;
            var saveLabels = false;
            // Labels are saved only when they changed and the sizing data can be borrowed; a
            // refusal is explained with the first lock's reason.
            if (vm.SelectedTable.LabelsChanged)
            {
                var locked = ProjectData.BorrowPipeSizing(doc);
                if (locked.Count > 0)
                    note = "The table is drawn as it was saved: the changes to its labels and widths weren't kept. " + PipeSizingBorrow.Refusal(locked[0]);
                else saveLabels = true;
            }

            var labels = vm.SelectedTable.LabelsToSave;
            using (var tx = new TransactionGroup(doc, cmd_PipeSizing_4_PlaceSizingTable.name))
            {
                tx.Start();
                // The table object is only changed when saving. After a refused borrow, the
                // drawing therefore shows the labels as stored.
                if (saveLabels)
                {
                    // Saved before the drawing reads the labels.
                    chosen.Schedule = labels;
                    using (var etx = new Transaction(doc, cmd_PipeSizing_4_PlaceSizingTable.name))
                    {
                        etx.Start();
                        ProjectData.WritePipeSizing(doc, data);
                        etx.Commit();
                    }
                }
                // Draw's own transactions and the label save are merged by Assimilate into one
                // undo entry.
                SizingTableDrawings.Draw(doc, view, point, chosen, data, options);
                tx.Assimilate();
            }

            if (note != null) DMUtil.MessageBoxWarning(note);

            // Other drawings of the table are brought up to date only when new labels were saved,
            // after the group has closed.
            if (saveLabels) SizingTableDrawings.UpdateAndAlert(doc, false);
        }

        /// <summary>
        /// Writes the customization file's path to the document, in its own transaction, unless it
        /// is already there or the sizing data can't be borrowed.
        /// </summary>
        public static void RememberCustomizationFile(Document doc, string path, string undoName)
        {
            // When the stored path already equals this one, no transaction runs and no undo entry
            // is made.
            if (ProjectData.ReadCustomizationFile(doc) == path) return;
            // If the sizing data can't be borrowed, the path is silently not written.
            if (ProjectData.BorrowPipeSizing(doc).Count > 0) return;
            using (var tx = new Transaction(doc, undoName))
            {
                tx.Start();
                ProjectData.WriteCustomizationFile(doc, path);
                tx.Commit();
            }
        }

        /// <summary>
        /// Whether a sizing table can be drawn in the view: not in 3D views, schedules, or the
        /// project and system browsers.
        /// </summary>
        public static bool CanDrawIn(View view)
        {
            // Every other view type is accepted, such as plans, sections, drafting views and
            // sheets.
            if (view is View3D || view is ViewSchedule || view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser) return false;
            return true;
        }

        private class DrawnTableFilter : ISelectionFilter
        {
            /// <summary>
            /// An element counts as a drawn table when TableIdOf finds a table id on it.
            /// </summary>
            public bool AllowElement(Element e) => SizingTableDrawings.TableIdOf(e) != null;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Edits the labels of the sizing table a drawn table was drawn from, and updates the
        /// drawings.
        /// </summary>
        public static void EditTable(UIDocument uidoc)
        {
            var doc = uidoc.Document;

            // A drawn table already in the selection, otherwise the user picks one.
            var tableId = uidoc.Selection.GetElementIds()
                .Select(id => SizingTableDrawings.TableIdOf(doc.GetElement(id)))
                .FirstOrDefault(id => id != null);
            if (tableId == null)
            {
                Reference reference;
                try
                {
                    // PickObject throws Revit's InvalidOperationException when the view doesn't
                    // allow picking, and that case gets its own message.
                    reference = uidoc.Selection.PickObject(ObjectType.Element, new DrawnTableFilter(),
                        "Select a pipe sizing table to edit:");
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return;
                }
                tableId = SizingTableDrawings.TableIdOf(doc.GetElement(reference));
            }
            if (tableId == null) return;

            var data = ReadData(doc);
            if (data == null) return;

            PipeSizingProjectOptions options;
            try
            {
                options = ProjectData.ReadProjectOptions(doc);
            }
            catch (InvalidOperationException e)
            {
                DMUtil.MessageBoxError(e.Message);
                return;
            }

            // The drawing can outlive its table, or the table's system type. Each case gets its
            // own message, and neither opens the editor.
            var table = data.Tables.FirstOrDefault(t => t.Id == tableId);
            var systemType = table != null ? PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _) : null;
            if (table == null || systemType == null)
            {
                DMUtil.MessageBoxWarning(table == null
                    ? "The sizing table this was drawn from has been deleted, so there is nothing to edit. Delete the drawing."
                    : $"The piping system type of sizing table \"{table.Name}\" is gone, so its table can't be edited.");
                return;
            }

            var segment = PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _);
            var item = new PipeSizingTablePickerItem(table, systemType.UniqueId,
                table.Name + " (" + (segment?.Name ?? table.Segment?.Name ?? "") + ")", options,
                PipeSizingShared.SizingUnit(doc, data, table));
            // The picker opens in editing mode on this one table, with its system type as the only
            // choice.
            var viewModel = new PipeSizingTablePickerViewModel(
                new List<PipeSizingSystemTypeItem>
                {
                    new PipeSizingSystemTypeItem { Key = systemType.UniqueId, Name = systemType.Name }
                },
                new List<PipeSizingTablePickerItem> { item }, table.Id, editing: true);
            // Nothing is written unless the dialog was accepted and the labels actually changed.
            if (new PipeSizingTablePicker(viewModel).ShowDialog() != true || !item.LabelsChanged)
                return;

            // The borrow is checked before the table object is changed, so a refusal leaves the
            // sizing data as it was read.
            var locked = ProjectData.BorrowPipeSizing(doc);
            if (locked.Count > 0)
            {
                DMUtil.MessageBoxWarning("The changes weren't saved. " + PipeSizingBorrow.Refusal(locked[0]));
                return;
            }

            table.Schedule = item.LabelsToSave;
            using (var tx = new Transaction(doc, cmd_PipeSizing_5_FormatSizingTable.name))
            {
                tx.Start();
                ProjectData.WritePipeSizing(doc, data);

                // A commit that doesn't end Committed means the write was lost; the drawings are
                // then not updated.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    DMUtil.MessageBoxError("Revit didn't save the changes to the sizing table, so they were lost.");
                    return;
                }
            }

            // Drawings of the edited table are refreshed only after the change has been committed.
            SizingTableDrawings.UpdateAndAlert(doc, false);
        }
    }
}
