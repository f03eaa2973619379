using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.PipeSizing
{
    public partial class PipeSizingApply
    {
        /// <summary>The most times the resize is tried, each try holding what Revit refused the last.</summary>
        private const int ResizeAttempts = 6;

        /// <summary>
        ///  Resizes every pipe in <see cref="SizeFor"/> in one transaction, the fittings between
        ///  them placed again at the new sizes (<see cref="RefittedFittings"/>). When Revit
        ///  refuses, the pipes and fittings its errors name keep their size (a refused pipe, and
        ///  where Revit still refuses it the pipes through the fittings at its ends; a fitting
        ///  not remade, and its pipes), and the rest is tried again. An element that can't be
        ///  borrowed keeps its pipes at their size too. Throws when Revit refuses without naming
        ///  anything to hold.
        /// </summary>
        public void Resize(Document doc, string name)
        {
            // The loop has no bound of its own. It ends by returning once the resize commits or
            // nothing is left to size, or by throwing.
            for (int attempt = 1; ; attempt++)
            {
                // What the resize touches now, and what of it can't be borrowed.
                foreach (KeyValuePair<ElementId, PipeSizingBorrow.Locked> item in
                    PipeSizingBorrow.Borrow(doc, Touched(doc)).OrderBy(l => l.Key.GetIdValue()))
                    HoldLocked(doc, item.Key, item.Value);
                // Everything was held, so no transaction runs and RefittedFittings stays as it
                // was.
                if (SizeFor.Count == 0) return;

                List<MEPCurve> pipes = SizeFor.Keys.Select(doc.GetElement).OfType<Pipe>().Cast<MEPCurve>().ToList();
                CalcProgress.Phase("resize", "Resizing the pipes", pipes.Count);
                var errors = new CollectErrors();
                string thrown = null;
                using (Transaction t = new Transaction(doc, name))
                {
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(errors);
                    // Failures that rolled back are cleared rather than shown to the user;
                    // CollectErrors already has them.
                    fho.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(fho);
                    t.Start();

                    Newtonsoft.Json.Linq.JArray refitted = null;
                    try
                    {
                        refitted = MepCurveShared.ResizeKeepingFittings(doc, PipeShared.Kind, pipes,
                            m => MepCurveShared.SetOrFail(m, PipeShared.Kind, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
                                "the diameter", p => p.Set(SizeFor[m.Id])));
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        // An McpException passes through as it is. Any other exception becomes the
                        // reason that drives another try.
                        if (ex is McpException) throw;
                        thrown = ex.Message;
                    }

                    // Commit can still fail when CollectErrors asks for a rollback.
                    if (thrown == null && t.Commit() == TransactionStatus.Committed)
                    {
                        RefittedFittings = refitted;
                        return;
                    }
                }

                // Once the last try is reached, nothing more is held before the throw, so Diagnose
                // reports what was still being resized.
                if (attempt >= ResizeAttempts || !HoldNamed(doc, errors))
                    throw new InvalidOperationException("Revit refused the resize: "
                        + (thrown ?? errors.Texts.FirstOrDefault() ?? "an error it could not resolve.")
                        + Diagnose(doc, errors, attempt));
            }
        }

        /// <summary>Holds at their size the pipes of the elements Revit's errors named: a
        ///  pipe refused (held alone the first time, with the pipes through the fittings at
        ///  its ends the next), a fitting not remade with its pipes. False when that held
        ///  nothing, so another try would fail the same way.</summary>
        private bool HoldNamed(Document doc, CollectErrors errors)
        {
            int before = SizeFor.Count;
            foreach (ElementId id in errors.ElementIds.Distinct().ToList())
            {
                Element element = doc.GetElement(id);
                string reason = errors.TextFor(id) ?? errors.Texts.FirstOrDefault();
                // Insulation or lining stands for the pipe it is on.
                if (element is InsulationLiningBase il) element = doc.GetElement(il.HostElementId);
                if (element is Pipe pipe)
                {
                    long pipeId = pipe.Id.GetIdValue();
                    PipeRefused refused = PipesRefused.FirstOrDefault(r => r.PipeId == pipeId);
                    if (refused == null)
                        PipesRefused.Add(refused = new PipeRefused { PipeId = pipeId, LengthFt = LengthOf(doc, pipe.Id), Reason = reason });
                    // The first time a pipe is refused, it is still in SizeFor and is held alone.
                    // If it is named again, it is no longer there, so Hold takes the pipes through
                    // its end fittings instead.
                    Hold(doc, pipe.Id, refused.Kept);
                    refused.PipeIds = refused.Kept.Select(k => k.PipeId).Distinct().ToList();
                }
                else if (element is FamilyInstance fitting)
                {
                    long fittingId = fitting.Id.GetIdValue();
                    // A fitting already recorded holds nothing new, so naming it again adds
                    // nothing.
                    if (FittingsNotRemade.Any(f => f.FittingId == fittingId)) continue;
                    var notRemade = new FittingNotRemade
                    {
                        FittingId = fittingId,
                        Kind = (fitting.MEPModel as MechanicalFitting)?.PartType.ToString().ToLowerInvariant() ?? fitting.Category?.Name,
                        Reason = reason,
                        PipeIds = PipesAt(doc, fitting.Id).Select(p => p.GetIdValue()).ToList(),
                    };
                    Hold(doc, fitting.Id, notRemade.Kept);
                    FittingsNotRemade.Add(notRemade);
                }
            }
            // True only when this call took pipes out of the resize.
            return SizeFor.Count < before;
        }
    }
}
